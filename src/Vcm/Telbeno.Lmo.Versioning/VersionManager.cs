/*
 * Decides when to show version-update dialogs by comparing the version status kept in a per-user
 * VersionData.xml with the status in the current VCM configuration. The public
 * DisplayVersionDialog loads or seeds that file and records the configuration's status in
 * m_currentStatus. It then writes the configuration's elements back to the file and may show a
 * ManualUpgrade reminder, driven by CommonClientData.xml. A DispatcherTimer, started only when the
 * configuration raises its frequency-changed event, calls dialogFrequencyTimer_Tick, which fills
 * the expiry date into the version XML and shows a VersionDialog when the status is above Ok.
 * m_VersionDialogDisplayed keeps the two paths from opening a dialog while one is already up.
 */
using Telbeno.Lmo.Common;
using Telbeno.Lmo.Dialogs;
using Telbeno.Lmo.ExceptionHandler;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;


namespace Telbeno.Lmo.Versioning
{
    using Logger = Telbeno.Lmo.Logger.AddInTrace;

    public class VersionManager
    { 
        
        private bool m_VersionDialogDisplayed;
        /// <summary>
        /// Both paths are built by plain concatenation, so TelbenoUserFolderPath must already end
        /// with a directory separator.
        /// </summary>
        private readonly string m_VersionDataXmlPath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "VersionData.xml";
        private readonly string m_ClientDataFilePath = TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "CommonClientData.xml";
        DispatcherTimer m_dialogFrequencyTimer = null;
        XDocument clientDataFile = null;
        
        /// <summary>
        /// The only constructor; the timer is not created until the configuration first raises
        /// VersionDialogFrequencyChanged.
        /// </summary>
        private VersionManager()
        {
            TelbenoVcmConfiguration.Current.VersionDialogFrequencyChanged += Current_VersionDialogFrequencyChanged;
        }

        private void Current_VersionDialogFrequencyChanged(object obj)
        {
            ResetDialogFrequencyTimer();
        }

        private static VersionManager current = null;
        
        
        public static VersionManager Current {
            get { 
                // Created on first access and reused after that.
                return current ?? (current = new VersionManager());
            }
        }
        
        
        private VersionStatus m_currentStatus;
        
        
        public VersionStatus CurrentStatus {
            get {
                return this.m_currentStatus;
            }
        }

        #region Publics Methods

        public void DisplayVersionDialog()
        {
            XDocument versionData = null;
            XElement previousVersionUpdate = null;
            XElement previousVersionUpdateData = null;
            bool previousData = false;
            // Does nothing until the VCM configuration has loaded, because every branch below
            // reads its VersionUpdate elements.
            if (TelbenoVcmConfiguration.Current.ConfigLoaded)
            {
                if (File.Exists(m_VersionDataXmlPath))
                {
                    // FileShare.ReadWrite lets the read succeed while another process holds the
                    // file open for writing.
                    using (var stream = new FileStream(m_VersionDataXmlPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        versionData = XDocument.Load(stream);
                    }
                    previousVersionUpdate = versionData.XPathSelectElement("versionconfig/versionupdate");
                    previousVersionUpdateData = versionData.XPathSelectElement("versionconfig/versionupdatedata");
                    // A file missing either element ends the call here, before m_currentStatus is
                    // updated or anything is written.
                    if (previousVersionUpdate == null || previousVersionUpdateData == null)
                    {
                        return;
                    }
                    previousData = true;
                    Logger.WriteLine("DisplayVersionDialog: Previous version data loaded from version data XML from NTFS");
                }
                else
                {
                    // The copy constructor makes copies, so the new document does not take over
                    // the configuration's own elements.
                    previousVersionUpdate = new XElement(TelbenoVcmConfiguration.Current.VersionUpdate);
                    previousVersionUpdateData = new XElement(TelbenoVcmConfiguration.Current.VersionUpdateData);
                    versionData = new XDocument(new XElement("versionconfig",
                                                                        previousVersionUpdate,
                                                                        previousVersionUpdateData));
                    Logger.WriteLine("DisplayVersionDialog: Loaded version data from VCM config since version data XML does not exist on NTFS.");
                }
                // Sets m_currentStatus from the configuration, which ReplacePlaceholders and the
                // dialogs below rely on.
                IsNewVersionAvailable(previousVersionUpdate, TelbenoVcmConfiguration.Current.VersionUpdate);
                if (previousData)
                {
                    // Swaps in the configuration's current elements, so the next run compares
                    // against what was seen this time.
                    previousVersionUpdate.ReplaceWith(TelbenoVcmConfiguration.Current.VersionUpdate);
                    previousVersionUpdateData.ReplaceWith(TelbenoVcmConfiguration.Current.VersionUpdateData);
                }
                // Overwrites VersionData.xml on every loaded call, including the first, when the
                // file is created.
                XmlTextWriter xmlwriter = new XmlTextWriter(m_VersionDataXmlPath, null);
                xmlwriter.Formatting = Formatting.Indented;
                versionData.Save(xmlwriter);
                xmlwriter.Close();
                Logger.WriteLine("DisplayVersionDialog: Saved version data in version data XML on NTFS.");
                int lockedSeconds = 0;
                // IsFileLocked also returns true for a missing file, so the File.Exists check
                // tells the two cases apart. The counter is incremented before the test, so after
                // ten one-second sleeps the eleventh locked check gives up.
                while (IsFileLocked(new FileInfo(m_ClientDataFilePath)))
                {
                    if (!File.Exists(m_ClientDataFilePath) || ++lockedSeconds > 10)
                    {
                        Logger.WriteLine("DisplayVersionDialog: Client data XML on NTFS is missing or locked, upgrade reminder skipped.");
                        return;
                    }
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
                }
                    
                using (FileStream fs = new FileStream(m_ClientDataFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    clientDataFile = XDocument.Load(fs);
                }

                // Expects the root to hold Remind and RemindTime elements, each with a Value
                // attribute; ToLower makes "True" and "true" both match.
                if (clientDataFile.Root.Element("Remind").Attribute("Value").Value.ToLower() == "true")
                {
                    // Parsed with the current culture, matching the DateTime.Now.ToString()
                    // written below. Example: a RemindTime eight days ago gives Days 8 and shows
                    // the dialog; seven days and 23 hours gives Days 7 and does not.
                    TimeSpan duration = DateTime.Now.Subtract(Convert.ToDateTime(clientDataFile.Root.Element("RemindTime").Attribute("Value").Value));
                    if (duration.Days > 7)
                    {
                        ManualUpgrade dialog = new ManualUpgrade(ReplacePlaceholders(versionData));
                        // A modal dialog keeps the dispatcher running, so timer ticks can fire
                        // meanwhile; the flag stops them from opening a VersionDialog on top.
                        m_VersionDialogDisplayed = true;
                        dialog.ShowDialog();
                        m_VersionDialogDisplayed = false;
                        
                        // Keeps the reminder on and restarts the seven-day count from now.
                        XElement remindElement = clientDataFile.Root.Element("Remind");
                        if (remindElement != null)
                        {
                            remindElement.Attribute("Value").Value = "True";
                        }

                        XElement remindTimeElement = clientDataFile.Root.Element("RemindTime");
                        if (remindTimeElement != null)
                        {
                            remindTimeElement.Attribute("Value").Value = DateTime.Now.ToString();
                        }

                        clientDataFile.Save(m_ClientDataFilePath);
                    }
                }
            }
        }
        #endregion

        #region helper functions
        private bool IsFileLocked(FileInfo fileToCheck)
        {
            FileStream stream = null;
            try
            {
                if (fileToCheck != null)
                {
                    // An exclusive read/write open fails while any other handle is open. A null
                    // FileInfo is reported as not locked. Exceptions other than IOException are
                    // not caught here.
                    stream = fileToCheck.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            //file is not locked
            return false;
        }
        /// <summary>
        /// Interval is in seconds from the configuration; for example, 3600 gives one tick per
        /// hour.
        /// </summary>
        private void ResetDialogFrequencyTimer()
        {
            if (m_dialogFrequencyTimer == null)
            {
                m_dialogFrequencyTimer = new DispatcherTimer();
                m_dialogFrequencyTimer.Tick += new EventHandler(dialogFrequencyTimer_Tick);
                m_dialogFrequencyTimer.Interval = TimeSpan.FromSeconds(TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
                Logger.WriteLine("ResetDialogFrequencyTimer: Initializing dialog display timer. Frequency - " + TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
            }
            if (m_dialogFrequencyTimer.IsEnabled)
            {
                // Only a changed frequency stops the timer; the next block restarts it, which also
                // restarts the countdown.
                if (m_dialogFrequencyTimer.Interval.TotalSeconds != TelbenoVcmConfiguration.Current.DisplayDialogFrequency)
                {
                    m_dialogFrequencyTimer.Stop();
                    m_dialogFrequencyTimer.Interval = TimeSpan.FromSeconds(TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
                    Logger.WriteLine("ResetDialogFrequencyTimer: Resetting dialog display timer. New Frequency - " + TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
                }
            }
            // Also starts the timer on the first call, right after it is created.
            if (!m_dialogFrequencyTimer.IsEnabled)
            {
                m_dialogFrequencyTimer.Start();
                Logger.WriteLine("ResetDialogFrequencyTimer: Started dialog display timer");
            }
        }
        #endregion

           #region dialog timer methods

        /// <summary>
        /// With the configuration loaded, the tick uses the configuration's document and keeps the
        /// m_currentStatus set earlier. Otherwise it reads the saved file and takes the status from
        /// its status attribute.
        /// </summary>
        void dialogFrequencyTimer_Tick(object sender, EventArgs e)
        {
            XDocument dialogFrequencyXml = null;
            if (TelbenoVcmConfiguration.Current.ConfigLoaded)
                dialogFrequencyXml = TelbenoVcmConfiguration.Current.VersionConfigDocument;
            else if (File.Exists(m_VersionDataXmlPath))
            {
                // ReplacePlaceholders edits whatever document it is given, which on the configured
                // path is the configuration's own document.
                using (var stream = new FileStream(m_VersionDataXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    dialogFrequencyXml = XDocument.Load(stream);
                }
                XElement versionUpdate = dialogFrequencyXml.XPathSelectElement("versionconfig/versionupdate");
                if (versionUpdate == null)
                    return;
                var versionStatus = versionUpdate.Attribute("status");

                if (versionStatus == null)
                    return;
                // Enum.TryParse accepts names or numbers; on failure it still assigns the default
                // value to m_currentStatus before the return.
                if (!Enum.TryParse(versionStatus.Value, out m_currentStatus))
                    return;
            }

            if (dialogFrequencyXml != null)
                this.DisplayVersionDialog(ReplacePlaceholders(dialogFrequencyXml));
        }

        /// <summary>
        /// Replaces the expiry date placeholder in the version message matching the current status.
        /// </summary>
        /// <param name="versionDocument">xml containing data about new version</param>
        private string ReplacePlaceholders(XDocument versionDocument)
        {
            // Matches on the numeric status, so status attributes must hold integers to be found;
            // for example, a status with value 2 selects versionupdate[@status='2'].
            XElement versionupdateNode = versionDocument.XPathSelectElement(string.Format(CultureInfo.CurrentCulture, "versionconfig/versionupdate[@status='{0}']", (int)m_currentStatus));

            XElement versionerrorNode = versionDocument.XPathSelectElement(string.Format(CultureInfo.CurrentCulture, "versionconfig/versionupdatedata/versionerror[@status='{0}']", (int)m_currentStatus));

            // With no matching nodes, the document is returned unchanged as a string.
            if (versionupdateNode == null || versionerrorNode == null)
                return versionDocument.ToString();

            XElement expirydate = versionupdateNode.Element("expirydate");

            XElement versionMessage = versionerrorNode.Element("versionmessage");

            if (expirydate == null || versionMessage == null)
                return versionDocument.ToString();

            // Only single text nodes are searched, so a placeholder split across markup is left as
            // it is.
            var expiryDateTextNodes = versionMessage.DescendantNodes().Where(node => node.NodeType == XmlNodeType.Text && 
                            ((XText)node).Value.Contains("%EXPIRY_DATE%"));

            foreach (XText versionNode in expiryDateTextNodes)
            {
                versionNode.Value = versionNode.Value.Replace("%EXPIRY_DATE%", expirydate.Value);
            }

            return versionDocument.ToString();
        }
        /// <summary>
        /// Invokes the <see cref="Telbeno.Lmo.Dialogs.VersionDialog"/> to display the version data to the user.
        /// </summary>
        /// <param name="versionDataXml">xml containing data about new version</param>
        private void DisplayVersionDialog(string versionDataXml)
        {
            if (string.IsNullOrEmpty(versionDataXml))
                return;

            // Depends on the enum order: only values greater than Ok lead to a dialog.
            if (m_currentStatus <= VersionStatus.Ok)
                return;
            
            // The finally block clears the flag even when the dialog throws; only
            // TelbenoBusinessException is logged, and other exceptions reach the timer tick.
            if (!m_VersionDialogDisplayed)
            {
                try
                {
                   
                    VersionDialog dlg = new VersionDialog(versionDataXml);
                    
                    m_VersionDialogDisplayed = true;
                    dlg.ShowDialog();
                }
                catch (TelbenoBusinessException ex)
                {
                    Logger.WriteException(ex);
                }
                finally
                {
                    m_VersionDialogDisplayed = false;                    
                }
            }
            
        }
        /// <summary>
        /// Checks to see if the there is a valid new installation by checking the status codes.
        /// </summary>
        /// <param name="previousVersionUpdate">Previous version update element</param>
        /// <param name="currentVersionUpdate">Current version update element</param>
        /// <returns>True if a new version is available</returns>
        private bool IsNewVersionAvailable(XElement previousVersionUpdate, XElement currentVersionUpdate)
        {
            // Error always counts as new. Any other status above Ok counts only when it differs
            // from the previous one, so the same non-Error status twice gives false.
            var oldVersionStatus = GetVersionStatus(previousVersionUpdate);
            var currentVersionStatus = GetVersionStatus(currentVersionUpdate);
            m_currentStatus = currentVersionStatus;
            if (currentVersionStatus == VersionStatus.Error ||
                (oldVersionStatus != currentVersionStatus &&
                currentVersionStatus > VersionStatus.Ok))
            {
                Logger.WriteLine("IsNewVersionAvailable: New version is available");
                return true;
            }

            Logger.WriteLine("IsNewVersionAvailable: New version is not available");
            return false;
        }

        /// <summary>
        /// Get the status code from status attribute.
        /// </summary>
        /// <param name="versionUpdate">VersionUpdate element</param>
        /// <returns>status code</returns>
        private static VersionStatus GetVersionStatus(XElement versionUpdate)
        {            
            // A null element, a missing attribute or an unparsable value all give Ok, so missing
            // data never leads to a dialog.
            var versionStatus = VersionStatus.Ok;

            if (versionUpdate == null)
                return versionStatus;

            var statusAttribute = versionUpdate.Attribute("status");

            if (statusAttribute != null)
            {
                if (!Enum.TryParse(statusAttribute.Value, out versionStatus))
                    versionStatus = VersionStatus.Ok;
            }
            return versionStatus;
        }

        #endregion
    }
}
