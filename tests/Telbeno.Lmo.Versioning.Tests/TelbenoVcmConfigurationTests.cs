/*
 * Runs Load on the shared TelbenoVcmConfiguration.Current against XML written to temporary files,
 * then checks the loaded state, the parsed frequency and the frequency-change event. The tests
 * share that singleton, so each Load starts from whatever the one before it left. The last test
 * reads the client data that TelbenoConfiguration copies into the user folder on first use.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Telbeno.Lmo.Common;
using Xunit;

namespace Telbeno.Lmo.Versioning.Tests
{
    public class TelbenoVcmConfigurationTests
    {
        private const string GoodConfig =
            "<versionconfig><displaydialogfrequency>60</displaydialogfrequency>" +
            "<versionupdate status=\"1\"><expirydate>2027-01-31</expirydate></versionupdate>" +
            "<versionupdatedata><versionerror status=\"1\"><versionmessage>Expires on %EXPIRY_DATE%.</versionmessage></versionerror></versionupdatedata>" +
            "</versionconfig>";

        private static string WriteConfig(string config)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, config);
            return path;
        }

        [Fact]
        public void Load_GoodConfig_LoadsAndRaisesFrequencyChangeOnce()
        {
            TelbenoVcmConfiguration configuration = TelbenoVcmConfiguration.Current;
            string path = WriteConfig(GoodConfig);
            int raised = 0;
            Action<object> handler = obj => { Assert.Same(configuration, obj); raised++; };
            configuration.VersionDialogFrequencyChanged += handler;
            configuration.Load(path);
            // The second Load resets the frequency to 3600 and then parses 60 again, so the old
            // and new values are equal and the event does not fire, which leaves raised at 1.
            configuration.Load(path);
            configuration.VersionDialogFrequencyChanged -= handler;

            Assert.True(configuration.ConfigLoaded);
            Assert.Equal("1", configuration.VersionUpdate.Attribute("status").Value);
            Assert.Equal(60, configuration.DisplayDialogFrequency);
            Assert.Equal(1, raised);
        }

        [Theory]
        [InlineData("<versionconfig><versionupdate status=\"1\" /></versionconfig>")]
        [InlineData("<versionconfig><versionupdate status=\"1\" />")]
        public void Load_IncompleteOrUnreadableConfig_IsNotLoadedAndTimerDefaultHolds(string config)
        {
            // The first case has no versionupdatedata, so ConfigLoaded is false. The second is
            // unclosed XML, so XDocument.Load throws and Load catches it. Neither case has
            // displaydialogfrequency, so 3600 holds.
            TelbenoVcmConfiguration.Current.Load(WriteConfig(config));

            Assert.False(TelbenoVcmConfiguration.Current.ConfigLoaded);
            Assert.Equal(3600, TelbenoVcmConfiguration.Current.DisplayDialogFrequency);
        }

        [Fact]
        public void UserFolder_HoldsDefaultClientData()
        {
            XDocument clientData = XDocument.Load(TelbenoConfiguration.TelbenoConfigurationInstance.TelbenoUserFolderPath + "CommonClientData.xml");

            Assert.Equal("True", clientData.Root.Element("Remind").Attribute("Value").Value);
            Assert.Equal(new DateTime(2000, 1, 1), Convert.ToDateTime(clientData.Root.Element("RemindTime").Attribute("Value").Value));
        }
    }
}
