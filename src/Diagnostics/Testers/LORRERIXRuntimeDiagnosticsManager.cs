/*
 * Runs the checks on the LORRERIX service, its ADS target and the HMI files, and each check
 * returns a DialogHelper. The status checks take a Status or MxsStatus that the caller gets
 * through the channel from GetService, and they treat null as a service that gave no answer. The
 * ADS checks get their net ID and port from ProgramSettings.xml, or the local net ID and port 801
 * when that file is absent, and pass them to AdsSettingsTester.
 */
using Fenvovan.LORRERIX.DataAcquiring;
using Fenvovan.LORRERIX.DataAcquiring.Status;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS;
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceProcess;
using System.Xml.Linq;
using TwinCAT.Ads;

namespace Fenvovan.LORRERIX.Diagnostics.Testers
{
    /// <summary>
    /// Checks the LORRERIX service, its ADS connection to the PLC and the HMI it reads.
    /// </summary>
    internal class LORRERIXRuntimeDiagnosticsManager
    {
        private const string ServiceName = "LORRERIX";
        private const string StatusAddress = "net.pipe://localhost/LORRERIX/Status";
        private const string VersionFile = @"C:\Fenvovan\Info\Version.xml";
        private const string EventDataBaseFile = @"C:\Fenvovan\Hmi\Data\Events.db";
        private const string DefaultAdsPort = "801";

        private static string ProgramSettingsFile => Path.Combine(PathUtilities.ProgramFilesFolder, "Fenvovan", "FenvovanGCDataCollector", "Config", "ProgramSettings.xml");

        /// <summary>
        /// Compares service names with ordinal ==, so a name in different case counts as not
        /// installed.
        /// </summary>
        private static bool ServiceInstalled() => ServiceController.GetServices().Any(x => x.ServiceName == ServiceName);

        /// <summary>
        /// A channel to the service's status, or null when the service is not installed.
        /// </summary>
        public static IStatusService GetService()
        {
            if (!ServiceInstalled())
            {
                return null;
            }

            // This only creates a proxy; no call is made yet. A stopped service therefore fails
            // when the caller invokes GetStatus on the channel, not here.
            return new ChannelFactory<IStatusService>(new NetNamedPipeBinding(), StatusAddress).CreateChannel();
        }

        public static DialogHelper CheckServiceInstalled()
        {
            return ServiceInstalled()
                ? new DialogHelper(0, "Service installed", "The LORRERIX service is installed.", null, "OK")
                : new DialogHelper(0, "Service not installed", "The LORRERIX service is not installed.", null, "ERROR");
        }

        public static DialogHelper CheckServiceRunning(Status status)
        {
            return status != null
                ? new DialogHelper(0, "Service running", "The LORRERIX service is running and answers.", null, "OK")
                : new DialogHelper(0, "Service not answering", "The LORRERIX service gives no status. Is it running?", null, "ERROR");
        }

        public static DialogHelper CheckServiceCollectingData(MxsStatus mxsStatus)
        {
            // The null-conditional with == true treats a null MxsStatus the same as one that is
            // not collecting, so both report ERROR.
            return mxsStatus?.IsCollectingData == true
                ? new DialogHelper(0, "Collecting data", $"The LORRERIX service collects data for MXS {mxsStatus.Hostname}.", null, "OK")
                : new DialogHelper(0, "Not collecting data", "The LORRERIX service collects no data.", null, "ERROR");
        }

        public static DialogHelper CheckServiceLorrerixRelaodNeeded(Status status)
        {
            // A null status falls through to the OK result; only an explicit ReloadNeeded of true
            // gives the warning.
            return status?.ReloadNeeded == true
                ? new DialogHelper(0, "Reload needed", "The LORRERIX settings changed: the service needs a reload.", null, "WARNING")
                : new DialogHelper(0, "Data consistent", "The LORRERIX service runs on its current settings.", null, "OK");
        }

        /// <summary>
        /// These overloads pass the settings reader as a delegate, so a failure to read or parse
        /// ProgramSettings.xml happens inside the try of the private overload.
        /// </summary>
        public static DialogHelper CheckAdsConnectivity() => CheckAdsConnectivity(AdsSettings);

        public static DialogHelper CheckLocalAdsConnectivity() => CheckAdsConnectivity(LocalAdsSettings);

        /// <summary>
        /// These read the settings before the call, outside any try, so a malformed
        /// ProgramSettings.xml throws out to the caller.
        /// </summary>
        public static DialogHelper ValidateAds() => ValidateAds(AdsSettings());

        public static DialogHelper ValidateLocalAds() => ValidateAds(LocalAdsSettings());

        public static DialogHelper ValidateAdsVersion()
        {
            var settings = AdsSettings();
            // throwOnError is false, so a failed connection comes back as the not-reachable error;
            // a failure to read the settings still throws.
            return new AdsSettingsTester().ValidateVersion(settings.Item1, settings.Item2, false);
        }

        public static DialogHelper CheckHmiVersion()
        {
            try
            {
                var version = HmiVersion.Deserialize<HmiVersion>(VersionFile);
                return new DialogHelper(0, "HMI version", $"HMI version {version.HmiMajor}.{version.HmiMinor} is installed.", null, "OK");
            }
            catch (Exception ex)
            {
                return new DialogHelper(0, "HMI version unknown", $"Cannot read file [{VersionFile}]", ex.Message, "ERROR");
            }
        }

        public static DialogHelper CheckHmiEventDataBase()
        {
            return File.Exists(EventDataBaseFile)
                ? new DialogHelper(0, "Event database", $"The HMI event database {EventDataBaseFile} is there.", null, "OK")
                : new DialogHelper(0, "No event database", $"The HMI event database {EventDataBaseFile} is missing.", null, "ERROR");
        }

        /// <summary>
        /// The ADS net ID and port of ProgramSettings.xml, or the local defaults where there is no
        /// such file.
        /// </summary>
        private static Tuple<string, string> AdsSettings()
        {
            // With no settings file the device is treated as local, which gives the same settings
            // as the local checks.
            if (!File.Exists(ProgramSettingsFile))
            {
                return LocalAdsSettings();
            }

            var settings = XElement.Parse(File.ReadAllText(ProgramSettingsFile));
            // A missing AdsNetId or AdsPort element becomes a null string, which then fails the
            // parse checks in ValidateAdsSettings.
            return Tuple.Create((string)settings.Element("AdsNetId"), (string)settings.Element("AdsPort"));
        }

        private static Tuple<string, string> LocalAdsSettings() => Tuple.Create(AmsNetId.Local.ToString(), DefaultAdsPort);

        private static DialogHelper CheckAdsConnectivity(Func<Tuple<string, string>> adsSettings)
        {
            var tester = new AdsSettingsTester();
            var error = tester.ValidateTwinCatIsInstalled();
            if (error != null)
            {
                return error;
            }

            try
            {
                // ValidateAdsSettings returns null when both values parse, so ?? turns that into
                // the OK result naming the target, for example 5.12.34.1.1.1:801.
                var settings = adsSettings();
                return tester.ValidateAdsSettings(settings.Item1, settings.Item2)
                       ?? new DialogHelper(0, "ADS settings", $"ADS target {settings.Item1}:{settings.Item2}.", null, "OK");
            }
            catch (Exception ex)
            {
                // Every exception here is reported as an unreadable settings file, including
                // exceptions from the local settings, which never read the file.
                return new DialogHelper(0, "ADS settings unreadable", $"Cannot read the ADS settings in [{ProgramSettingsFile}]", ex.Message, "ERROR");
            }
        }

        private static DialogHelper ValidateAds(Tuple<string, string> settings)
        {
            return new AdsSettingsTester().ValidateAds(settings.Item1, settings.Item2, VersionFile);
        }
    }
}
