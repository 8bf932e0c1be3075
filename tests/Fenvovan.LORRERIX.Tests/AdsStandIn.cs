using System;
using System.IO;
using System.Linq;

namespace Fenvovan.LORRERIX.Tests
{
    internal static class AdsStandIn
    {
        public const string NetId = "127.0.0.1.1.1";

        /// <summary>
        /// Puts a PLC with these "name=value" symbols behind the TwinCAT stand-in.
        /// </summary>
        public static void Plc(string state, params string[] symbols)
        {
            var file = Path.Combine(TestFolder.Create(), "plc.xml");
            // Each symbol is split at '=' and only the first two parts are used, so a value
            // holding '=' is cut there.
            File.WriteAllText(file, $"<Plc netId=\"{NetId}\" state=\"{state}\">"
                + string.Concat(symbols.Select(s => s.Split('=')).Select(s => $"<Symbol name=\"{s[0]}\" value=\"{s[1]}\"/>"))
                + "</Plc>");
            Environment.SetEnvironmentVariable("TWINCAT_ADS_STANDIN", file);
        }

        public static void Remove() => Environment.SetEnvironmentVariable("TWINCAT_ADS_STANDIN", null);
    }
}
