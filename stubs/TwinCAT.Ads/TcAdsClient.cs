// Plain stand-in for Beckhoff's TwinCAT.Ads library, the ADS router and the PLC behind it. The PLC is
// the XML file named by TWINCAT_ADS_STANDIN:
// <Plc netId="127.0.0.1.1.1" state="Run"><Symbol name="PDC.bEnabled" value="true"/>...</Plc>
// Without that variable there is no TwinCAT on the machine.
using System;
using System.Linq;
using System.Xml.Linq;

namespace TwinCAT.Ads
{
    /// <summary>
    /// TwinCAT.Ads defines more states than this stub (for example SaveConfig and Error), so a
    /// state attribute naming one of those makes ReadState throw here.
    /// </summary>
    public enum AdsState
    {
        Invalid = 0,
        Idle = 1,
        Reset = 2,
        Init = 3,
        Start = 4,
        Run = 5,
        Stop = 6,
        Config = 15
    }

    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message) : base(message)
        {
        }
    }

    public class StateInfo
    {
        public AdsState AdsState { get; set; }
    }

    public class AmsNetId
    {
        private readonly string _netId;

        private AmsNetId(string netId)
        {
            _netId = netId;
        }

        public static AmsNetId Local => Parse(TcAdsClient.LoadPlc().Attribute("netId").Value);

        /// <summary>
        /// Six bytes, written as "a.b.c.d.e.f".
        /// </summary>
        public static AmsNetId Parse(string netId)
        {
            var parts = (netId ?? "").Split('.');
            if (parts.Length != 6 || !parts.All(part => byte.TryParse(part, out _)))
            {
                throw new FormatException($"'{netId}' is no AmsNetId.");
            }

            return new AmsNetId(netId);
        }

        public override string ToString() => _netId;
    }

    public class TcAdsClient : IDisposable
    {
        private readonly XElement _plc = LoadPlc();
        private AmsNetId _target;
        private int _port;

        internal static XElement LoadPlc()
        {
            var file = Environment.GetEnvironmentVariable("TWINCAT_ADS_STANDIN");
            if (string.IsNullOrEmpty(file))
            {
                throw new DllNotFoundException("TcAdsDll.dll: TwinCAT is not installed.");
            }

            return XElement.Load(file);
        }

        public void Connect(AmsNetId netId, int port)
        {
            _target = netId;
            _port = port;
        }

        public StateInfo ReadState()
        {
            CheckTarget();
            return new StateInfo { AdsState = (AdsState)Enum.Parse(typeof(AdsState), _plc.Attribute("state").Value) };
        }

        public int CreateVariableHandle(string variableName)
        {
            CheckTarget();
            var symbols = _plc.Elements("Symbol").ToList();
            // The handle is the symbol's position in the file, so the first symbol gets 0; TwinCAT
            // gets its handles from the PLC.
            var handle = symbols.FindIndex(symbol => symbol.Attribute("name").Value == variableName);
            if (handle < 0)
            {
                throw new AdsErrorException($"Symbol '{variableName}' not found.");
            }

            return handle;
        }

        public object ReadAny(int variableHandle, Type type)
        {
            CheckTarget();
            return Convert.ChangeType(_plc.Elements("Symbol").ElementAt(variableHandle).Attribute("value").Value, type);
        }

        /// <summary>
        /// Does nothing here, while the TwinCAT client closes its ADS port.
        /// </summary>
        public void Dispose()
        {
        }

        private void CheckTarget()
        {
            if (_target?.ToString() != _plc.Attribute("netId").Value || (_port != 801 && _port != 851))
            {
                throw new AdsErrorException($"Target {_target}:{_port} not found.");
            }
        }
    }
}
