using Torritix.Client.Framework.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

namespace CableDiagnosticTests;

public class RunTests
{
    /// <summary>
    /// The stub DiagWrapper treats result code 0 as passed, so Fan1 with code 2F01 fails. All three
    /// lines share the item id CABLES:0.
    /// </summary>
    private static readonly string[] ThreeCablesOneFailing =
        ["cable=LcdCable,CABLES:0,0", "cable=Fan1,CABLES:0,2F01", "cable=Speaker,CABLES:0,0"];

    /// <summary>
    /// Records every progress update. When a token source is passed, it is cancelled on the first
    /// update, so the cancellation lands while the cables are being tested.
    /// </summary>
    private static async Task<(List<ProgressUpdate> Updates, List<DiagnosticsDatatypeItem<CableDiagnosticResult>> Results)> Run(
        List<string> ids, CancellationTokenSource? cancelOnFirstUpdate = null)
    {
        var updates = new List<ProgressUpdate>();
        var results = await DiagnosticHost.RunAsync<CableDiagnosticResult>(Machine.Plugin(),
                                                                           ids,
                                                                           u => { updates.Add(u); cancelOnFirstUpdate?.Cancel(); },
                                                                           cancelOnFirstUpdate?.Token ?? CancellationToken.None);
        return (updates, results);
    }

    [Fact]
    public void ItemsListsCables_0OncePerConfiguredCable()
    {
        Machine.Use(ThreeCablesOneFailing);

        // The plug-in lists Cables_0 once for each configured cable line, keeping the duplicates.
        Assert.Equal(["Cables_0", "Cables_0", "Cables_0"], Machine.Plugin().GetItemIds(CableDiagnosticInfo.Guid));
    }

    [Fact]
    public async Task RunReportsEachCableAndFailsWithTheFailingCablesCode()
    {
        Machine.Use(ThreeCablesOneFailing);

        var (updates, results) = await Run(["Cables_0"]);

        // The middle three values come from the wrapper callback as count*100/3, truncated: 33,
        // 66, 100. The plug-in adds a first update at 0 and a final one at 100.
        Assert.Equal([0, 33, 66, 100, 100], updates.Select(u => u.Progress));
        // With a single id, overall progress stays at 0 until the completing update.
        Assert.Equal([0, 0, 0, 0, 100], updates.Select(u => u.OverallProgress));
        Assert.True(updates[^1].IsDiagnosticCompleted);
        Assert.Equal(ResultType.Failed, updates[^1].Result);
        // The failing cable's code 2F01 reaches the final description.
        Assert.Contains("2F01", updates[^1].ErrorCodeDescription);
        var result = Assert.Single(results);
        Assert.Equal("Cables_0", result.ItemId);
        Assert.False(result.Item.OverallResult.Result);
        // ResultString is a result key as GetMappedResultKey names it, that is, the ResultType
        // name.
        Assert.Equal("Failed", result.Item.OverallResult.ResultString);
    }

    [Fact]
    public async Task RunPassesWhenEveryCablePasses()
    {
        Machine.Use("cable=LcdCable,CABLES:0,0", "cable=Fan1,CABLES:0,0");

        var (updates, results) = await Run(["Cables_0"]);

        Assert.Equal(ResultType.Passed, updates[^1].Result);
        Assert.True(Assert.Single(results).Item.OverallResult.Result);
    }

    [Fact]
    public async Task AbsentIdGetsANotPresentUpdateAndOverallProgressTruncates()
    {
        Machine.Use(ThreeCablesOneFailing);

        // The duplicate Cables_0 is tested twice. Cable_Nothing is not among the item ids.
        var (updates, results) = await Run(["Cables_0", "Cable_Nothing", "Cables_0"]);

        var completed = updates.Where(u => u.IsDiagnosticCompleted).ToList();
        Assert.Equal(["Cables_0", "Cable_Nothing", "Cables_0"], completed.Select(u => u.DeviceId));
        // Overall progress is position*100/3, truncated: 1 gives 33, 2 gives 66, 3 gives 100.
        Assert.Equal([33, 66, 100], completed.Select(u => u.OverallProgress));
        Assert.Equal(ResultType.NotPresent, completed[1].Result);
        // The absent id gets only its NotPresent update and no result item, so three ids give two
        // results.
        Assert.Equal(2, results.Count);
    }

    [Fact]
    public async Task RunCancelledWhileTestingEndsAborted()
    {
        Machine.Use(ThreeCablesOneFailing);

        // The source is cancelled as soon as the first update is reported, before the cables
        // finish.
        var (updates, results) = await Run(["Cables_0"], new CancellationTokenSource());

        Assert.Equal(ResultType.Aborted, updates[^1].Result);
        Assert.StartsWith("Cable Diagnostic Failed: ", updates[^1].ErrorCodeDescription);
        Assert.Equal("Aborted", Assert.Single(results).Item.OverallResult.ResultString);
    }
}
