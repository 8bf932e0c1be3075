using System;
using System.IO;
using System.Net;
using System.Threading;
using Fenvovan.LORRERIX.DataAcquiring.Status;
using Fenvovan.LORRERIX.Diagnostics.Testers;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS;
using Microsoft.Win32;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class DiagnosticsManagersTests : IDisposable
    {
        /// <summary>
        /// Relative, so it resolves against whatever the current directory is when a test creates
        /// or writes it.
        /// </summary>
        private static readonly string ConfigFolder = Path.Combine("Fenvovan", "FenvovanGCDataCollector", "Config");

        public DiagnosticsManagersTests()
        {
            TestFolder.Enter();
        }

        public void Dispose()
        {
            AdsStandIn.Remove();
            Environment.SetEnvironmentVariable("ZEROCONF_STANDIN", null);
        }

        [Fact]
        public void NtpChecksCompareTheRegistryAndAskTheServer()
        {
            // Writing under HKEY_LOCAL_MACHINE needs administrator rights. The test expects the
            // ",0x9" flags to be ignored and the host compared without regard to case, so "mxs-7"
            // is OK and another address is only a warning.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time\Parameters", "NtpServer", "MXS-7,0x9");
            Assert.Equal("OK", LORRERIXNtpSettingsDiagnosticsManager.CheckNtpMxsMismatch("mxs-7").ErrorLevel);
            Assert.Equal("WARNING", LORRERIXNtpSettingsDiagnosticsManager.CheckNtpMxsMismatch("10.0.0.7").ErrorLevel);

            Assert.Equal("OK", LORRERIXNtpSettingsDiagnosticsManager.CheckNtpTimePerformance("127.0.0.1").ErrorLevel);
            Assert.Equal("ERROR", LORRERIXNtpSettingsDiagnosticsManager.CheckNtpTimePerformance("127.0.0.2").ErrorLevel);
        }

        [Fact]
        public void RabbitChecksReadTheSettingsAndTheBroker()
        {
            // Before RabbitSettings.xml exists the check is an error; once the file is written it
            // passes.
            Assert.Equal("ERROR", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsFile().ErrorLevel);
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "RabbitSettings.xml"), "<RabbitSettings><HostName>127.0.0.1</HostName><Enabled>true</Enabled></RabbitSettings>");
            Assert.Equal("OK", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsFile().ErrorLevel);
            Assert.Equal("OK", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsMxs("127.0.0.1").ErrorLevel);
            Assert.Equal("WARNING", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsMxs("127.0.0.2").ErrorLevel);
            Assert.Equal("OK", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsBroker("127.0.0.1").ErrorLevel);
            Assert.Equal("ERROR", LORRERIXRabbitSettingsDiagnosticsManager.CheckRabbitSettingsBroker("127.0.0.2").ErrorLevel);

            // A default MxsStatus has no unprocessed messages; three make it a warning.
            Assert.Equal("OK", LORRERIXRabbitSettingsDiagnosticsManager.CheckServiceHasUnprocessedMessaged(new MxsStatus()).ErrorLevel);
            Assert.Equal("WARNING", LORRERIXRabbitSettingsDiagnosticsManager.CheckServiceHasUnprocessedMessaged(new MxsStatus { UnprocessedMessages = 3 }).ErrorLevel);
        }

        [Fact]
        public void StatusChecksFollowTheServiceStatus()
        {
            // IsCollectingData is set here; a new MxsStatus leaves it false, which the collecting
            // check reports as an error.
            var status = new Status { MxsStatus = new MxsStatus { Hostname = "mxs", IsCollectingData = true } };
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckServiceRunning(status).ErrorLevel);
            // A missing status object means the service is not running.
            Assert.Equal("ERROR", LORRERIXRuntimeDiagnosticsManager.CheckServiceRunning(null).ErrorLevel);
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckServiceCollectingData(status.MxsStatus).ErrorLevel);
            Assert.Equal("ERROR", LORRERIXRuntimeDiagnosticsManager.CheckServiceCollectingData(new MxsStatus()).ErrorLevel);
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckServiceLorrerixRelaodNeeded(status).ErrorLevel);
            // Setting ReloadNeeded turns the same status from OK into a warning.
            status.ReloadNeeded = true;
            Assert.Equal("WARNING", LORRERIXRuntimeDiagnosticsManager.CheckServiceLorrerixRelaodNeeded(status).ErrorLevel);
        }

        [Fact]
        public void AdsChecksUseTheProgramSettingsOrTheLocalDefaults()
        {
            Assert.Equal((int)AdsErrors.NoTwinCatFound, LORRERIXRuntimeDiagnosticsManager.CheckAdsConnectivity().ErrorCode);
            AdsStandIn.Plc("Run", "PDC.bEnabled=true", "BDE.nVersion=2");
            // An absolute path, so it ignores the current directory; File.WriteAllText needs
            // C:\Fenvovan\Info to exist, and the file stays after the test.
            File.WriteAllText(@"C:\Fenvovan\Info\Version.xml", "<HmiVersion><HmiMajor>11</HmiMajor><HmiMinor>13</HmiMinor></HmiVersion>");
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckAdsConnectivity().ErrorLevel);
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.ValidateAds().ErrorLevel);
            // With no IdleTime symbol, only PDC and BDE are listed.
            Assert.Equal("PDC, BDE", LORRERIXRuntimeDiagnosticsManager.ValidateAdsVersion().ShortMessage);
            Assert.Equal("HMI version 11.13 is installed.", LORRERIXRuntimeDiagnosticsManager.CheckHmiVersion().ShortMessage);
            // The events database file is missing at first; an empty file is enough for OK.
            Assert.Equal("ERROR", LORRERIXRuntimeDiagnosticsManager.CheckHmiEventDataBase().ErrorLevel);
            File.WriteAllText(@"C:\Fenvovan\Hmi\Data\Events.db", "");
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckHmiEventDataBase().ErrorLevel);

            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "ProgramSettings.xml"), "<ProgramSettings><AdsNetId>5.1.2.3.1.1</AdsNetId><AdsPort>801</AdsPort></ProgramSettings>");
            Assert.Equal((int)AdsErrors.AdsNotStarted, LORRERIXRuntimeDiagnosticsManager.ValidateAds().ErrorCode);
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.ValidateLocalAds().ErrorLevel);
            // Port 0 in the settings gives InvalidPort, while the local check is unaffected by the
            // file.
            File.WriteAllText(Path.Combine(ConfigFolder, "ProgramSettings.xml"), "<ProgramSettings><AdsNetId>5.1.2.3.1.1</AdsNetId><AdsPort>0</AdsPort></ProgramSettings>");
            Assert.Equal((int)AdsErrors.InvalidPort, LORRERIXRuntimeDiagnosticsManager.CheckAdsConnectivity().ErrorCode);
            Assert.Equal("OK", LORRERIXRuntimeDiagnosticsManager.CheckLocalAdsConnectivity().ErrorLevel);
        }

        [Fact]
        public void UpdaterChecksAskTheConfiguredServers()
        {
            var port = TestFolder.FreePort();
            // A minimal HTTP server: it answers each request by closing the response, which sends
            // an empty 200.
            var updater = new HttpListener();
            updater.Prefixes.Add($"http://127.0.0.1:{port}/");
            updater.Start();
            new Thread(() =>
            {
                // GetContext throws once the listener is closed, and the filter lets only that
                // case end the thread quietly.
                try
                {
                    while (true)
                    {
                        updater.GetContext().Response.Close();
                    }
                }
                catch (Exception) when (!updater.IsListening)
                {
                }
            }) { IsBackground = true }.Start();
            try
            {
                // Without updater settings files the check gives ERROR when passed false and
                // throws when passed true.
                Assert.Equal("ERROR", UpdaterDiagnosticsManager.CheckUpdaterConnectivityLocal(false).ErrorLevel);
                Assert.ThrowsAny<Exception>(() => UpdaterDiagnosticsManager.CheckUpdaterConnectivityLocal(true));
                foreach (var updaterName in new[] { "Updater", "UpdaterUpdater" })
                {
                    // Both updaters get a settings file pointing at the listener above.
                    Directory.CreateDirectory(Path.Combine("Fenvovan", updaterName, "SetupConfig"));
                    File.WriteAllText(Path.Combine("Fenvovan", updaterName, "SetupConfig", "Settings.xml"), $"<Settings><ServerUrl>http://127.0.0.1:{port}/</ServerUrl></Settings>");
                }

                Assert.Equal("OK", UpdaterDiagnosticsManager.CheckUpdaterConnectivityLocal(false).ErrorLevel);
                Assert.Equal("OK", UpdaterDiagnosticsManager.CheckUpdaterUpdaterConnectivityLocal(false).ErrorLevel);
                Assert.Equal("OK", UpdaterDiagnosticsManager.CheckUpdaterConnectivity("127.0.0.1", false, false).ErrorLevel);
                Assert.Equal("ERROR", UpdaterDiagnosticsManager.CheckUpdaterConnectivity("127.0.0.2", false, false).ErrorLevel);
            }
            finally
            {
                // Closing stops the listener thread and frees the port, even when an assertion has
                // failed.
                updater.Close();
            }
        }

        [Fact]
        public void ZeroConfFindsTheMxs()
        {
            Assert.Equal("WARNING", ZeroConfDiagnosticsManager.TestZeroConf(out var hostname).ErrorLevel);
            Assert.Equal("", hostname);

            File.WriteAllText("zeroconf.txt", "_amqp._tcp.local. 10.0.0.5 5672\n");
            Environment.SetEnvironmentVariable("ZEROCONF_STANDIN", Path.GetFullPath("zeroconf.txt"));
            Assert.Equal("OK", ZeroConfDiagnosticsManager.TestZeroConf(out hostname).ErrorLevel);
            Assert.Equal("10.0.0.5", hostname);
        }
    }
}
