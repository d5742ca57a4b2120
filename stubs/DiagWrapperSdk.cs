// Stand-in for the diag-wrapper SDK: the helper interface that a diagnostic runs its tests through,
// its empty base, the test callback and the per-test results.
using Torritix.Common.DiagWrapper.Helper;

namespace Torritix.Common.DiagWrapper.Helper
{
    public class CallbackData
    {
        public int Progress { get; init; }

        public string StatusCode { get; init; } = string.Empty;
    }

    public delegate void RunTestCallback(CallbackData callbackData);

    public record DiagResultInfo(string Name, string ItemId, bool Passed, string ErrorCode, string Message);

    public interface IDiagWrapperHelper
    {
        string GetResultsString();

        List<string> GetValidItemIds();

        bool Run(int testCase, string itemId, RunTestCallback RunTestcb);

        List<DiagResultInfo> GetResultList();

        void SetCancelFlag(bool flag);
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>
    /// A helper with no tests: derived helpers override what their library offers.
    /// </summary>
    public class EmptyDiagWrapperHelper : IDiagWrapperHelper
    {
        public virtual string GetResultsString() => string.Empty;

        public virtual List<string> GetValidItemIds() => [];

        public virtual bool Run(int testCase, string itemId, RunTestCallback RunTestcb) => false;

        public virtual List<DiagResultInfo> GetResultList() => [];

        public virtual void SetCancelFlag(bool flag)
        {
        }
    }
}
