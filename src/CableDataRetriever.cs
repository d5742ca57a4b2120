using System.Collections;
using Torritix.TechHub.Diagnostics.Common.ExecutionProvider.Execution;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.TelemetryData;

namespace Torritix.TechHub.Plugins;

/// <inheritdoc cref="ICableDataRetriever" />
public class CableDataRetriever : DebugExProperty, ICableDataRetriever
{
    // Class and Selector for DACI call that need to be made to read the DACI status bits
    private readonly DaCallStandardInterface _wifiControlCommand = new()
    {
        Class = 17, Selector = 11,
    };
    
    /// <summary>
    /// Wifi-switch flags from DACI.
    /// </summary>
    /// <remarks>On cable before RPL this flags can be obtained from PAID. For them we will ignore this flags.</remarks>
    [Flags]
    private enum WifiStateFlag
    {
        /// <summary>
        /// Flag is not defined.
        /// </summary>
        ThisFlagIsNotDefined = -1,
        
        /// <summary>
        /// WiFi hardware switched on or off. System has such hardware.
        /// </summary>
        WirelessSwitchSupported = 0,
        
        /// <summary>
        /// LAN supported.
        /// </summary>
        WirelessLanSupported = 2,
        
        /// <summary>
        /// Bluetooth is supported.
        /// </summary>
        BluetoothSupported = 3,
        
        /// <summary>
        /// Wireless wan is supported.
        /// </summary>
        WirelessWanSupported = 4,
        
        /// <summary>
        /// LAN card is installed.
        /// </summary>
        WirelessLanInstalled = 8,
        
        /// <summary>
        /// Bluetooth is installed.
        /// </summary>
        BluetoothInstalled = 9,
        
        /// <summary>
        /// Wireless card is installed.
        /// </summary>
        WirelessWanInstalled = 10,
        
        /// <summary>
        /// WiFi hardware is on.
        /// </summary>
        WirelessSwitchOn = 16,
        
        /// <summary>
        /// LAN is disabled by hardware.
        /// </summary>
        WirelessLanDisabled = 17,
        
        /// <summary>
        /// Bluetooth is disabled.
        /// </summary>
        BluetoothDisabled = 18,
        
        /// <summary>
        /// Wireless wan is disabled.
        /// </summary>
        WirelessWanDisabled = 19,
        
        /// <summary>
        /// UWB is supported and installed.
        /// </summary>
        Uwb = 20,
        
        /// <summary>
        /// WiGig is supported and installed.
        /// </summary>
        WiGig = 21,
    }
    
    /// <summary>
    /// Define masks for detect support, install and disable flags for cables from DCI.
    /// </summary>
    /// <param name="Name">The name of the cable from DCI list.</param>
    /// <param name="SupportedMask">Bit mask within <see cref="WifiStateFlag"/> for a supported status of the cable defined by the <see cref="Name"/>.</param>
    /// <param name="InstalledMask">Bit mask within <see cref="WifiStateFlag"/> for an install status of the cable defined by the <see cref="Name"/>.</param>
    /// <param name="DisabledMask">Bit mask within <see cref="WifiStateFlag"/> for a disabled status of the cable defined by the <see cref="Name"/>.</param>
    private record DaciMasks(
        CableName Name,
        WifiStateFlag SupportedMask,
        WifiStateFlag InstalledMask,
        WifiStateFlag DisabledMask);

    /// <summary>
    /// DaCi Configuration list within <see cref="CableName"/>.
    /// </summary>
    private readonly IReadOnlyList<DaciMasks> _wifiControlList =
    [
        new(CableName.WifiSwitch, WifiStateFlag.WirelessSwitchSupported, WifiStateFlag.WirelessSwitchOn,
            WifiStateFlag.ThisFlagIsNotDefined),
        new(CableName.WirelessLan,
            WifiStateFlag.WirelessLanSupported, WifiStateFlag.WirelessLanInstalled, WifiStateFlag.WirelessLanDisabled),
        new(CableName.Bluetooth,
            WifiStateFlag.BluetoothSupported, WifiStateFlag.BluetoothInstalled, WifiStateFlag.BluetoothDisabled),
        new(CableName.Wwan,
            WifiStateFlag.WirelessWanSupported, WifiStateFlag.WirelessWanInstalled, WifiStateFlag.WirelessWanDisabled),
    ];

    /// <summary>
    /// PAID Configuration dictionary within <see cref="CableName"/>.
    /// </summary>
    /// <remarks>Each value in this dictionary represent an index in bit array collection for supported and blocked flags.</remarks>
    private readonly IReadOnlyDictionary<CableName, int> _paidCableNameDict = new Dictionary<CableName, int>
    {
        { CableName.TriggerSystem, 0 },
        { CableName.ExternalPwr, 1 },
        { CableName.LidOpenClose, 2 },
        { CableName.LowBattery, 3 },
        { CableName.HighBatteryTemp, 4 },
        { CableName.LockPin, 5 },
        { CableName.VProBios, 6 },
        { CableName.BluetoothSensor, 8 },
        { CableName.AcActivity, 9 },
        { CableName.Rot270, 10 },
        { CableName.Ach, 11 },
        { CableName.Vpl, 12 },
        { CableName.DGpu, 13 },
        { CableName.Hinge, 14 },
        { CableName.Rot900, 15 },
        { CableName.LowerFlexure, 16 },
        { CableName.Gps, 17 },
        { CableName.StylusEmptySlot, 18 },
        { CableName.WimaxConnSwitch, 19 },
        { CableName.ThermalTest, 20 },
        { CableName.HealthScanLed, 21 },
        { CableName.TpmTest, 22 },
        { CableName.BiosTpmOwnershipMatch, 23 },
        { CableName.SpiFlashTest, 24 },
        { CableName.NetsStatus, 25 },
        { CableName.AcAdapterConnector, 26 },
        { CableName.NetsAdapterConnector, 27 },
        { CableName.BitLocker, 28 },
        { CableName.BiosPfatResult, 29 },
        { CableName.BiosPfatConfig, 30 },
        { CableName.PowerOptions, 31 },
        { CableName.WiFi80211, 32 },
        { CableName.Camera, 33 },
        { CableName.BackKeyboardBacklight, 34 },
        { CableName.LcdMura, 35 },
        { CableName.BiosMgmtIdentityModule, 36 },
        { CableName.BiosTpmFirmwareVersionMatch, 37 },
        { CableName.NetsName, 38 },
        { CableName.VideoBiosName, 39 },
        { CableName.AudioBiosName, 40 },
        { CableName.BiosRecovery, 41 },
        { CableName.LowBatteryAC, 42 },
        { CableName.HighBatteryTempAC, 43 },
        { CableName.CLAMShellLock, 44 },
        { CableName.LicenseActivationCode, 45 },
    };
    
    /// <summary>
    /// Supported flags from PAID.
    /// </summary>
    private BitArray? _paidSupportedFlags;
    
    /// <summary>
    /// Blocked flags from PAID.
    /// </summary>
    private BitArray? _paidBlockedFlags;

    /// <summary>
    /// DaCi status flags for WiFi cables.
    /// </summary>
    private uint DaciWirelessFlags => GetWirelessFlags();

    /// <summary>
    /// Result of the tests from PAID.
    /// </summary>
    private BitArray? PaidResultsFlags =>
        _cps?.PaidInstance?.GetTestsResults();

    /// <summary>
    /// History result of the tests from PAID.
    /// </summary>
    private BitArray? PaidHistoryResultsFlags =>
        _cps?.PaidInstance?.GetTestsResultsHistory();

    /// <summary>
    /// Logging instance.
    /// </summary>
    private readonly IDtpLog _log;
    
    /// <summary>
    /// Common platform services instance.
    /// </summary>
    private readonly ICommonPlatformServices _cps;

    /// <summary>
    /// Initialize instance of <see cref="CableDataRetriever"/>.
    /// </summary>
    /// <param name="log">Logging instance.</param>
    /// <param name="cps">Common platform services instance.</param>
    public CableDataRetriever(IDtpLog log, ICommonPlatformServices cps)
        : base(log)
    {
        _log = log;
        _cps = cps;
        // The supported and blocked sets are read once and cached for the life of the instance,
        // while the results are read again on every access. A null PAID instance leaves both
        // cached sets null, so every PAID lookup returns Na.
        _paidSupportedFlags = _cps?.PaidInstance?.GetTestsSupported();
        _paidBlockedFlags = _cps?.PaidInstance?.GetTestsBlocked();
    }

    /// <summary>
    /// Get DACI status flags about WiFi cables.
    /// </summary>
    /// <returns>A bitmask for WiFi cables.</returns>
    private uint GetWirelessFlags()
    {
        try
        {
            var outputData = _cps.CallDaci(_wifiControlCommand);
            // Only cbRes1 is checked; on success cbRes2 is the raw wireless flags word.
            if (outputData.cbRes1 == DaciErrorCodeEnum.Success)
            {
                return outputData.cbRes2;
            }

            _log.Error(CableDiagnostic.ErrorMessage).Debug($"{nameof(GetWirelessFlags)}: Call DACI unsuccessful");
        }
        catch (Exception e)
        {
            _log.Error(CableDiagnostic.ErrorMessage).Debug(e,$"{nameof(GetWirelessFlags)}: Unexpected error:");
        }

        // Both the failure path and the exception path return 0, which GetDaciStatus treats as
        // having no data.
        return default;
    }

    /// <summary>
    /// Indicate the source of data about the state.
    /// </summary>
    private enum ResultSource
    {
        /// <summary>
        /// Data come from current result.
        /// </summary>
        CurrentResult = 1,
        
        /// <summary>
        /// Data come from history result.
        /// </summary>
        HistoryResult = 2,
    }

    /// <summary>
    /// Get cable state from PAID FACI data.
    /// </summary>
    /// <param name="name">Name of the cable from DCI list.</param>
    /// <param name="source">Source of the results.</param>
    /// <returns>A cable state.</returns>
    private CableState GetPaidStatus(CableName name, ResultSource source)
    {
        // Each result property fetches new data from the PAID instance on every read, so these
        // checks and the Get calls below may each see a different array. Only the result set of
        // the requested source must be present beside the supported and blocked sets.
        if (_paidSupportedFlags is null
            || _paidBlockedFlags is null
            || (source == ResultSource.CurrentResult && PaidResultsFlags is null)
            || (source == ResultSource.HistoryResult && PaidHistoryResultsFlags is null))
        {
            return CableState.Na;
        }

        try
        {
            // Index 7 and anything past 45 have no entry; a name missing from the dictionary gives
            // Na, not NotSupported.
            if (!_paidCableNameDict.TryGetValue(name, out var index))
            {
                return CableState.Na;
            }

            // Checks run in a fixed priority: unsupported, then blocked, then the test result. A
            // blocked test reports Disconnected whatever its result bit holds.
            if (!_paidSupportedFlags.Get(index))
            {
                return CableState.NotSupported;
            }

            if (_paidBlockedFlags.Get(index))
            {
                return CableState.Disconnected;
            }

            // A clear result bit means the test passed, so Connected; a set bit falls through to
            // Failed.
            if ((source == ResultSource.CurrentResult && !PaidResultsFlags.Get(index))
                || (source == ResultSource.HistoryResult && !PaidHistoryResultsFlags.Get(index)))
            {
                return CableState.Connected;
            }

            return CableState.Failed;
        }
        catch (Exception e)
        {
            // An index beyond the length of any of the arrays makes Get throw, which lands here
            // and yields Na.
            _log.Error(CableDiagnostic.ErrorMessage).Debug(e, $"{nameof(GetPaidStatus)}: CableName is {name}, source is {source}");
        }

        return CableState.Na;
    }

    /// <summary>
    /// Get cable state from DACI FACI data.
    /// </summary>
    /// <param name="name">Name of the cable from DCI list.</param>
    /// <param name="source">Source of the results.</param>
    /// <returns>A cable state.</returns>
    /// <remarks>All WiFi cables began with RPL.</remarks>
    private CableState GetDaciStatus(CableName name, ResultSource source)
    {
        var masks = _wifiControlList.FirstOrDefault(x => x.Name == name);
        // A zero flags word means the DACI call failed or returned nothing, so every wireless
        // entry reports Na rather than NotSupported. Each read of DaciWirelessFlags issues a new
        // DACI call, so this check and the later read may see different values.
        if (masks is null || DaciWirelessFlags == 0)
        {
            return CableState.Na;
        }

        // The history check comes after the Na check, so a wireless entry gives NotSupported for
        // history only when the current DACI flags are non-zero.
        if (source == ResultSource.HistoryResult)
        {
            // This info is impossible to obtain for DACI FACI call.
            return CableState.NotSupported;
        }

        try
        {
            // The enum values are bit positions, not masks: BitArray over one int maps bit 0 to
            // the lowest bit, so a flags value of 0x10101 sets positions 0, 8 and 16 and reads as
            // WiFi switch supported and switched on.
            var wifiStateBitArray = new BitArray(new []{ (int)DaciWirelessFlags });
            
            if (wifiStateBitArray.Get((int)masks.SupportedMask))
            {
                // For the switch the InstalledMask slot holds the switch-on bit and DisabledMask
                // is -1; it must take this branch, because BitArray.Get(-1) throws and would turn
                // the result into Na.
                if (name == CableName.WifiSwitch)
                {
                    return wifiStateBitArray.Get((int)masks.InstalledMask)
                        ? CableState.SwitchOn
                        : CableState.SwitchOff;
                }
                
                // A supported device whose install bit is clear is reported as Failed; an
                // installed one is Disconnected when its disable bit is set, otherwise Connected.
                return wifiStateBitArray.Get((int)masks.InstalledMask)
                    ? wifiStateBitArray.Get((int)masks.DisabledMask)
                        ? CableState.Disconnected
                        : CableState.Connected
                    : CableState.Failed;
            }

            // A clear supported bit gives NotSupported whatever the install and disable bits say.
            return CableState.NotSupported;
        }
        catch (Exception e)
        {
            _log.Error(CableDiagnostic.ErrorMessage).Debug(e, $"{nameof(GetDaciStatus)}: CableName is {name}, source is {source}");
        }

        return CableState.Na;
    }

    /// <inheritdoc />
    public CableState GetCurrentState(CableName name)
        => _wifiControlList.Any(x=>x.Name == name)
            ? GetDaciStatus(name, ResultSource.CurrentResult)
            : GetPaidStatus(name, ResultSource.CurrentResult);

    /// <inheritdoc />
    public CableState GetHistoryState(CableName name)
        => _wifiControlList.Any(x=>x.Name == name)
            ? GetDaciStatus(name, ResultSource.HistoryResult)
            : GetPaidStatus(name, ResultSource.HistoryResult);
}
