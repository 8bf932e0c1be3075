/*
 * Declares the named-pipe status contract and its data: GetStatus returns a Status whose MxsStatus
 * carries the broker hostname, whether data is being collected and how many messages still wait.
 */
using System.ServiceModel;

namespace Fenvovan.LORRERIX.DataAcquiring.Status
{
    /// <summary>
    /// The status that the LORRERIX service gives over net.pipe://localhost/LORRERIX/Status.
    /// </summary>
    [ServiceContract]
    public interface IStatusService
    {
        [OperationContract]
        Status GetStatus();
    }

    public class Status
    {
        public MxsStatus MxsStatus { get; set; }
        public bool ReloadNeeded { get; set; }
    }

    public class MxsStatus
    {
        public string Hostname { get; set; }
        public bool IsCollectingData { get; set; }
        public int UnprocessedMessages { get; set; }
    }
}
