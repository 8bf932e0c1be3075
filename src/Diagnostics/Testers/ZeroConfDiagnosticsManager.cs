/*
 * Browses mDNS for AMQP services for two seconds and reports the first responder's IP address
 * through hostname. When none answers, hostname is an empty string and the result is a warning.
 */
using Fenvovan.LORRERIX.Installers.Common;
using System;
using System.Linq;
using Zeroconf;

namespace Fenvovan.LORRERIX.Diagnostics.Testers
{
    /// <summary>
    /// Looks for the MXS broker on the network.
    /// </summary>
    internal class ZeroConfDiagnosticsManager
    {
        private const string MxsServiceType = "_amqp._tcp.local.";

        public static DialogHelper TestZeroConf(out string hostname)
        {
            // When several hosts answer, only the first in the resolver's result is used.
            var host = ZeroconfResolver.ResolveInternal(new ResolveOptions(MxsServiceType) { ScanTime = TimeSpan.FromSeconds(2) }).FirstOrDefault();
            hostname = host?.IPAddress ?? "";
            return host != null
                ? new DialogHelper(0, "MXS found", $"MXS found at {hostname}.", null, "OK")
                : new DialogHelper(0, "No MXS found", "No MXS answers on the network. Is it switched on and connected?", null, "WARNING");
        }
    }
}
