namespace Fenvovan.LORRERIX.Diagnostics {
    using System;

    /// <summary>
    /// Indicates the general status of a service.
    /// </summary>
    [Flags]
    public enum ServiceStatus {
        /// <summary>
        /// Service is not active.
        /// </summary>
        NoResponding = 0,

        /// <summary>
        /// Service enabled.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// Service is sending/receiving data.
        /// </summary>
        Connected = 2,

        /// <summary>
        /// Service is active.
        /// </summary>
        EnabledAndConnected = Enabled | Connected
    }
}
