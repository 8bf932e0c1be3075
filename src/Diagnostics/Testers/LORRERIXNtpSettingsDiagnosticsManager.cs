/*
 * Reads the Windows Time service's configured NTP server from the registry and builds DialogHelper
 * results for three checks. They test whether that server equals a given hostname, whether the
 * time service is running, and whether a server's clock is within one second of the local UTC
 * clock. Each check reports "OK", "WARNING" or "ERROR" in its result instead of throwing, so
 * callers can show it directly.
 */
using Fenvovan.LORRERIX.DataAcquiring.Ntp;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.Common.Win32Time;
using Microsoft.Win32;
using System;
using System.Linq;
using System.ServiceProcess;

namespace Fenvovan.LORRERIX.Diagnostics.Testers
{
    internal class LORRERIXNtpSettingsDiagnosticsManager
    {
        private static string GetNtpUrlFromRegistry()
        {
            try
            {
                // NtpServer may hold a comma-separated list, and only the first entry is kept, so
                // "a,b" gives "a". If the key is absent, GetValue returns null and ToString
                // throws, which the catch turns into an empty string.
                return  Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\Parameters", "NtpServer", "").ToString().Split(',').FirstOrDefault() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static DialogHelper CheckNtpMxsMismatch(string hostname)
        {
            var ntp = GetNtpUrlFromRegistry();
            // The comparison ignores case, so "Host" matches "host". The hostname must not be
            // null, because Equals is called on it.
            if (!hostname.Equals(ntp, StringComparison.InvariantCultureIgnoreCase))
            {
                return new DialogHelper(0, "NTP mismatch", $"Current NTP server in registry is different from MXS address the LORRERIX service is using.\r\nNTP in registry: {ntp}\r\nLORRERIX/MXS hostname: {hostname}\r\nCheck the NTP settings in Control Panel.", null, "WARNING");
            }

            return new DialogHelper(0, "NTP and MXS match", $"NTP IP matches the MXS IP ({hostname})", null, "OK");
        }

        public static DialogHelper CheckNtpRunning()
        {
            var win32Time = W32Time.FromRegistry();
            if (win32Time.Status == ServiceControllerStatus.Running)
            {
                return new DialogHelper(0, "NTP Service is running", $"NTP service is running on the system.", "", "OK");
            }
            else
            {
                return new DialogHelper(0, "NTP Service has problems", $"NTP service state is '{win32Time.Status}'. The state should be 'Running'.", "", "WARNING");
            }
        }

        public static DialogHelper CheckNtpTimePerformance()
        {
            return CheckNtpTimePerformance(GetNtpUrlFromRegistry());
        }

        public static DialogHelper CheckNtpTimePerformance(string hostname)
        {
            try
            {
                var dt = new NtpTimeServer(hostname).GetUtcTime();
                // Offsets in either direction count alike. A server 1.5 s ahead or behind gives
                // diff 1.5 and an ERROR, while exactly 1.0 passes.
                var diff = Math.Abs((dt - DateTime.Now.ToUniversalTime()).TotalSeconds);
                if (diff > 1)
                {
                    return new DialogHelper(0, "NTP has issues", $"NTP server [{hostname}] time difference too big ({(int)Math.Abs((dt - DateTime.Now.ToUniversalTime()).TotalSeconds)} s). The time difference should be ≤ 1s.", null, "ERROR");
                }

                return new DialogHelper(0, "NTP is OK", $"NTP server {hostname} reachable and performing as expected. The time difference is {diff:F2} s.", null, "OK");
            }
            catch (Exception ex)
            {
                // An unreachable server or any other failure in the query ends here as an ERROR
                // that carries the exception message.
                return new DialogHelper(0, "NTP unexpected error.", "An unexpected error has occurred.\r\n" + ex.Message, null, "ERROR");
            }
        }
    }
}
