using Torritix.Client.Framework.Common;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.TelemetryData;

namespace CableDiagnosticTests;

public class CollectTests
{
    /// <summary>
    /// These are the four wireless cables, last in CableName. Their states follow the DACI answer,
    /// so the PAID history checks leave them out.
    /// </summary>
    private static readonly CableName[] Wireless = [CableName.WifiSwitch, CableName.WirelessLan, CableName.Bluetooth, CableName.Wwan];

    /// <summary>
    /// Builds the retriever straight from a log and a PlatformServices, with no agent, so each test
    /// can read the state of one cable at a time.
    /// </summary>
    private static CableDataRetriever Retriever() => new(new StandardErrorLog("test"), new PlatformServices());

    [Fact]
    public void CollectGivesOneRecordPerCable()
    {
        // The four PAID characters cover only indexes 0 to 3. The daci line feeds the wireless
        // records, such as WifiSwitch below.
        Machine.Use("paid.supported=0111", "paid.blocked=0100", "paid.results=0010", "paid.history=0000", "daci=Success 0x30105");

        var records = Machine.Plugin().CollectData(CancellationToken.None);

        // There is one record per CableName in declaration order, and its instance id is Cable_
        // followed by the name.
        Assert.Equal(Enum.GetNames<CableName>().Select(n => $"Cable_{n}"), records.Select(r => r.InstanceId));
        Assert.All(records, r => Assert.Equal(CableDiagnosticInfo.Guid, r.DatatypeGuid));
        // LidOpenClose is index 2: supported 1 and blocked 0, then result 1 gives Failed and
        // history 0 gives Connected. Enums appear as names because CommodityDataCommonFormat
        // serializes with JsonStringEnumConverter.
        Assert.Equal("""{"Name":"LidOpenClose","CurrentState":"Failed","HistoryState":"Connected","Description":"Cable","Capability":["Cable"]}""",
                     records.Single(r => r.InstanceId == "Cable_LidOpenClose").Data);
        Assert.Contains("\"CurrentState\":\"SwitchOn\"", records.Single(r => r.InstanceId == "Cable_WifiSwitch").Data);
    }

    [Fact]
    public void PaidStateChecksSupportedThenBlockedThenTheResultBit()
    {
        // Indexes 0 to 3; index 4 (HighBatteryTemp) lies beyond the sets.
        Machine.Use("paid.supported=0111", "paid.blocked=1100", "paid.results=1110", "paid.history=1101", "daci=Success 0");
        var data = Retriever();
        CableName[] names = [CableName.TriggerSystem, CableName.ExternalPwr, CableName.LidOpenClose, CableName.LowBattery, CableName.HighBatteryTemp];

        // Traced per index: TriggerSystem has supported 0, so NotSupported. ExternalPwr is
        // blocked, so Disconnected whatever its result. LidOpenClose has result 1, so Failed.
        // LowBattery has result 0, so Connected. HighBatteryTemp has no bits, so Na.
        Assert.Equal([CableState.NotSupported, CableState.Disconnected, CableState.Failed, CableState.Connected, CableState.Na],
                     names.Select(data.GetCurrentState));
        // History uses the same order of checks. Blocked still wins for ExternalPwr although its
        // history bit is 1. LidOpenClose has history 0, so Connected, and LowBattery has history
        // 1, so Failed.
        Assert.Equal([CableState.NotSupported, CableState.Disconnected, CableState.Connected, CableState.Failed, CableState.Na],
                     names.Select(data.GetHistoryState));
    }

    [Fact]
    public void MissingHistorySetGivesNaForHistoryAloneAndCurrentStillReads()
    {
        // There is no paid.history line, so Paid.GetTestsResultsHistory returns null while the
        // other three sets are present.
        Machine.Use("paid.supported=1111", "paid.blocked=0000", "paid.results=0010", "daci=Success 0x30105");
        var data = Retriever();

        Assert.Equal(CableState.Connected, data.GetCurrentState(CableName.TriggerSystem));
        Assert.Equal(CableState.Failed, data.GetCurrentState(CableName.LidOpenClose));
        // The wireless cables are excluded, since their states come from DACI and not from the
        // missing PAID set.
        Assert.All(Enum.GetValues<CableName>().Except(Wireless), name => Assert.Equal(CableState.Na, data.GetHistoryState(name)));
    }

    [Theory]
    [InlineData("Success 0x30105", CableState.SwitchOn, CableState.Disconnected, CableState.NotSupported, CableState.NotSupported)]
    [InlineData("Success 0x10D", CableState.SwitchOff, CableState.Connected, CableState.Failed, CableState.NotSupported)]
    public void DaciFlagsWordGivesTheWirelessStates(string daci, CableState wifiSwitch, CableState lan, CableState bluetooth, CableState wwan)
    {
        // Only a daci line is written; the two rows differ only in the flag word.
        Machine.Use($"daci={daci}");
        var data = Retriever();

        Assert.Equal([wifiSwitch, lan, bluetooth, wwan], Wireless.Select(data.GetCurrentState));
        // Wireless history is NotSupported for both flag words, as long as the call reports
        // Success.
        Assert.All(Wireless, name => Assert.Equal(CableState.NotSupported, data.GetHistoryState(name)));
    }

    [Fact]
    public void FailedDaciCallGivesNaForEveryWirelessCable()
    {
        // The status is Failure but the flag word is nonzero. The expected states ignore the word:
        // every wireless cable is Na, both current and history.
        Machine.Use("daci=Failure 0x30105");
        var data = Retriever();

        Assert.All(Wireless, name => Assert.Equal(CableState.Na, data.GetCurrentState(name)));
        Assert.All(Wireless, name => Assert.Equal(CableState.Na, data.GetHistoryState(name)));
    }

    [Fact]
    public void CollectWithoutPlatformServicesThrows()
    {
        // The agent has no registered plug-ins, so FindPluginsByType finds no platform services.
        var plugin = new CableDiagnostic(new Agent());

        Assert.Throws<UnavailablePluginDependencyException>(() => plugin.CollectData(CancellationToken.None));
    }
}
