// Stand-in for the platform-services plug-in (firmware access): the PAID test flags and the DACI
// call answer from the simulated machine that CABLE_MACHINE names.
using System.Collections;
using Torritix.TechHub.Diagnostics.Common.ExecutionProvider.Execution;
using Torritix.TechHub.Plugins.CommonPlatformServices;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Utilities;

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Utilities
{
    public enum DaciErrorCodeEnum
    {
        Success,
        Failure,
    }
}

namespace Torritix.TechHub.Diagnostics.Common.ExecutionProvider.Execution
{
    /// <summary>
    /// A DACI call: its class and selector in, its results out.
    /// </summary>
    public class DaCallStandardInterface
    {
        public int Class { get; init; }

        public int Selector { get; init; }

        public DaciErrorCodeEnum cbRes1 { get; init; }

        public uint cbRes2 { get; init; }
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public interface ICommonPlatformServices
    {
        Paid? PaidInstance { get; }

        DaCallStandardInterface CallDaci(DaCallStandardInterface input);
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices
{
    public class PlatformServices : ICommonPlatformServices
    {
        public Paid? PaidInstance { get; } = new();

        /// <summary>
        /// Answers from the machine's line "daci=&lt;status&gt; &lt;wireless flags word&gt;".
        /// </summary>
        public DaCallStandardInterface CallDaci(DaCallStandardInterface input)
        {
            var answer = Stubs.SimulatedMachine.Values("daci").Single().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new DaCallStandardInterface
            {
                Class = input.Class,
                Selector = input.Selector,
                cbRes1 = Enum.Parse<DaciErrorCodeEnum>(answer[0]),
                cbRes2 = Convert.ToUInt32(answer[1], 16),
            };
        }
    }

    /// <summary>
    /// The PAID test flags: character i of a machine line is bit i; a set the machine leaves out is null.
    /// </summary>
    public class Paid
    {
        public BitArray? GetTestsSupported() => Flags("paid.supported");

        public BitArray? GetTestsBlocked() => Flags("paid.blocked");

        public BitArray? GetTestsResults() => Flags("paid.results");

        public BitArray? GetTestsResultsHistory() => Flags("paid.history");

        private static BitArray? Flags(string key) =>
            Stubs.SimulatedMachine.Values(key).Select(bits => new BitArray(bits.Select(c => c == '1').ToArray())).FirstOrDefault();
    }
}
