using System.Windows;
using System.Xml.Linq;
using System.Xml.XPath;
using Telbeno.Lmo.ExceptionHandler;

namespace Telbeno.Lmo.Dialogs
{
    /// <summary>
    /// Shows the version message for the current version status.
    /// </summary>
    public partial class VersionDialog : Window
    {
        /// <param name="versionDataXml">versionconfig document holding the status and its messages</param>
        /// <exception cref="TelbenoBusinessException">the document holds no message for the status</exception>
        public VersionDialog(string versionDataXml)
        {
            InitializeComponent();
            string message = GetVersionMessage(versionDataXml);
            // Throws before the window is shown, so a status with no message never shows an empty
            // dialog.
            if (message == null)
            {
                throw new TelbenoBusinessException("VersionDialog: No version message for the version update status.");
            }
            MessageText.Text = message;
        }

        /// <summary>
        /// Finds the version message of the versionerror whose status is the versionupdate's status.
        /// </summary>
        /// <param name="versionDataXml">versionconfig document</param>
        /// <returns>the message, or null when there is none</returns>
        internal static string GetVersionMessage(string versionDataXml)
        {
            // XPath compares the status attributes as strings, so status "1" matches "1" but not
            // "01". When several versionerrors match, the first in document order is used.
            XElement versionMessage = XDocument.Parse(versionDataXml).XPathSelectElement(
                "versionconfig/versionupdatedata/versionerror[@status = /versionconfig/versionupdate/@status]/versionmessage");
            // The message is returned as written. Placeholders such as %EXPIRY_DATE% are not
            // replaced here.
            return versionMessage == null ? null : versionMessage.Value;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
