/*
 * Installer custom actions that read, test and repair settings the setup dialogs depend on. They
 * cover NTP time, TwinCAT ADS, RabbitMQ discovery and connection, domain membership, the root CA
 * certificate and updater folders. Results pass back through session properties and dialogs set by
 * SessionHelper.UpdateSession. Nearly every action returns Success even when a check fails, so
 * later steps must read the properties, not the return value. FixNtpTime ends by running
 * CheckNtpTime, and both use RABBIT_MQ_HOST_NAME, which the RabbitMQ actions also use, as the time
 * server.
 */
using System;
using System.Linq;

using TwinCAT.Ads;

using Microsoft.Deployment.WindowsInstaller;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.Common.Helpers;
using Fenvovan.LORRERIX.Installers.Common.Win32Time;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Helpers;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.NTP;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Fenvovan.LORRERIX.DataAcquiring;
using System.DirectoryServices.ActiveDirectory;
using System.ServiceProcess;
using Ionic.Zip;
using Zeroconf;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses
{
    public class ReadSettingsActions
    {
        /// <summary>
        /// Decodes a single PEM block by dropping the first and last lines, the BEGIN and END
        /// markers. For example, 5 lines give the 3 middle base64 lines joined. Input of fewer than
        /// 3 lines yields no base64 text, and a file with several blocks leaves marker lines
        /// inside, which FromBase64String rejects.
        /// </summary>
        public static byte[] GetBytesFromPem(string pemString)
        {
            string[] lines = pemString.Trim().Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            return Convert.FromBase64String(string.Join("",
                lines.Skip(1).Take(lines.Length - 2)));
        }

        /// <summary>
        /// Returns false only when reading or parsing the file fails; errors from opening or
        /// writing the store are not caught here.
        /// </summary>
        public static bool TryInstallCertificate(string filePath)
        {
            X509Certificate2 certificate;
            try
            {
                certificate = new X509Certificate2(GetBytesFromPem(File.ReadAllText(filePath)));
            }
            catch (Exception)
            {
                return false;
            }

            var localMachineRootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            localMachineRootStore.Open(OpenFlags.ReadWrite);

            // With validOnly true, only certificates that pass validation count as already present
            // when matching by serial number.
            if (localMachineRootStore.Certificates
                    .Find(X509FindType.FindBySerialNumber, certificate.SerialNumber, true).Count == 0)
            {
                localMachineRootStore.Add(certificate);
            }

            localMachineRootStore.Close();
            return true;
        }


        [CustomAction]
        public static ActionResult DeleteUpdaterSetupConfigFolder(Session session)
        {
            if (Directory.Exists(PathUtilities.UpdaterSetupConfigFolder))
            {
                try
                {
                    // Deletion is recursive; a failure is only logged and the action still
                    // succeeds.
                    Directory.Delete(PathUtilities.UpdaterSetupConfigFolder, true);
                }
                catch (Exception e)
                {
                    session.Log(e.Message);
                }

            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult DeleteUpdaterUpdaterSetupConfigFolder(Session session)
        {
            if (Directory.Exists(PathUtilities.UpdaterUpdaterSetupConfigFolder))
            {
                try
                {
                    Directory.Delete(PathUtilities.UpdaterUpdaterSetupConfigFolder, true);
                }
                catch (Exception e)
                {
                    session.Log(e.Message);
                }

            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult InstallRootCa(Session session)
        {
            session.Log("InstallRootCa");

            // CaPath comes from CustomActionData, so this runs as a deferred action; the install
            // result is ignored.
            TryInstallCertificate(Path.Combine(session.CustomActionData["CaPath"], "fenvovan-root-ca.crt"));

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult FixNtpTime(Session session)
        {
            try
            {
                var settings = W32Time.FromRegistry();
                var mxsIp = session["RABBIT_MQ_HOST_NAME"];

                // The MXS host is passed as the time server to use.
                new NtpSettingsTester().FixNtpSettings(settings, mxsIp);
            }
            catch (Exception e)
            {
                var errorMessage = new DialogHelper(350, "Unknown error during fixing NTP settings!", "Unknown error", e.ToString(), "ERROR");
                SessionHelper.UpdateSession(session, errorMessage);
                return ActionResult.Success;
            }

            // Re-running the check refreshes every NTP property and dialog to reflect the repaired
            // settings.
            return CheckNtpTime(session);
        }

        [CustomAction]
        public static ActionResult CheckNtpTime(Session session)
        {
            // These levels never stop the wizard; any other level, such as ERROR, is blocking.
            var notBreakingErrors = new[] { "OK", "INFO", "WARNING" };
            try
            {
                var settings = W32Time.FromRegistry();
                var mxsIp = session["RABBIT_MQ_HOST_NAME"];


                session["NTP_WIN32TIME_STATUS"] = settings.StartType.ToString();
                session["NTP_POLL_CONFIG"] = settings.Parameters.NtpServerConfig.ToString();
                session["NTP_TIME_POLL_INTERVAL"] = settings.NtpClient.SpecialPollInterval.ToString();
                session["NTP_TIME_SERVER"] = settings.Parameters.NtpServerUrl;
                session["MXS_TIME_SERVER"] = mxsIp;

                var ntpSettingsTester = new NtpSettingsTester();

                var errorMessages = ntpSettingsTester.ValidateNtpSettings(settings, mxsIp);
                var filtered = errorMessages
                    .Where(x => !notBreakingErrors.Contains(x.ErrorLevel))
                    .ToList();

                // All five area levels are reset, so results from an earlier run do not linger.
                session["NTP_START_MODE_ERROR_LEVEL"] = "OK";
                session["NTP_POLL_CONFIG_ERROR_LEVEL"] = "OK";
                session["NTP_POLL_INTERVAL_ERROR_LEVEL"] = "OK";
                session["NTP_SERVER_ERROR_LEVEL"] = "OK";
                session["NTP_MXS_ERROR_LEVEL"] = "OK";

                // Every message is mapped, blocking or not, and later codes overwrite earlier ones
                // in the same area. Example: 304 then 311 leaves the server level at WARNING,
                // while 311 then 304 leaves ERROR.
                foreach (var error in errorMessages)
                {
                    if (error.ErrorCode == 301 || error.ErrorCode == 302)
                    {
                        session["NTP_START_MODE_ERROR_LEVEL"] = "ERROR";
                    }

                    if (error.ErrorCode == 306)
                    {
                        session["NTP_POLL_INTERVAL_ERROR_LEVEL"] = "ERROR";
                    }

                    if (error.ErrorCode == 304 || error.ErrorCode == 307 || error.ErrorCode == 308)
                    {
                        session["NTP_SERVER_ERROR_LEVEL"] = "ERROR";
                    }
                    else if (error.ErrorCode == 311)
                    {
                        session["NTP_SERVER_ERROR_LEVEL"] = "WARNING";
                    }

                    if (error.ErrorCode == 305)
                    {
                        session["NTP_POLL_CONFIG_ERROR_LEVEL"] = "ERROR";
                    }

                    if (error.ErrorCode == 309 || error.ErrorCode == 310)
                    {
                        session["NTP_MXS_ERROR_LEVEL"] = "WARNING";
                    }
                }

                // The first blocking message wins and skips the running and sync checks.
                if (filtered.Count > 0)
                {
                    SessionHelper.UpdateSession(session, filtered.First());
                    return ActionResult.Success;
                }


                // A null result means the time service is running.
                var ntpRunning = ntpSettingsTester.ValidateNtpIsRunning(settings);
                if (ntpRunning != null)
                {
                    SessionHelper.UpdateSession(session, ntpRunning);
                    return ActionResult.Success;
                }

                var ntpIsSync = ntpSettingsTester.ValidateNtp(settings, mxsIp);
                if (!notBreakingErrors.Contains(ntpIsSync.ErrorLevel))
                {
                    SessionHelper.UpdateSession(session, ntpIsSync);
                    return ActionResult.Success;
                }

                // Once sync passes, the first non-blocking validation message, if any, is shown in
                // place of the sync result.
                if (errorMessages.Count > 0)
                {
                    ntpIsSync = errorMessages.First();
                }
                SessionHelper.UpdateSession(session, ntpIsSync);

            }
            catch (Exception e)
            {
                // Any exception becomes an ERROR dialog with code 0, unlike the 350 used by
                // FixNtpTime.
                var errorMessage = new DialogHelper(0, "Unknown error during making NTP checks!", "detailed", e.ToString(), "ERROR");
                SessionHelper.UpdateSession(session, errorMessage);

            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ReadDefaultAdsSettings(Session session)
        {
            session.Log("Begin read system [IP:Port] for ADS");

            try
            {
                // Any exception here or below marks the defaults as unread while the action still
                // succeeds.
                AdsSettingsTester.CheckLibrary();

                var netId = AmsNetId.Local;
                // The default target is the local AMS net id on port 801.
                var adsPort = 801;

                session["IP_VALUE_DEFAULT"] = netId.ToString();
                session["PORT_VALUE_DEFAULT"] = adsPort.ToString();

                session["ADS_DEFAULT_IS_READ"] = "1";
            }
            catch (Exception)
            {
                session["ADS_DEFAULT_IS_READ"] = "0";
                session.Log("ADS system setting can not be read");
                return ActionResult.Success;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ReadADSSettings(Session session)
        {
            // The flag starts at "1" and drops to "0" at the first failing stage. The stages run
            // in order: TwinCAT present, IP and port format, then a live ADS test against the HMI
            // version file.
            session["PORT_AND_IP_OK"] = "1";
            var adsTester = new AdsSettingsTester();
            var dialogHelper = adsTester.ValidateTwinCatIsInstalled();
            if (dialogHelper != null)
            {
                session["PORT_AND_IP_OK"] = "0";
                SessionHelper.UpdateSession(session, dialogHelper);
                return ActionResult.Success;
            }

            var ipStringValue = session["IP_VALUE"];
            var portStringValue = session["PORT_VALUE"];

            dialogHelper = adsTester.ValidateAdsSettings(ipStringValue, portStringValue);
            if (dialogHelper != null)
            {
                session["PORT_AND_IP_OK"] = "0";
                SessionHelper.UpdateSession(session, dialogHelper);
                return ActionResult.Success;
            }

            var versionFile = @"C:\Fenvovan\Info\Version.xml";

            dialogHelper = adsTester.ValidateAds(ipStringValue, portStringValue, versionFile);
            // Only a non-null result with a level other than OK or INFO fails. A null result, OK
            // or INFO all keep the flag at "1".
            if (dialogHelper != null && dialogHelper.ErrorLevel != "OK" && dialogHelper.ErrorLevel != "INFO")
            {
                session["PORT_AND_IP_OK"] = "0";
                SessionHelper.UpdateSession(session, dialogHelper);
                return ActionResult.Success;
            }

            // A null result means full success, and the capability list then comes from a separate
            // version query.
            if (dialogHelper == null)
            {
                SessionHelper.UpdateSession(session, "ADS test succeeded. Met capabilities [" + adsTester.ValidateVersion(ipStringValue, portStringValue, false).ShortMessage + "].", "OK");
            }
            else
            {
                session["PORT_AND_IP_OK"] = "1";

                if (dialogHelper.ErrorLevel == "OK")
                {
                    SessionHelper.UpdateSession(session, "OPC / Process Data Capture interface is available. Met capabilities [" + dialogHelper.ShortMessage + "].", "OK");
                }
                else
                {
                    // A partial PDC interface still passes, with a WARNING, using the HMI interface fallback.
                    if (dialogHelper.ErrorCode == (int)AdsErrors.PartialPdcInterface)
                    {
                        SessionHelper.UpdateSession(session, "No OPC / Process Data Capture interface. Using HMI interface fallback. Met capabilities [" + dialogHelper.ShortMessage +
                                                             "].", "WARNING");
                    }
                    else
                    {
                        var versionCheckDialogHelper = adsTester.ValidateVersion(ipStringValue, portStringValue, false);
                        SessionHelper.UpdateSession(session, dialogHelper.ShortMessage + " Met capabilities [" + versionCheckDialogHelper.ShortMessage + "].", "WARNING");
                    }
                }
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ReadRabbitMqSettings(Session session)
        {
            session.Log("Begin read RabbitSettings");
            session["RABBIT_MQ_PASSWORD"] = "<RABBIT_MQ_PASSWORD>";
            session["RABBIT_MQ_USER_NAME"] = "collectorClient";
            // The fixed user name and password are written to the session first, then read back
            // together with the host the user entered.
            var hostname = session["RABBIT_MQ_HOST_NAME"];
            var username = session["RABBIT_MQ_USER_NAME"];
            var password = session["RABBIT_MQ_PASSWORD"];
            var dialog = RabbitMqHelper.TestWhole(hostname, username, password);
            // RABBIT_SETTING_OK is "1" only for an OK level; any other level shows the full
            // dialog.
            if (dialog.ErrorLevel == "OK")
            {
                session["RABBIT_SETTING_OK"] = "1";
                SessionHelper.UpdateSession(session, dialog.ShortMessage, "OK");
            }
            else
            {
                session["RABBIT_SETTING_OK"] = "0";
                SessionHelper.UpdateSession(session, dialog);
            }
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RabbitMqHostAndPortFromZeroConfig(Session session)
        {
            // The scan waits 500 ms and takes the first responding host. Its port is taken from
            // the first entry of its Services.
            var zeroconfHost = ZeroconfResolver.ResolveInternal(new ResolveOptions(session["RABBIT_MQ_SERVICE_NAME"])
            {
                ScanTime = new TimeSpan(0, 0, 0, 0, 500)
            }).FirstOrDefault();

            if (zeroconfHost != null)
            {
                session["RABBIT_MQ_HOST_NAME_VALUE_DEFAULT"] = zeroconfHost.IPAddress;
                session["RABBIT_MQ_PORT"] = zeroconfHost.Services.First().Value.Port.ToString();
                // RABBIT_MQ_DEFAULT_IS_READ is set only on success and is not cleared when nothing
                // is found.
                session["RABBIT_MQ_DEFAULT_IS_READ"] = "1";

                SessionHelper.UpdateSession(session, "Automaticaly found MXS device.", "OK");
            }
            else
            {
                SessionHelper.UpdateSession(session, "Can not automaticaly locate MXS device.", "WARNING");
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CheckDomainInfo(Session session)
        {
            // Both properties are cleared first. GetComputerDomain throws
            // ActiveDirectoryObjectNotFoundException when the machine is not domain-joined. Other
            // exceptions are not caught here.
            session["IS_IN_DOMAIN"] = "";
            session["DOMAIN_WARN_TEXT"] = "";

            try
            {
                Domain.GetComputerDomain();
                session["IS_IN_DOMAIN"] = "yes";
                session["DOMAIN_WARN_TEXT"] =
                    "This computer is part of a domain so setting the NTP might not work properly";
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                // this means computer is not in a domain
                session["IS_IN_DOMAIN"] = "no";
                session["DOMAIN_WARN_TEXT"] = "";
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult BackupMxsIp(Session session)
        {
            var rabitConfig = @"C:\Program Files\Fenvovan\FenvovanGCDataCollector\Config\RabbitSettings.xml";
            var backupFile = @"C:\lorrerix-mxs-ip.txt";
            // The pattern accepts only digits and dots, so a HostName holding letters matches
            // nothing and writes no backup line.
            var hostNameRegex = new Regex("<HostName>([0-9\\.]*)</HostName>");
            try
            {
                string[] configLines = File.ReadAllLines(rabitConfig);
                foreach (var configLine in configLines)
                {
                    var match = hostNameRegex.Match(configLine);

                    if (match.Success)
                    {
                        var currentMxsIp = match.Groups[1].Value;
                        // Each match is appended as a local timestamp, a tab and the address.
                        // Lines pile up across runs, and any read or write error is only logged.
                        var toWrite = string.Format("{0}\t{1}", DateTime.Now, currentMxsIp);

                        File.AppendAllLines(backupFile, new[] { toWrite });
                    }
                }
            }
            catch (Exception)
            {
                session.Log("Can not backup RabbitMQ settings!");
            }

            return ActionResult.Success;
        }
    }
}
