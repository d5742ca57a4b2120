/*
 * Defines the cable telemetry model: the cable names, the states a cable can report, and the
 * record kept for each cable. The record holds a current and a history state, a description and a
 * list of capabilities.
 */
namespace Torritix.TechHub.TelemetryData
{
    /// <summary>
    /// The cables whose state is collected: the PAID tests, then the DACI wireless cables.
    /// </summary>
    public enum CableName
    {
        /// <summary>
        /// Order matters. The tests read PAID flag character i for the member at position i
        /// (TriggerSystem is 0, HighBatteryTemp is 4), and collected records follow declaration
        /// order. Inserting a member shifts this mapping.
        /// </summary>
        TriggerSystem,
        ExternalPwr,
        LidOpenClose,
        LowBattery,
        HighBatteryTemp,
        LockPin,
        VProBios,
        BluetoothSensor,
        AcActivity,
        Rot270,
        Ach,
        Vpl,
        DGpu,
        Hinge,
        Rot900,
        LowerFlexure,
        Gps,
        StylusEmptySlot,
        WimaxConnSwitch,
        ThermalTest,
        HealthScanLed,
        TpmTest,
        BiosTpmOwnershipMatch,
        SpiFlashTest,
        NetsStatus,
        AcAdapterConnector,
        NetsAdapterConnector,
        BitLocker,
        BiosPfatResult,
        BiosPfatConfig,
        PowerOptions,
        WiFi80211,
        Camera,
        BackKeyboardBacklight,
        LcdMura,
        BiosMgmtIdentityModule,
        BiosTpmFirmwareVersionMatch,
        NetsName,
        VideoBiosName,
        AudioBiosName,
        BiosRecovery,
        LowBatteryAC,
        HighBatteryTempAC,
        CLAMShellLock,
        LicenseActivationCode,
        /// <summary>
        /// The last four members are the wireless cables. The tests take their states from the DACI
        /// flag word, not from the PAID sets.
        /// </summary>
        WifiSwitch,
        WirelessLan,
        Bluetooth,
        Wwan,
    }

    /// <summary>
    /// The state of a cable.
    /// </summary>
    public enum CableState
    {
        /// <summary>
        /// Na is 0, the default value. The tests expect it where a PAID set is missing or too
        /// short, and where the DACI call fails.
        /// </summary>
        Na,
        NotSupported,
        Connected,
        Disconnected,
        Failed,
        SwitchOn,
        SwitchOff,
        Good,
        NotOperational,
        UnAvailable,
    }

    /// <summary>
    /// Telemetry record of one cable.
    /// </summary>
    public class CableWireInfo
    {
        public CableName Name { get; set; }

        public CableState CurrentState { get; set; }

        public CableState HistoryState { get; set; }

        public string? Description { get; set; }

        /// <summary>
        /// Get-only and starts empty. It serializes as a JSON array, such as ["Cable"] in the
        /// collect test.
        /// </summary>
        public List<string> Capability { get; } = [];
    }
}
