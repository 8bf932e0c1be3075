using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class ReadSettingsActionsTests : IDisposable
    {
        private const string W32TimeKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time";

        public void Dispose()
        {
            AdsStandIn.Remove();
            Environment.SetEnvironmentVariable("ZEROCONF_STANDIN", null);
        }

        [Fact]
        public void DeleteUpdaterSetupConfigFoldersRemovesBoth()
        {
            TestFolder.Enter();
            Directory.CreateDirectory(Path.Combine("Fenvovan", "Updater", "SetupConfig"));
            File.WriteAllText(Path.Combine("Fenvovan", "Updater", "SetupConfig", "Settings.xml"), "<Settings />");
            Directory.CreateDirectory(Path.Combine("Fenvovan", "UpdaterUpdater", "SetupConfig"));

            ReadSettingsActions.DeleteUpdaterSetupConfigFolder(new Session());
            Assert.False(Directory.Exists(Path.Combine("Fenvovan", "Updater", "SetupConfig")));
            Assert.True(Directory.Exists(Path.Combine("Fenvovan", "UpdaterUpdater", "SetupConfig")));
            ReadSettingsActions.DeleteUpdaterUpdaterSetupConfigFolder(new Session());
            Assert.False(Directory.Exists(Path.Combine("Fenvovan", "UpdaterUpdater", "SetupConfig")));
        }

        [Fact]
        public void InstallRootCaAddsTheCertificateOnce()
        {
            var caPath = TestFolder.Create();
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=lorrerix-test-root-ca -keyout key.pem -out fenvovan-root-ca.crt")
                { WorkingDirectory = caPath, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            var certificate = new X509Certificate2(ReadSettingsActions.GetBytesFromPem(File.ReadAllText(Path.Combine(caPath, "fenvovan-root-ca.crt"))));
            var session = new Session { ["CustomActionData"] = "CaPath=" + caPath };
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                ReadSettingsActions.InstallRootCa(session);
                ReadSettingsActions.InstallRootCa(session);
                store.Close();
                store.Open(OpenFlags.ReadWrite);
                Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            }
            finally
            {
                store.Remove(certificate);
                store.Close();
            }
        }

        [Fact]
        public void CheckNtpTimeShowsTheFirstBreakingErrorAndFixNtpTimeRewritesTheSettings()
        {
            Registry.SetValue(W32TimeKey, "Start", 4, RegistryValueKind.DWord);
            Registry.SetValue(W32TimeKey + @"\Parameters", "NtpServer", "time.windows.com,0x9");
            Registry.SetValue(W32TimeKey + @"\Parameters", "Type", "NTP");
            Registry.SetValue(W32TimeKey + @"\TimeProviders\NtpClient", "SpecialPollInterval", 604800, RegistryValueKind.DWord);
            var session = new Session { ["RABBIT_MQ_HOST_NAME"] = "127.0.0.1" };

            ReadSettingsActions.CheckNtpTime(session);
            Assert.Equal("301", session["DIALOG_ERROR_CODE"]);
            Assert.Equal("Disabled", session["NTP_WIN32TIME_STATUS"]);
            Assert.Equal("time.windows.com", session["NTP_TIME_SERVER"]);
            Assert.Equal("ERROR", session["NTP_START_MODE_ERROR_LEVEL"]);
            Assert.Equal("ERROR", session["NTP_POLL_INTERVAL_ERROR_LEVEL"]);
            Assert.Equal("OK", session["NTP_POLL_CONFIG_ERROR_LEVEL"]);
            Assert.Equal("OK", session["NTP_SERVER_ERROR_LEVEL"]);
            Assert.Equal("WARNING", session["NTP_MXS_ERROR_LEVEL"]);

            // The registry is rewritten; restarting the service is Windows only.
            ReadSettingsActions.FixNtpTime(session);
            Assert.Equal(2, Registry.GetValue(W32TimeKey, "Start", null));
            Assert.Equal("127.0.0.1,0x9", Registry.GetValue(W32TimeKey + @"\Parameters", "NtpServer", null));
            Assert.Equal(3600, Registry.GetValue(W32TimeKey + @"\TimeProviders\NtpClient", "SpecialPollInterval", null));
        }

        [Fact]
        public void ReadDefaultAdsSettingsNeedsTwinCat()
        {
            var session = new Session();
            ReadSettingsActions.ReadDefaultAdsSettings(session);
            Assert.Equal("0", session["ADS_DEFAULT_IS_READ"]);

            AdsStandIn.Plc("Run");
            ReadSettingsActions.ReadDefaultAdsSettings(session);
            Assert.Equal("1", session["ADS_DEFAULT_IS_READ"]);
            Assert.Equal(AdsStandIn.NetId, session["IP_VALUE_DEFAULT"]);
            Assert.Equal("801", session["PORT_VALUE_DEFAULT"]);
        }

        [Fact]
        public void ReadAdsSettingsFallsBackToTheHmiInterfaceWithoutPdc()
        {
            TestFolder.Enter();
            File.WriteAllText(@"C:\Fenvovan\Info\Version.xml", "<HmiVersion><HmiMajor>11</HmiMajor><HmiMinor>13</HmiMinor></HmiVersion>");
            var session = new Session { ["IP_VALUE"] = AdsStandIn.NetId, ["PORT_VALUE"] = "801" };

            AdsStandIn.Plc("Run", "PDC.bEnabled=true", "BDE.nVersion=2");
            ReadSettingsActions.ReadADSSettings(session);
            Assert.Equal("1", session["PORT_AND_IP_OK"]);
            Assert.Equal("OK", session["DIALOG_ERROR_LEVEL"]);
            Assert.Contains("[PDC, BDE]", session["DIALOG_SHORT_MESSAGE"]);

            AdsStandIn.Plc("Run", "BDE.nVersion=2");
            ReadSettingsActions.ReadADSSettings(session);
            Assert.Equal("1", session["PORT_AND_IP_OK"]);
            Assert.Equal("WARNING", session["DIALOG_ERROR_LEVEL"]);
            Assert.StartsWith("No OPC / Process Data Capture interface. Using HMI interface fallback.", session["DIALOG_SHORT_MESSAGE"]);

            session["PORT_VALUE"] = "eight";
            ReadSettingsActions.ReadADSSettings(session);
            Assert.Equal("0", session["PORT_AND_IP_OK"]);
            Assert.Equal("ERROR", session["DIALOG_ERROR_LEVEL"]);
            Assert.Equal("100", session["DIALOG_ERROR_CODE"]);
        }

        [Fact]
        public void ReadRabbitMqSettingsTestsTheBroker()
        {
            var session = new Session { ["RABBIT_MQ_HOST_NAME"] = "127.0.0.1" };
            ReadSettingsActions.ReadRabbitMqSettings(session);
            Assert.Equal("1", session["RABBIT_SETTING_OK"]);
            Assert.Equal("OK", session["DIALOG_ERROR_LEVEL"]);

            session["RABBIT_MQ_HOST_NAME"] = "127.0.0.2";
            ReadSettingsActions.ReadRabbitMqSettings(session);
            Assert.Equal("0", session["RABBIT_SETTING_OK"]);
            Assert.Equal("ERROR", session["DIALOG_ERROR_LEVEL"]);
        }

        [Fact]
        public void RabbitMqHostAndPortFromZeroConfigTakesTheFirstMxs()
        {
            var session = new Session { ["RABBIT_MQ_SERVICE_NAME"] = "_amqp._tcp.local." };
            ReadSettingsActions.RabbitMqHostAndPortFromZeroConfig(session);
            Assert.Equal("WARNING", session["DIALOG_ERROR_LEVEL"]);
            Assert.Equal("", session["RABBIT_MQ_DEFAULT_IS_READ"]);

            var services = Path.Combine(TestFolder.Create(), "zeroconf.txt");
            File.WriteAllLines(services, new[] { "_http._tcp.local. 10.0.0.9 80", "_amqp._tcp.local. 10.0.0.5 5673", "_amqp._tcp.local. 10.0.0.6 5672" });
            Environment.SetEnvironmentVariable("ZEROCONF_STANDIN", services);
            ReadSettingsActions.RabbitMqHostAndPortFromZeroConfig(session);
            Assert.Equal("OK", session["DIALOG_ERROR_LEVEL"]);
            Assert.Equal("10.0.0.5", session["RABBIT_MQ_HOST_NAME_VALUE_DEFAULT"]);
            Assert.Equal("5673", session["RABBIT_MQ_PORT"]);
            Assert.Equal("1", session["RABBIT_MQ_DEFAULT_IS_READ"]);
        }

        [Fact]
        public void BackupMxsIpAppendsTheBrokerAddress()
        {
            TestFolder.Enter();
            File.WriteAllText(@"C:\Program Files\Fenvovan\FenvovanGCDataCollector\Config\RabbitSettings.xml", "<RabbitSettings>\n  <HostName>10.1.2.3</HostName>\n</RabbitSettings>");
            ReadSettingsActions.BackupMxsIp(new Session());
            ReadSettingsActions.BackupMxsIp(new Session());

            var lines = File.ReadAllLines(@"C:\lorrerix-mxs-ip.txt");
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("\t10.1.2.3", lines[1]);
        }
    }
}
