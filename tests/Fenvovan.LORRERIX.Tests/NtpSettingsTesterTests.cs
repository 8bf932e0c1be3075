using System.Linq;
using System.ServiceProcess;
using Fenvovan.LORRERIX.Installers.Common.Win32Time;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.NTP;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class NtpSettingsTesterTests
    {
        private static W32Time Settings(ServiceStartMode startType, string server, string flags, int pollInterval, string type)
        {
            var settings = new W32Time { StartType = startType };
            settings.Parameters.NtpServerUrl = server;
            settings.Parameters.NtpServerConfig = flags;
            settings.Parameters.Type = type;
            settings.NtpClient.SpecialPollInterval = pollInterval;
            return settings;
        }

        private static int[] Codes(W32Time settings, string mxsIp) =>
            new NtpSettingsTester().ValidateNtpSettings(settings, mxsIp).Select(e => e.ErrorCode).ToArray();

        [Fact]
        public void ValidateNtpSettingsGivesOneCodeForEachBrokenRule()
        {
            Assert.Empty(Codes(Settings(ServiceStartMode.Automatic, "MXS-1", "0x9", 3600, "NTP"), "mxs-1"));
            Assert.Equal(new[] { 301, 305, 306, 307, 309 }, Codes(Settings(ServiceStartMode.Disabled, "10.0.0.1", "0x8", 0, "NT5DS"), "10.0.0.2"));
            Assert.Equal(new[] { 302, 304, 306, 310 }, Codes(Settings(ServiceStartMode.Manual, "", "0x9", 3601, "NTP"), ""));
            var warning = new NtpSettingsTester().ValidateNtpSettings(Settings(ServiceStartMode.Automatic, "a", "0x9", 1, "NTP"), "b").Single();
            Assert.Equal("WARNING", warning.ErrorLevel);
        }

        [Fact]
        public void ValidateNtpAsksTheConfiguredServer()
        {
            var tester = new NtpSettingsTester();
            var synchronized = tester.ValidateNtp(Settings(ServiceStartMode.Automatic, "127.0.0.1", "0x9", 3600, "NTP"), "127.0.0.1");
            Assert.Equal("OK", synchronized.ErrorLevel);
            Assert.Equal(0, synchronized.ErrorCode);

            var unreachable = tester.ValidateNtp(Settings(ServiceStartMode.Automatic, "127.0.0.2", "0x9", 3600, "NTP"), "127.0.0.2");
            Assert.Equal("ERROR", unreachable.ErrorLevel);
            Assert.False(string.IsNullOrEmpty(unreachable.DetailMessage));
        }
    }
}
