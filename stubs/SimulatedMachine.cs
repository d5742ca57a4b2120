// Part of the device stand-ins: reads the simulated machine, the text file that the environment
// variable CABLE_MACHINE names. Each line is "key=value"; "#" starts a comment.
namespace Stubs
{
    internal static class SimulatedMachine
    {
        /// <summary>
        /// The values of every line with the key, in file order.
        /// </summary>
        public static List<string> Values(string key)
        {
            var path = Environment.GetEnvironmentVariable("CABLE_MACHINE")
                       ?? throw new InvalidOperationException("CABLE_MACHINE names no simulated machine file");
            return File.ReadLines(path)
                       .Select(line => line.Split('#')[0].Split('=', 2))
                       .Where(pair => pair.Length == 2 && pair[0].Trim() == key)
                       .Select(pair => pair[1].Trim())
                       .ToList();
        }
    }
}
