/*
 * Turns the broker settings file and the service status into DialogHelper results. The settings
 * file under Program Files is read again on every check. CheckRabbitSettingsFile catches any read
 * or parse failure, but CheckRabbitSettingsMxs lets it reach its caller. The broker check hands
 * the connection test to RabbitMqHelper, and the buffer check looks only at the MxsStatus it is
 * given.
 */
using Fenvovan.LORRERIX.DataAcquiring;
using Fenvovan.LORRERIX.DataAcquiring.Status;
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.Common.Helpers;
using System;
using System.IO;
using System.Xml.Linq;

namespace Fenvovan.LORRERIX.Diagnostics.Testers
{
    /// <summary>
    /// Checks the RabbitMQ settings of the LORRERIX service and the broker they name.
    /// </summary>
    internal class LORRERIXRabbitSettingsDiagnosticsManager
    {
        private static string RabbitSettingsFile => Path.Combine(PathUtilities.ProgramFilesFolder, "Fenvovan", "FenvovanGCDataCollector", "Config", "RabbitSettings.xml");

        public static DialogHelper CheckRabbitSettingsFile()
        {
            try
            {
                // This proves only that the file exists, can be read and is well-formed XML; the
                // parsed content is discarded.
                XElement.Parse(File.ReadAllText(RabbitSettingsFile));
                return new DialogHelper(0, "RabbitMQ settings", $"[{RabbitSettingsFile}] is readable.", null, "OK");
            }
            catch (Exception ex)
            {
                return new DialogHelper(0, "RabbitMQ settings unreadable", $"Cannot read file [{RabbitSettingsFile}]", ex.Message, "ERROR");
            }
        }

        public static DialogHelper CheckRabbitSettingsMxs(string hostname)
        {
            // Reads the HostName child of the root element. A missing element casts to null, which
            // never equals hostname, so it ends as a mismatch warning. A missing or malformed file
            // throws here.
            var configured = (string)XElement.Parse(File.ReadAllText(RabbitSettingsFile)).Element("HostName");
            return hostname.Equals(configured, StringComparison.InvariantCultureIgnoreCase)
                ? new DialogHelper(0, "MXS matches", $"The RabbitMQ settings name the MXS the service uses ({hostname}).", null, "OK")
                : new DialogHelper(0, "MXS mismatch", $"The RabbitMQ settings name MXS {configured}, the service uses {hostname}.", null, "WARNING");
        }

        public static DialogHelper CheckRabbitSettingsBroker(string hostname)
        {
            return RabbitMqHelper.TestWhole(hostname, "collectorClient", "<RABBIT_MQ_PASSWORD>");
        }

        public static DialogHelper CheckServiceHasUnprocessedMessaged(MxsStatus mxsStatus)
        {
            if (mxsStatus == null)
            {
                return new DialogHelper(0, "Buffer status unknown", "The LORRERIX service gives no status.", null, "WARNING");
            }

            // Any positive count warns, for example "3 messages wait"; only zero reports an empty
            // buffer.
            return mxsStatus.UnprocessedMessages > 0
                ? new DialogHelper(0, "Messages waiting", $"{mxsStatus.UnprocessedMessages} messages wait to be sent to the MXS.", null, "WARNING")
                : new DialogHelper(0, "Buffer empty", "No messages wait to be sent to the MXS.", null, "OK");
        }
    }
}
