using System;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Telbeno.Lmo.Versioning
{
    using Logger = Telbeno.Lmo.Logger.AddInTrace;

    /// <summary>
    /// The VCM version configuration: the version status, its messages and how often the version dialog shows.
    /// </summary>
    public class TelbenoVcmConfiguration
    {
        /// <summary>
        /// One hour, in seconds. Used when displaydialogfrequency is missing, is not an integer, or
        /// the file can't be read.
        /// </summary>
        private const int DefaultDisplayDialogFrequency = 3600;
        private static TelbenoVcmConfiguration current = null;
        private XDocument m_versionConfigDocument;
        private XElement m_versionUpdate;
        private XElement m_versionUpdateData;
        private int m_displayDialogFrequency;

        /// <summary>
        /// Only made through Current.
        /// </summary>
        private TelbenoVcmConfiguration()
        {
        }

        /// <summary>
        /// Raised by <see cref="Load"/>, with the configuration, when <see cref="DisplayDialogFrequency"/> changes.
        /// </summary>
        public event Action<object> VersionDialogFrequencyChanged;

        public static TelbenoVcmConfiguration Current
        {
            get { return current ?? (current = new TelbenoVcmConfiguration()); }
        }

        /// <summary>
        /// True when the last load read the configuration with its versionupdate and versionupdatedata.
        /// </summary>
        public bool ConfigLoaded
        {
            // A document can load and still not count as loaded when either element is absent.
            get { return m_versionUpdate != null && m_versionUpdateData != null; }
        }

        public XDocument VersionConfigDocument
        {
            get { return m_versionConfigDocument; }
        }

        public XElement VersionUpdate
        {
            get { return m_versionUpdate; }
        }

        public XElement VersionUpdateData
        {
            get { return m_versionUpdateData; }
        }

        /// <summary>
        /// Seconds between version dialogs.
        /// </summary>
        public int DisplayDialogFrequency
        {
            get { return m_displayDialogFrequency; }
        }

        /// <summary>
        /// Reads the VCM config XML; logs, and throws nothing, when it can't be read or is incomplete.
        /// </summary>
        /// <param name="uri">file path or URL of the VCM config</param>
        public void Load(string uri)
        {
            // Taken before the reset so the event below compares the old frequency with the new
            // one.
            int previousFrequency = m_displayDialogFrequency;
            // Cleared before reading so a failed or partial load never keeps parts of the previous
            // document.
            m_versionConfigDocument = null;
            m_versionUpdate = null;
            m_versionUpdateData = null;
            m_displayDialogFrequency = DefaultDisplayDialogFrequency;
            try
            {
                m_versionConfigDocument = XDocument.Load(uri);
                m_versionUpdate = m_versionConfigDocument.XPathSelectElement("versionconfig/versionupdate");
                m_versionUpdateData = m_versionConfigDocument.XPathSelectElement("versionconfig/versionupdatedata");
                XElement frequency = m_versionConfigDocument.XPathSelectElement("versionconfig/displaydialogfrequency");
                int seconds;
                if (frequency != null && int.TryParse(frequency.Value, out seconds))
                {
                    m_displayDialogFrequency = seconds;
                }
                // An incomplete config is only logged. Callers must check ConfigLoaded.
                Logger.WriteLine(ConfigLoaded ? "Load: VCM config loaded from " + uri : "Load: VCM config lacks versionupdate or versionupdatedata: " + uri);
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Load: VCM config could not be read from " + uri);
                Logger.WriteException(ex);
            }
            // Runs after the catch, so a failed load also raises the event when the frequency
            // falls back to 3600. Example: 60, then an unreadable file, gives 3600 and raises
            // once. Loading the same file twice raises only the first time.
            if (m_displayDialogFrequency != previousFrequency && VersionDialogFrequencyChanged != null)
            {
                VersionDialogFrequencyChanged(this);
            }
        }
    }
}
