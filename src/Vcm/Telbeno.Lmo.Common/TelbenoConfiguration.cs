using System;
using System.IO;

namespace Telbeno.Lmo.Common
{
    /// <summary>
    /// The add-in's configuration for the current user.
    /// </summary>
    public class TelbenoConfiguration
    {
        private const string ClientDataFileName = "CommonClientData.xml";
        private static TelbenoConfiguration instance = null;
        private readonly string m_telbenoUserFolderPath;

        private TelbenoConfiguration()
        {
            // The trailing separator lets callers append a file name directly, as the next lines
            // do.
            m_telbenoUserFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telbeno", "LMO") + Path.DirectorySeparatorChar;
            // Does nothing when the folder exists, and creates missing parent folders.
            Directory.CreateDirectory(m_telbenoUserFolderPath);
            string clientDataFilePath = m_telbenoUserFolderPath + ClientDataFileName;
            // The default copy from the application folder is made only once, so the user's own
            // file is never overwritten. File.Copy throws if the default file is absent.
            if (!File.Exists(clientDataFilePath))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ClientDataFileName), clientDataFilePath);
            }
        }

        /// <summary>
        /// The single instance, made on first use.
        /// </summary>
        public static TelbenoConfiguration TelbenoConfigurationInstance
        {
            // First access creates the folder and may copy a file.
            get { return instance ?? (instance = new TelbenoConfiguration()); }
        }

        /// <summary>
        /// The add-in's folder in the user's application data, ending with a directory separator.
        /// </summary>
        public string TelbenoUserFolderPath
        {
            get { return m_telbenoUserFolderPath; }
        }
    }
}
