/*
 * Checks whether the updater servers answer an HTTP GET, using the ServerUrl element of
 * Settings.xml in a setup-config folder. The local checks use the whole ServerUrl. The remote
 * check keeps only the port, or uses 8090 for a fresh device, and puts hostname in front. With
 * throwOnError false every exception becomes an ERROR result; with true it reaches the caller.
 */
using Fenvovan.LORRERIX.DataAcquiring;
using Fenvovan.LORRERIX.Installers.Common;
using System;
using System.IO;
using System.Xml.Linq;

namespace Fenvovan.LORRERIX.Diagnostics.Testers
{
    /// <summary>
    /// Checks that the updater servers answer.
    /// </summary>
    internal class UpdaterDiagnosticsManager
    {
        private const int DefaultUpdaterPort = 8090;

        public static DialogHelper CheckUpdaterConnectivityLocal(bool throwOnError)
        {
            return CheckConnectivityLocal(PathUtilities.UpdaterSetupConfigFolder, throwOnError);
        }

        public static DialogHelper CheckUpdaterUpdaterConnectivityLocal(bool throwOnError)
        {
            return CheckConnectivityLocal(PathUtilities.UpdaterUpdaterSetupConfigFolder, throwOnError);
        }

        /// <summary>
        /// The updater server on hostname: on the default port for a fresh device, else on the port
        /// of the updater's own settings.
        /// </summary>
        public static DialogHelper CheckUpdaterConnectivity(string hostname, bool freshDevice, bool throwOnError)
        {
            try
            {
                var port = freshDevice ? DefaultUpdaterPort : new Uri(ServerUrl(PathUtilities.UpdaterSetupConfigFolder)).Port;
                return CheckServer($"http://{hostname}:{port}/");
            }
            catch (Exception ex) when (!throwOnError)
            {
                return new DialogHelper(0, "Updater check failed", "The updater server could not be checked.", ex.Message, "ERROR");
            }
        }

        private static DialogHelper CheckConnectivityLocal(string setupConfigFolder, bool throwOnError)
        {
            try
            {
                return CheckServer(ServerUrl(setupConfigFolder));
            }
            catch (Exception ex) when (!throwOnError)
            {
                return new DialogHelper(0, "Updater settings unreadable", $"Cannot read the ServerUrl in [{setupConfigFolder}].", ex.Message, "ERROR");
            }
        }

        private static string ServerUrl(string setupConfigFolder)
        {
            // A missing ServerUrl element gives null, which makes new Uri or the GET throw.
            return (string)XElement.Parse(File.ReadAllText(Path.Combine(setupConfigFolder, "Settings.xml"))).Element("ServerUrl");
        }

        private static DialogHelper CheckServer(string url)
        {
            var response = RestClient.Get(url);
            // Only a successful response counts; Unauthorized and every other status are errors
            // too, with the exception text as the detail.
            return response.Item1 == RestClient.ConnectivityStatus.OK
                ? new DialogHelper(0, "Updater reachable", $"Updater server {url} answers.", null, "OK")
                : new DialogHelper(0, "Updater not reachable", $"Updater server {url} does not answer ({response.Item1}).", response.Item2, "ERROR");
        }
    }
}
