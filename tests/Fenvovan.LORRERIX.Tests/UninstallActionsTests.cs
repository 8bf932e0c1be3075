using System.IO;
using System.Xml.Linq;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenvovan.LORRERIX.Tests
{
    public class UninstallActionsTests
    {
        [Fact]
        public void UpgradeKeepsOldSettingsAndAddsNewDefaults()
        {
            var configFolder = TestFolder.Create();
            File.WriteAllText(Path.Combine(configFolder, "ProgramSettings.xml"), "<ProgramSettings><AdsNetId>5.1.2.3.1.1</AdsNetId><AdsPort>851</AdsPort></ProgramSettings>");
            File.WriteAllText(Path.Combine(configFolder, "RabbitSettings.xml"), "<RabbitSettings><HostName>10.0.0.7</HostName></RabbitSettings>");
            var session = new Session { ["ConfigFolder"] = configFolder };

            Assert.Equal(ActionResult.Success, UninstallActions.BackupConfigFolder(session));
            Assert.Contains("5.1.2.3.1.1", session["PROGRAM_SETTINGS_XML"]);
            // the new install lays down its default files
            File.WriteAllText(Path.Combine(configFolder, "ProgramSettings.xml"), "<ProgramSettings><AdsNetId /><AdsPort>801</AdsPort><DataSendingIntervalInSeconds>60</DataSendingIntervalInSeconds></ProgramSettings>");
            File.WriteAllText(Path.Combine(configFolder, "RabbitSettings.xml"), "<RabbitSettings><HostName /><Enabled>false</Enabled></RabbitSettings>");
            Assert.Equal(ActionResult.Success, UninstallActions.RestoreConfigFolder(session));

            var programSettings = XElement.Load(Path.Combine(configFolder, "ProgramSettings.xml"));
            Assert.Equal("5.1.2.3.1.1", programSettings.Element("AdsNetId").Value);
            Assert.Equal("851", programSettings.Element("AdsPort").Value);
            Assert.Equal("300", programSettings.Element("DataSendingIntervalInSeconds").Value);
            var rabbitSettings = XElement.Load(Path.Combine(configFolder, "RabbitSettings.xml"));
            Assert.Equal("10.0.0.7", rabbitSettings.Element("HostName").Value);
            Assert.Equal("true", rabbitSettings.Element("Enabled").Value);
        }

        [Fact]
        public void RestoreSkipsSettingsThatWereNotThere()
        {
            var configFolder = TestFolder.Create();
            var session = new Session { ["ConfigFolder"] = configFolder };
            UninstallActions.BackupConfigFolder(session);
            File.WriteAllText(Path.Combine(configFolder, "RabbitSettings.xml"), "<RabbitSettings><HostName>mxs</HostName><Enabled>false</Enabled></RabbitSettings>");

            UninstallActions.RestoreConfigFolder(session);

            Assert.Equal("false", XElement.Load(Path.Combine(configFolder, "RabbitSettings.xml")).Element("Enabled").Value);
            Assert.False(File.Exists(Path.Combine(configFolder, "ProgramSettings.xml")));
        }

        [Fact]
        public void RemoveLORRERIXConfigDeletesTheConfigFolder()
        {
            var configFolder = TestFolder.Create();
            Directory.CreateDirectory(Path.Combine(configFolder, "Sub"));
            File.WriteAllText(Path.Combine(configFolder, "Sub", "ProgramSettings.xml"), "<ProgramSettings />");

            Assert.Equal(ActionResult.Success, UninstallActions.RemoveLORRERIXConfig(new Session { ["ConfigFolder"] = configFolder }));
            Assert.False(Directory.Exists(configFolder));
        }
    }
}
