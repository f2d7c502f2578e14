/*
 * Checks ConfigurationFile, which exposes the appSettings keys of the test assembly's config file,
 * looks up sections and rereads or rewrites that file. Tests that edit the file keep its original
 * text and restore it through TestFiles.WriteConfig, which waits until the Changed event has seen
 * the restored text.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Concord.SDK.Logging.Tests
{
    public class ConfigurationFileTests
    {
        [Fact]
        public void ReadsAppSettingsSectionsAndRaisesChanged()
        {
            Assert.Equal("Clog4net.config", ConfigurationFile.AppSettings["log4netConfigFile"]);
            Assert.Equal("CEMS.config", ConfigurationFile.AppSettings["EMSConfigFile"]);
            // Sections come from the same loaded ConfigurationDocument, not from a separate copy.
            Assert.Same(ConfigurationFile.ConfigurationDocument, ConfigurationFile.GetConfig("appSettings").OwnerDocument);
            Assert.Null(ConfigurationFile.GetConfig("missingSection"));
            // Every key is an add element, so that section is repeated.
            Assert.Null(ConfigurationFile.GetConfig("add"));

            // The handler keeps the last arguments raised, so the test can check that a reread
            // passes the configuration root element.
            XmlElementEventArgs read = null;
            EventHandler handler = (o, e) => read = (XmlElementEventArgs)e;
            ConfigurationFile.Changed += handler;
            try
            {
                ConfigurationFile.ReadConfigurationFile();
            }
            finally
            {
                // Unsubscribing stops later rereads in other tests from writing into this lambda.
                ConfigurationFile.Changed -= handler;
            }
            Assert.Equal("configuration", read.Element.Name);
            Assert.Equal("Concord.SDK.Logging.Tests", ConfigurationFile.AppSettings["ApplicationName"]);
        }

        [Fact]
        public void UpdateWritesChangedValuesAndNewKeys()
        {
            String original = File.ReadAllText(TestFiles.ConfigPath);
            try
            {
                // Rereading first makes AppSettings match the file on disk before it is edited.
                ConfigurationFile.ReadConfigurationFile();
                ConfigurationFile.AppSettings["ApplicationName"] = "Renamed";
                ConfigurationFile.AppSettings["AddedKey"] = "added";
                ConfigurationFile.Update();

                XmlDocument written = new XmlDocument();
                written.Load(TestFiles.ConfigPath);
                Assert.Equal(1, written.SelectNodes("/configuration/appSettings/add[@key='ApplicationName'][@value='Renamed']").Count);
                Assert.Equal(1, written.SelectNodes("/configuration/appSettings/add[@key='AddedKey'][@value='added']").Count);
                // Four add elements means log4netConfigFile, EMSConfigFile and ApplicationName
                // were kept, with ApplicationName changed in place rather than duplicated, plus
                // AddedKey.
                Assert.Equal(4, written.SelectNodes("/configuration/appSettings/add").Count);
            }
            finally
            {
                TestFiles.WriteConfig(original);
            }
        }

        [Fact]
        public void WatchedEditReloadsSettingsAndLoggerFiles()
        {
            // The first use of ConcordLogger configures it and hooks it to Changed.
            Assert.NotNull(ConcordLogger.Logger);
            // ConcordLogger's first use is expected to have started watching the config file.
            Assert.True(ConfigurationFile.IsWatcher);
            String original = File.ReadAllText(TestFiles.ConfigPath);
            try
            {
                // Pointing EMSConfigFile at a file that does not exist makes ConcordLogger's
                // Changed handler report the missing file in ConcordLog.log.
                XmlElementEventArgs read = TestFiles.WriteConfig(original.Replace("\"CEMS.config\"", "\"Missing.config\""));
                Assert.Equal("configuration", read.Element.Name);
                Assert.Equal("Missing.config", ConfigurationFile.AppSettings["EMSConfigFile"]);
                Assert.Contains("Missing.config doesn't exist in current directory!", TestFiles.ReadLog("ConcordLog.log"));
            }
            finally
            {
                // Restoring the text makes the logger read CEMS.config again for the tests that
                // follow.
                TestFiles.WriteConfig(original);
            }
        }
    }
}
