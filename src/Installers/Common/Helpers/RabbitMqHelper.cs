/*
 * Tests a broker by opening a connection and a channel with the given credentials and then
 * disposing both at once; any failure is caught and returned as an ERROR result.
 */
using System;
using RabbitMQ.Client;

namespace Fenvovan.LORRERIX.Installers.Common.Helpers
{
    /// <summary>
    /// Checks the RabbitMQ broker of the MXS.
    /// </summary>
    public static class RabbitMqHelper
    {
        /// <summary>
        /// Connects to the broker and opens a channel.
        /// </summary>
        public static DialogHelper TestWhole(string hostname, string username, string password)
        {
            // The five-second connection timeout limits how long an unreachable host can stall the
            // check.
            var factory = new ConnectionFactory
            {
                HostName = hostname,
                UserName = username,
                Password = password,
                RequestedConnectionTimeout = TimeSpan.FromSeconds(5)
            };
            try
            {
                using (var connection = factory.CreateConnection())
                using (connection.CreateModel())
                {
                    return new DialogHelper(0, "RabbitMQ broker available", $"RabbitMQ broker on '{hostname}' accepts the connection.", "", "OK");
                }
            }
            catch (Exception e)
            {
                // Shows the inner exception's message when there is one, else the outer one; the
                // full exception with its stack trace goes into the detail.
                var reason = e.InnerException?.Message ?? e.Message;
                return new DialogHelper(0, "RabbitMQ broker not available", $"RabbitMQ broker on '{hostname}' can't be used: {reason}", e.ToString(), "ERROR");
            }
        }
    }
}
