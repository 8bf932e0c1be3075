/*
 * Validates an ADS target step by step and returns the first failure as a DialogHelper whose code
 * is an AdsErrors value. ValidateAds runs the full sequence: parse the net ID and port, connect
 * and read the TwinCAT state, require Run, require HMI major version 11 or higher, probe the
 * capability symbols, then read the PDC enable flag. Connect disposes its client when it fails;
 * otherwise the caller owns the client and disposes it with using.
 */
using System;
using System.Collections.Generic;
using Fenvovan.LORRERIX.DataAcquiring;
using Fenvovan.LORRERIX.Installers.Common;
using TwinCAT.Ads;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS
{
    /// <summary>
    /// Checks that the ADS target is reachable and offers the interfaces that LORRERIX reads.
    /// </summary>
    public class AdsSettingsTester
    {
        private const string PdcEnabledSymbol = "PDC.bEnabled";

        /// <summary>
        /// Each pair holds a capability name and a PLC symbol; the name is listed when the symbol
        /// can be read, in the order given here.
        /// </summary>
        private static readonly string[][] CapabilitySymbols =
        {
            new[] { "PDC", PdcEnabledSymbol },
            new[] { "BDE", "BDE.nVersion" },
            new[] { "IdleTime", "PDC.bIdleTimeCapture" }
        };

        /// <summary>
        /// Throws when the TwinCAT ADS library can't be used on this machine.
        /// </summary>
        public static void CheckLibrary()
        {
            // Constructing a client is the probe; any exception it throws reaches the caller.
            new TcAdsClient().Dispose();
        }

        public DialogHelper ValidateTwinCatIsInstalled()
        {
            try
            {
                CheckLibrary();
                return null;
            }
            catch (Exception e)
            {
                return Error(AdsErrors.NoTwinCatFound, "TwinCAT not found", "TwinCAT ADS is not installed on this machine.", e.Message);
            }
        }

        public DialogHelper ValidateAdsSettings(string ip, string port)
        {
            try
            {
                // Only the parse result matters here; the value is discarded, and Connect parses
                // it again.
                AmsNetId.Parse(ip);
            }
            catch (Exception e)
            {
                return Error(AdsErrors.IpNotParsable, "Invalid AMS Net ID", $"'{ip}' is no AMS Net ID.", e.Message);
            }

            if (!int.TryParse(port, out var portNumber))
            {
                return Error(AdsErrors.PortNotParsable, "Invalid port", $"'{port}' is no port number.", "");
            }

            // For example "0" or "70000" parse but fail this range check, while "80a" already
            // fails the parse above.
            if (portNumber < 1 || portNumber > 65535)
            {
                return Error(AdsErrors.InvalidPort, "Invalid port", $"Port {portNumber} is outside 1..65535.", "");
            }

            return null;
        }

        /// <summary>
        /// The capabilities that the target offers, as ShortMessage.
        /// </summary>
        public DialogHelper ValidateVersion(string ip, string port, bool throwOnError)
        {
            TcAdsClient client;
            try
            {
                // The state is discarded, and ip and port are not validated first, so an
                // unparsable value shows up as the not-reachable error when throwOnError is false.
                client = Connect(ip, port, out _);
            }
            catch (Exception e) when (!throwOnError)
            {
                return NotStarted(ip, port, e);
            }

            using (client)
            {
                return new DialogHelper(0, "ADS capabilities", string.Join(", ", Capabilities(client)), "", "OK");
            }
        }

        public DialogHelper ValidateAds(string ip, string port, string versionFile)
        {
            // The parse checks run first, so Connect only receives a net ID and port that parse.
            var settingsError = ValidateAdsSettings(ip, port);
            if (settingsError != null)
            {
                return settingsError;
            }

            TcAdsClient client;
            StateInfo state;
            try
            {
                client = Connect(ip, port, out state);
            }
            catch (Exception e)
            {
                return NotStarted(ip, port, e);
            }

            using (client)
            {
                // A reachable target in any state other than Run, such as Stop, fails here before
                // any symbol is read.
                if (state.AdsState != AdsState.Run)
                {
                    return Error(AdsErrors.TwinCatNotReady, "TwinCAT not ready", $"TwinCAT is in state {state.AdsState}, not Run.", "");
                }

                try
                {
                    // A failure to read the version file reports under the same ToOldHmiVersion
                    // code, with its own title.
                    if (HmiVersion.Deserialize<HmiVersion>(versionFile).HmiMajor < 11)
                    {
                        return Error(AdsErrors.ToOldHmiVersion, "HMI too old", "The HMI is older than version 11.", "");
                    }
                }
                catch (Exception e)
                {
                    return Error(AdsErrors.ToOldHmiVersion, "HMI version unknown", $"Cannot read file [{versionFile}]", e.Message);
                }

                var capabilities = Capabilities(client);
                var capabilitiesText = string.Join(", ", capabilities);
                // Without the PDC symbol the result is INFO, not ERROR, and lists what was found,
                // for example "BDE".
                if (!capabilities.Contains("PDC"))
                {
                    return new DialogHelper((int)AdsErrors.PartialPdcInterface, "Partial PDC interface", capabilitiesText, "", "INFO");
                }

                // Reached only when the PDC symbol could be read; the value is cast to bool, and
                // false means the transfer is off.
                if (!(bool)client.ReadAny(client.CreateVariableHandle(PdcEnabledSymbol), typeof(bool)))
                {
                    return new DialogHelper((int)AdsErrors.PdcDisabled, "PDC disabled", "PDC transfer is disabled.", "", "INFO");
                }

                return new DialogHelper(0, "ADS OK", capabilitiesText, "", "OK");
            }
        }

        private static TcAdsClient Connect(string ip, string port, out StateInfo state)
        {
            var client = new TcAdsClient();
            try
            {
                // int.Parse throws on a non-numeric port; the catch below disposes the client
                // before rethrowing, so a failed call leaves no client open.
                client.Connect(AmsNetId.Parse(ip), int.Parse(port));
                state = client.ReadState();
                return client;
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }
        }

        private static List<string> Capabilities(TcAdsClient client)
        {
            var capabilities = new List<string>();
            foreach (var capability in CapabilitySymbols)
            {
                try
                {
                    // A symbol that cannot be resolved or read throws AdsErrorException and is
                    // left out; other exceptions reach the caller. For example, a target where
                    // only BDE.nVersion reads yields the list "BDE".
                    client.ReadAny(client.CreateVariableHandle(capability[1]), typeof(object));
                    capabilities.Add(capability[0]);
                }
                catch (AdsErrorException)
                {
                }
            }

            return capabilities;
        }

        private static DialogHelper NotStarted(string ip, string port, Exception e)
        {
            return Error(AdsErrors.AdsNotStarted, "ADS not reachable", $"The ADS target {ip}:{port} does not answer.", e.Message);
        }

        /// <summary>
        /// Every failure shares the ERROR level and carries its AdsErrors value as the numeric
        /// code.
        /// </summary>
        private static DialogHelper Error(AdsErrors code, string title, string shortMessage, string detailMessage)
        {
            return new DialogHelper((int)code, title, shortMessage, detailMessage, "ERROR");
        }
    }
}
