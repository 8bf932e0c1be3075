using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Fenvovan.LORRERIX.Tests
{
    internal static class TestFolder
    {
        /// <summary>
        /// A new empty folder under the temporary folder.
        /// </summary>
        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lorrerix-tests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A new empty folder made the working directory, where the code's Windows paths land under
        /// Mono.
        /// </summary>
        public static string Enter()
        {
            var folder = Create();
            Environment.CurrentDirectory = folder;
            return folder;
        }

        /// <summary>
        /// A loopback port that nothing listens on now.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
