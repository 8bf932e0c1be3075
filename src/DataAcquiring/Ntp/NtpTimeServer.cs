using System;
using System.Net;
using System.Net.Sockets;

namespace Fenvovan.LORRERIX.DataAcquiring.Ntp
{
    /// <summary>
    /// Asks an NTP server for the time with one SNTP request.
    /// </summary>
    public class NtpTimeServer
    {
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string _hostname;

        public NtpTimeServer(string hostname)
        {
            _hostname = hostname;
        }

        /// <summary>
        /// The server's transmit time as UTC. Throws when the server does not answer.
        /// </summary>
        public DateTime GetUtcTime()
        {
            var message = new byte[48];
            // Leap indicator 0, version 3, mode 3 (client).
            message[0] = 0x1B;
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 3000;
                udp.Connect(_hostname, 123);
                udp.Send(message, message.Length);
                var remote = new IPEndPoint(IPAddress.Any, 0);
                message = udp.Receive(ref remote);
            }

            ulong seconds = ((ulong)message[40] << 24) | ((ulong)message[41] << 16) | ((ulong)message[42] << 8) | message[43];
            ulong fraction = ((ulong)message[44] << 24) | ((ulong)message[45] << 16) | ((ulong)message[46] << 8) | message[47];
            return NtpEpoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + ((fraction * TimeSpan.TicksPerSecond) >> 32)));
        }
    }
}
