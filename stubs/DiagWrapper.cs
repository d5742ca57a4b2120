// Stand-in for the native diagnostics library (a device): it tests the cables of the simulated
// machine that CABLE_MACHINE names, whose lines read "cable=<name>,<item id>,<result code>".
using System.Text.Json;
using Torritix.Common.DiagWrapper.Helper;

namespace DiagEvents
{
    public class DiagWrapper
    {
        private List<(string Name, string ItemId, bool Passed, string ErrorCode, string Message)> _results = [];

        public string TestResults { get; set; } = string.Empty;

        /// <summary>
        /// One line per configured cable: name, item id, result code.
        /// </summary>
        public string GetConfiguration() => string.Join("\n", Stubs.SimulatedMachine.Values("cable"));

        /// <summary>
        /// Tests each configured cable with the item id, reporting progress after each one.
        /// </summary>
        /// <returns>Whether all tested cables passed.</returns>
        public bool RunTest(int testCase, string itemId, RunTestCallback cb)
        {
            var cables = Stubs.SimulatedMachine.Values("cable")
                              .Select(line => line.Split(',').Select(f => f.Trim()).ToArray())
                              .Where(fields => fields.Length == 3 && fields[1] == itemId)
                              .ToList();
            _results = [];
            foreach (var fields in cables)
            {
                var passed = fields[2] == "0";
                _results.Add((fields[0], fields[1], passed, fields[2], passed ? $"{fields[0]} passed" : $"{fields[0]} failed"));
                cb?.Invoke(new CallbackData { Progress = _results.Count * 100 / cables.Count, StatusCode = fields[2] });
            }

            TestResults = JsonSerializer.Serialize(_results.Select(r => new { r.Name, r.ItemId, r.Passed, r.ErrorCode, r.Message }));
            return _results.All(r => r.Passed);
        }

        public List<(string Name, string ItemId, bool Passed, string ErrorCode, string Message)> GetResultList() => _results;
    }
}
