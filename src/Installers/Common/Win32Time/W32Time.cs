/*
 * Reads and writes the Windows Time service settings directly in the registry. FromRegistry loads
 * the start type, NTP server, type and poll interval into a new object, and Save writes them all
 * back. Status asks the service controller on every read. NtpServer is one string that
 * FromRegistry splits at the first comma and Save joins again.
 */
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Fenvovan.LORRERIX.Installers.Common.Win32Time
{
    /// <summary>
    /// The settings of the Windows Time service, as its registry key holds them.
    /// </summary>
    public class W32Time
    {
        private const string ServiceKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\W32Time";
        private const string ParametersKey = ServiceKey + @"\Parameters";
        private const string NtpClientKey = ServiceKey + @"\TimeProviders\NtpClient";

        public ServiceStartMode StartType { get; set; }
        public W32TimeParameters Parameters { get; } = new W32TimeParameters();
        public W32TimeNtpClient NtpClient { get; } = new W32TimeNtpClient();

        public ServiceControllerStatus Status
        {
            get
            {
                using (var service = new ServiceController("W32Time"))
                {
                    return service.Status;
                }
            }
        }

        public static W32Time FromRegistry()
        {
            var settings = new W32Time();
            // A missing value defaults to 0, which casts to ServiceStartMode.Boot.
            settings.StartType = (ServiceStartMode)Convert.ToInt32(Registry.GetValue(ServiceKey, "Start", null) ?? 0);
            var ntpServer = (string)Registry.GetValue(ParametersKey, "NtpServer", null) ?? "";
            var comma = ntpServer.IndexOf(',');
            // For example "ntp1,0x9" splits into URL "ntp1" and config "0x9"; a value with no
            // comma leaves config empty.
            settings.Parameters.NtpServerUrl = comma < 0 ? ntpServer : ntpServer.Substring(0, comma);
            settings.Parameters.NtpServerConfig = comma < 0 ? "" : ntpServer.Substring(comma + 1);
            settings.Parameters.Type = (string)Registry.GetValue(ParametersKey, "Type", null) ?? "";
            settings.NtpClient.SpecialPollInterval = Convert.ToInt32(Registry.GetValue(NtpClientKey, "SpecialPollInterval", null) ?? 0);
            return settings;
        }

        public void Save()
        {
            Registry.SetValue(ServiceKey, "Start", (int)StartType, RegistryValueKind.DWord);
            // Always writes the comma, so an empty config saves as "ntp1,", which FromRegistry
            // reads back as URL "ntp1" with an empty config.
            Registry.SetValue(ParametersKey, "NtpServer", Parameters.NtpServerUrl + "," + Parameters.NtpServerConfig);
            Registry.SetValue(ParametersKey, "Type", Parameters.Type);
            // String values are stored with the inferred string kind; Start and
            // SpecialPollInterval are forced to DWORD.
            Registry.SetValue(NtpClientKey, "SpecialPollInterval", NtpClient.SpecialPollInterval, RegistryValueKind.DWord);
        }

        public class W32TimeParameters
        {
            public string NtpServerUrl { get; set; }
            public string NtpServerConfig { get; set; }
            public string Type { get; set; }
        }

        public class W32TimeNtpClient
        {
            public int SpecialPollInterval { get; set; }
        }
    }
}
