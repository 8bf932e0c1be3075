namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ADS {
    /// <summary>
    /// A list with possible error which may occur while using the ads component
    /// </summary>
    public enum AdsErrors {
        /// <summary>
        /// Unhandled error has occurred
        /// </summary>
        UnhandledError = 98,

        /// <summary>
        /// Unknown error has occurred.
        /// </summary>
        UnknownError = 99,

        /// <summary>
        /// Port check code: A invalid port has typed in the configuration.
        /// </summary>
        PortNotParsable = 100,

        /// <summary>
        /// IP check code: What successful, but TwinCat was not find.
        /// </summary>
        NoTwinCatFound = 101,

        /// <summary>
        /// Port check code: TwinCat Service was not started.
        /// </summary>
        TwinCatServiceNotStarted = 102,
          
        /// <summary>
        /// IP-Check code: TwinCat .dll´s was not available.
        /// </summary>
        TwinCatDllNotAvailable = 103,

        /// <summary>
        /// IP check:  TwinCat IP not correct
        /// </summary>
        TwinCatIpNotCorrect = 104,

        /// <summary>
        /// Port check: TwinCat is not ready. 
        /// </summary>
        TwinCatNotReady = 105,

        /// <summary>
        /// Port check code: Ads router was not started
        /// </summary>
        AdsNotStarted = 106,

        /// <summary>
        /// Port check code: the port which receives the process data is wrong.
        /// </summary> 
        WrongPort = 107,

        /// <summary>
        /// Port check code: port is invalid
        /// </summary>
        InvalidPort = 108,

        /// <summary>
        /// IP check: configured IP is invalid.
        /// </summary>
        IpNotParsable = 110,

        /// <summary>
        /// PDC-interface not available
        /// </summary>
        PdcInterfaceNotAvailable = 130,

        /// <summary>
        /// Pdc enabled flag in the non supported interface is not available
        /// </summary>
        PdcEnabledInterfaceNotAvailable = 131,

        /// <summary>
        /// PDC transfer is disabled.
        /// </summary>
        PdcDisabled = 132,

        /// <summary>
        /// Global reporter enabled flag in the non supported interface is not available
        /// </summary>
        OldGlobalReporterEnabledInterfaceNotAvailable = 133,

        /// <summary>
        /// Global reporter was not disabled
        /// </summary>
        OldGlobalReporterEnabled = 134,

        /// <summary>
        /// Hmi version is to old.
        /// </summary>
        ToOldHmiVersion = 135,

        /// <summary>
        /// Can't get all data from the interface.
        /// </summary>
        PartialPdcInterface = 136,

        /// <summary>
        /// Update for the BDE data module is not installed.
        /// </summary>
        BdeUpdateNotInstalled = 150,

        /// <summary>
        /// Global reporter was not disabled
        /// </summary>
        OldGlobalReporterDisabled = 151,

        /// <summary>
        /// Idle time capture is not enabled.
        /// </summary>
        IdleTimeCaptureDisabled = 152,
    }
}
