using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class MachineInsightActionsTests
    {
        private const string CfgFolder = @"C:\Fenvovan\Hmi\Web\cfg";
        private static readonly string NavigationFile = Path.Combine(CfgFolder, "NavigationController.xml");

        private static void EnterHmi(string major, string minor)
        {
            TestFolder.Enter();
            Directory.CreateDirectory(CfgFolder);
            File.WriteAllText(@"C:\Fenvovan\Info\Version.xml", $"<HmiVersion><HmiMajor>{major}</HmiMajor><HmiMinor>{minor}</HmiMinor></HmiVersion>");
            // XmlDocument.Load reads a Windows path through a URI, which Mono turns into one file
            // name with backslashes: that name is made to stand for the same file.
            Process.Start("ln", $"-s \"{NavigationFile}\" \"{CfgFolder}\\NavigationController.xml\"").WaitForExit();
        }

        private static string[] SupportItems() =>
            XElement.Parse(File.ReadAllText(NavigationFile)).Elements("group").Single(g => g.Attribute("title").Value.Equals("Support", StringComparison.OrdinalIgnoreCase))
                .Elements("item").Select(i => i.Attribute("title").Value).ToArray();

        [Fact]
        public void UpdateConfigWritesTheFilesAndRemoveTakesTheItemOut()
        {
            EnterHmi("11", "13");
            var session = new Session();

            Assert.Equal(ActionResult.Success, MachineInsightActions.MachineInsightUpdateConfig(session));
            Assert.Equal("yes", session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"]);
            Assert.Equal("MachineInsightConfig", XElement.Parse(File.ReadAllText(Path.Combine(CfgFolder, "MachineInsightConfig.xml"))).Name);
            Assert.Equal(new[] { "MachineInsight" }, SupportItems());

            Assert.Equal(ActionResult.Success, MachineInsightActions.RemoveMachineInsightsTab(session));
            Assert.Empty(SupportItems());
        }

        [Fact]
        public void UpdateConfigAddsTheItemToAnExistingNavigation()
        {
            EnterHmi("12", "0");
            File.WriteAllText(NavigationFile, "<nav><group title=\"support\"><item title=\"Logs\" /></group></nav>");
            MachineInsightActions.MachineInsightUpdateConfig(new Session());
            Assert.Equal(new[] { "Logs", "MachineInsight" }, SupportItems());

            File.WriteAllText(NavigationFile, "<nav><group title=\"Alarms\" /></nav>");
            var session = new Session();
            MachineInsightActions.MachineInsightUpdateConfig(session);
            Assert.Equal(new[] { "MachineInsight" }, SupportItems());
            Assert.Equal("yes", session["MI_MACHINE_INSIGHT_REQUIRES_ACTION"]);
        }

        [Fact]
        public void UpdateConfigLeavesOlderOrMissingHmiAlone()
        {
            EnterHmi("11", "12");
            var session = new Session();
            MachineInsightActions.MachineInsightUpdateConfig(session);
            Assert.Empty(Directory.GetFiles(CfgFolder));
            Assert.Equal("", session["DIALOG_ERROR_LEVEL"]);

            File.Delete(@"C:\Fenvovan\Info\Version.xml");
            MachineInsightActions.MachineInsightUpdateConfig(session);
            Assert.Equal("ERROR", session["DIALOG_ERROR_LEVEL"]);
            Assert.Equal(@"Cannot read file [C:\Fenvovan\Info\Version.xml]", session["DIALOG_SHORT_MESSAGE"]);
            Assert.Empty(Directory.GetFiles(CfgFolder));
        }

        [Fact]
        public void StartHmiIntegrationStartsTheTrayIcon()
        {
            TestFolder.Enter();
            var installFolder = Path.Combine("Fenvovan", "FenvovanGCDataCollector");
            Directory.CreateDirectory(installFolder);
            var program = Path.Combine(installFolder, "Fenvovan.LORRERIX.HmiIntegration.exe");
            File.WriteAllText(program, "#!/bin/sh\necho \"$@\" > started.txt\n");
            Process.Start("chmod", $"+x {program}").WaitForExit();

            Assert.Equal(ActionResult.Success, MachineInsightActions.StartHmiIntegration(new Session()));
            for (var i = 0; i < 50 && !File.Exists("started.txt"); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("trayicon", File.ReadAllText("started.txt").Trim());
        }
    }
}
