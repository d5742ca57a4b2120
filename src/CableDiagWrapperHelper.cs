using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common.Utilities.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Helper class for Cable Diagnostic
    /// </summary>
    internal class CableDiagWrapperHelper
        : EmptyDiagWrapperHelper
    {
        /// <summary>
        ///  DiagWrapper module
        /// </summary>
        private readonly DiagEvents.DiagWrapper _wrapper;

        /// <summary>
        /// Constructor
        /// </summary>
        public CableDiagWrapperHelper()
        {
            _wrapper = new DiagEvents.DiagWrapper();
        }

        /// <summary>
        /// Gets the Test Results in JSON as a string
        /// </summary>
        /// <returns>Text of test results JSON</returns>
        public override string GetResultsString()
        {
            return _wrapper.TestResults;
        }

        /// <summary>
        /// Gets a list of valid Cable IDs
        /// </summary>
        /// <returns>List of valid Cable IDs</returns>
        public override List<string> GetValidItemIds()
        {
            // The greedy first group captures the second-to-last comma-separated field of each
            // line. A line with fewer than two commas yields no id.
            var regex = new Regex(".*,(.*),.*");
            return regex.Matches(_wrapper.GetConfiguration()).Select(m => m.Groups[1].Value).ToList();
        }

        /// <summary>
        /// Only clears the stored results and always reports failure. The test case and item id are
        /// not used.
        /// </summary>
        public bool Run(int testCase, string itemId)
        {
            _wrapper.TestResults = "";
            return false;
        }


        /// <summary>
        /// Wrapper for the RunTest call on the underlying DiagWrapper
        /// </summary>
        /// <param name="testCase">Type of test (e.g. type of cable)</param>
        /// <param name="itemId">item ID</param>
        /// <param name="RunTestcb">Run test Call back</param>
        /// <returns>TRUE if all tests run successfully, otherwise false</returns>
        public override bool Run(int testCase, string itemId, RunTestCallback RunTestcb)
        {
            // Result reporting happens through the callback during the run. Afterwards the results
            // are read via GetResultsString or GetResultList.
            return _wrapper.RunTest(testCase, itemId, RunTestcb);
        }

        /// <summary>
        /// Get the DiagResultInfo List
        /// </summary>
        /// <returns></returns>
        public override List<DiagResultInfo> GetResultList()
        {
            return _wrapper.GetResultList().Select(info => new DiagResultInfo(info.Item1, info.Item2, info.Item3, info.Item4, info.Item5)).ToList();
        }

        /// <summary>
        /// Set Cancel flag
        /// </summary>
        /// <param name="flag"></param>
        public override void SetCancelFlag(bool flag)
        {
        }
    }
}
