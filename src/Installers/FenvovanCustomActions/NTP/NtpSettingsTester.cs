/*
 * Checks and repairs the Windows Time configuration held in a W32Time object. ValidateNtpSettings
 * runs every rule and collects one DialogHelper for each broken one. ValidateNtpIsRunning gives a
 * single result for the service state, and ValidateNtp gives one for a live time query to the
 * configured server. FixNtpSettings sets the values these rules ask for, reusing the same two
 * constants, saves them and restarts the service.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Fenvovan.LORRERIX.DataAcquiring.Ntp;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.Common.Win32Time;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.NTP
{
    /// <summary>
    /// Checks and fixes the Windows Time settings, so that the machine takes its time from the MXS.
    /// </summary>
    public class NtpSettingsTester
    {
        /// <summary>
        /// Compared without regard to case, so a stored "0X9" passes too; FixNtpSettings writes
        /// this exact value.
        /// </summary>
        private const string NtpServerConfig = "0x9";
        /// <summary>
        /// In seconds; this is both the upper bound of the poll-interval rule and the interval
        /// FixNtpSettings sets.
        /// </summary>
        private const int MaxPollInterval = 3600;

        /// <summary>
        /// One message for each broken rule; an empty list when all hold.
        /// </summary>
        public List<DialogHelper> ValidateNtpSettings(W32Time settings, string mxsIp)
        {
            // Every check below runs, so several errors can come back at once; only the start-type
            // checks and the MXS checks are either/or pairs.
            var errors = new List<DialogHelper>();
            // A Disabled service gets 301 only; any other mode that is not Automatic, such as
            // Manual, falls to 302.
            if (settings.StartType == ServiceStartMode.Disabled)
            {
                errors.Add(new DialogHelper(301, "Time service disabled", "The Windows Time service is disabled.", "Its start type should be Automatic.", "ERROR"));
            }
            else if (settings.StartType != ServiceStartMode.Automatic)
            {
                errors.Add(new DialogHelper(302, "Time service not automatic", $"The Windows Time service starts {settings.StartType}.", "Its start type should be Automatic.", "ERROR"));
            }

            if (string.IsNullOrEmpty(settings.Parameters.NtpServerUrl))
            {
                errors.Add(new DialogHelper(304, "No NTP server", "No NTP server is configured.", "The MXS should be the NTP server.", "ERROR"));
            }

            // The constant is the receiver, so a null flag value simply fails the comparison and
            // shows as '' in the message instead of throwing.
            if (!NtpServerConfig.Equals(settings.Parameters.NtpServerConfig, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(new DialogHelper(305, "Wrong NTP server flags", $"The NTP server flags are '{settings.Parameters.NtpServerConfig}'.", $"They should be {NtpServerConfig}.", "ERROR"));
            }

            // Zero and anything above 3600 fail; for example 900 passes and 7200 gives 306.
            if (settings.NtpClient.SpecialPollInterval == 0 || settings.NtpClient.SpecialPollInterval > MaxPollInterval)
            {
                errors.Add(new DialogHelper(306, "Wrong poll interval", $"The NTP poll interval is {settings.NtpClient.SpecialPollInterval} s.", $"It should be between 1 and {MaxPollInterval} s.", "ERROR"));
            }

            // Unlike the other string checks this one is case-sensitive, so "ntp" gives 307.
            if (settings.Parameters.Type != "NTP")
            {
                errors.Add(new DialogHelper(307, "Wrong time source type", $"The time source type is '{settings.Parameters.Type}'.", "It should be NTP.", "ERROR"));
            }

            // Without an MXS address only a warning is added and the server comparison is skipped.
            if (string.IsNullOrEmpty(mxsIp))
            {
                errors.Add(new DialogHelper(310, "No MXS address", "No MXS address is given to compare the NTP server with.", "", "WARNING"));
            }
            else if (!mxsIp.Equals(settings.Parameters.NtpServerUrl, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(new DialogHelper(309, "NTP server is not the MXS", $"The NTP server '{settings.Parameters.NtpServerUrl}' is not the MXS '{mxsIp}'.", "", "WARNING"));
            }

            return errors;
        }

        /// <summary>
        /// Null when the Windows Time service runs.
        /// </summary>
        public DialogHelper ValidateNtpIsRunning(W32Time settings)
        {
            var status = settings.Status;
            // Any state other than Running, such as StartPending or Paused, yields 303.
            return status == ServiceControllerStatus.Running
                ? null
                : new DialogHelper(303, "Time service not running", $"The Windows Time service is {status}.", "It should be Running.", "ERROR");
        }

        /// <summary>
        /// Compares the configured NTP server's time with the local clock.
        /// </summary>
        public DialogHelper ValidateNtp(W32Time settings, string mxsIp)
        {
            var server = settings.Parameters.NtpServerUrl;
            try
            {
                // The absolute difference in seconds, so a local clock ahead of the server counts
                // the same as one behind; a server 0.4 s behind gives 0.40 and OK.
                var difference = Math.Abs((new NtpTimeServer(server).GetUtcTime() - DateTime.UtcNow).TotalSeconds);
                // Exactly 1 s still counts as synchronized; both failure results in this method
                // use code -1.
                return difference <= 1
                    ? new DialogHelper(0, "NTP is synchronized", $"NTP server {server} answers; the time difference is {difference:F2} s.", "", "OK")
                    : new DialogHelper(-1, "NTP is not synchronized", $"NTP server {server} differs from the local time by {difference:F0} s.", "The difference should be 1 s at most.", "ERROR");
            }
            catch (Exception e)
            {
                // Any exception from the query or the time arithmetic becomes the unreachable
                // result, with the exception's message as the detail.
                return new DialogHelper(-1, "NTP server not reachable", $"NTP server {server} does not answer.", e.Message, "ERROR");
            }
        }

        /// <summary>
        /// Makes the MXS the NTP server of the Windows Time service, then restarts the service.
        /// </summary>
        public void FixNtpSettings(W32Time settings, string mxsIp)
        {
            settings.StartType = ServiceStartMode.Automatic;
            settings.Parameters.Type = "NTP";
            settings.Parameters.NtpServerUrl = mxsIp;
            settings.Parameters.NtpServerConfig = NtpServerConfig;
            settings.NtpClient.SpecialPollInterval = MaxPollInterval;
            // Save runs only after all five values are set, and the restart below follows it.
            settings.Save();

            using (var service = new ServiceController("W32Time"))
            {
                // ServiceController.Stop throws on a service that is already stopped, so the stop
                // is skipped in that case.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // WaitForStatus throws System.ServiceProcess.TimeoutException after 30 s;
                    // nothing catches it here, so a service that hangs ends this method with that
                    // exception.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }

                service.Start();
                // Returns once the service reports Running, or throws after 30 s as above.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }
}
