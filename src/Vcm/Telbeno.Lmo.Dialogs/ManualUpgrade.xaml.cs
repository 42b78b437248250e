using System.Windows;

namespace Telbeno.Lmo.Dialogs
{
    /// <summary>
    /// Reminds the user to upgrade by hand, with the version message for the current version status.
    /// </summary>
    public partial class ManualUpgrade : Window
    {
        /// <param name="versionDataXml">versionconfig document holding the status and its messages</param>
        public ManualUpgrade(string versionDataXml)
        {
            InitializeComponent();
            // A missing message is not checked here, unlike in VersionDialog. Malformed XML throws
            // from Parse.
            MessageText.Text = VersionDialog.GetVersionMessage(versionDataXml);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
