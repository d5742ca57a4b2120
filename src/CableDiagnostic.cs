/*
 * Runs the cable diagnostic as a host plugin and supplies cable telemetry. Test runs go through a
 * lazily created CableDiagWrapperHelper: RunCableDiagAsync asks the base class which devices are
 * present, reports the absent ones, and awaits RunTestAsync for each present one in turn.
 * RunTestAsync runs the wrapper on a worker thread, feeds its callbacks into one shared
 * ProgressUpdate and turns the final result key into an overall result. Data collection is handed
 * to a CableInfoRetriever, built on first use from the ICommonPlatformServices plugin found
 * through the agent. Item ids are collapsed to one telemetry id, "Cables_0", and mapped back to
 * the wrapper id "CABLES:0".
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// The Id, Name, Version and Description constants below are the values this attribute declares
    /// for the plugin.
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class CableDiagnostic
        : BaseDiagnosticPlugin
    {
        private const string Id = "{0bc03897-c88c-4b94-9a7a-de5778f17140}";
        private const string Name = "Cable Diagnostics Plugin";
        /// <summary>
        /// Passed to the base constructor as this plugin's log identifier.
        /// </summary>
        private const string LogId = "CableDi";
        private const string Version = "1.0.0.0";
        private const string Description = "Run cable diagnostic tests";

        /// <summary>
        /// Built on first access to Value, so resolving the platform-services dependency waits
        /// until CollectData runs; with Lazy&lt;T&gt;'s default thread-safety mode, an exception
        /// thrown by the factory is cached and rethrown on later accesses.
        /// </summary>
        private readonly Lazy<ICableInfoRetriever> _retriever;

        // DiagWrapper
        private IDiagWrapperHelper? _cableWrapper = null;

        /// <summary>
        /// Shared with CableInfoRetriever, which logs the same text when data collection fails.
        /// </summary>
        internal const string ErrorMessage = "Failure during the Cable diagnostic";

        /// <summary>
        /// LazyInitializer creates the wrapper on first access; if threads race, the factory may
        /// run more than once, but only one instance is stored and returned to all of them.
        /// </summary>
        private IDiagWrapperHelper CableWrapper => LazyInitializer.EnsureInitialized(ref _cableWrapper, () => new CableDiagWrapperHelper());

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agent">IAgent interface for framework interaction</param>
        public CableDiagnostic(IAgent agent)
            : base(LogId, CableDiagnosticInfo.Guid)
        {
            _agent = agent;
            _log.Verbose("Constructed CableDiagnostic");

            // The factory takes the first ICommonPlatformServices plugin that the agent's plugin
            // manager returns for the latest version. If none is found, it throws
            // UnavailablePluginDependencyException, which then surfaces from CollectData.
            _retriever = new Lazy<ICableInfoRetriever>(() =>
                                                       {
                                                           ICommonPlatformServices? cps = _agent.PluginManager
                                                                                                .FindPluginsByType<ICommonPlatformServices>(PluginResolution.LatestVersion)
                                                                                                .FirstOrDefault();
                                                           if (cps == null)
                                                           {
                                                               throw new UnavailablePluginDependencyException("CableDiagnostic:The CPS cannot be resolved.");
                                                           }

                                                           return new CableInfoRetriever(_log, cps);
                                                       });
        }

        /// <summary>
        /// Gets item ids by diagnostic GUID
        /// </summary>
        /// <param name="diagnosticId">Diagnostic ID</param>
        /// <returns></returns>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // Every wrapper id maps to "Cables_0", so the list has one entry per id the wrapper
            // reports, all equal; an empty wrapper list gives an empty result.
            return CableWrapper.GetValidItemIds().Select(i => GetTelemetryId(i)).ToList();
        }

        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            // The first call here runs the lazy factory, so a missing platform-services plugin
            // throws from this call rather than from the constructor.
            return _retriever.Value.CollectData(cancellationToken);
        }

        /// <summary>
        /// Get the device id mapped value
        /// </summary>
        /// <param name="dtpItemId"></param>
        /// <returns></returns>
        private static string? GetItemIdMappedValue(string dtpItemId)
        {
            // Maps an item id back to the wrapper's id. "Cable_Fan1" splits into "Cable" and
            // "Fan1", and "Fan1" parses as a CableName, giving "CABLES:0"; "Cables_0" matches the
            // equality branch. "Cable_Foo" or "Cable_" fails to parse and yields null. Enum
            // parsing also accepts numeric text, so "Cable_5" maps as well.
            return (((dtpItemId.StartsWith("Cable_") && Enum.TryParse(typeof(CableName), dtpItemId.Split('_')[1], out _)) || dtpItemId.Equals("Cables_0")) ? "CABLES:0" : null);
        }

        /// <summary>
        /// convert from DTP device id to telemetry id
        /// </summary>
        /// <param name="validItemId"></param>
        /// <returns></returns>
        protected static string GetTelemetryId(string validItemId)
        {
            // Ignores its argument, so every id becomes "Cables_0", the same id
            // GetItemIdMappedValue accepts without parsing.
            return "Cables_0";
        }

        /// <summary>
        /// Get a user-friendly name for the test being run
        /// </summary>
        /// <returns></returns>
        private string GetTestName()
        {
            return "Cable - Functional Tests" ;
        }

        /// <summary>
        /// Get the test key for the test being run
        /// </summary>
        /// <returns></returns>
        private string GetTestKey()
        {
            // Used both as the test key and as the no-device key in progress updates.
            return "idiag.cable.test" ;
        }

        /// <summary>
        /// Run cable diagnostic asynchronously
        /// </summary>
        /// <param name="itemIDs">Item ids used to test</param>
        /// <param name="arguments">Arguments Sent to Diagnostic</param>
        /// <param name="progress">Test progress to be reported</param>
        /// <param name="cancellationToken">Cancellation token used to stop request</param>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException">Canceled during the RunCableDiag() call</exception>
        /// <exception cref="IDiagWrapperException">Cable diagnostic exception</exception>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<CableDiagnosticResult>>> RunCableDiagAsync(List<string> itemIDs,
                                                                                                    CableDiagnosticArguments arguments,
                                                                                                    IProgress<ProgressUpdate> progress,
                                                                                                    CancellationToken cancellationToken)
        {
            var results = new List<DiagnosticsDatatypeItem<CableDiagnosticResult>>();

            // The datatype GUID comes from the metadata of a throwaway result object;
            // GetDeviceStatus returns a presence flag and a device id for each item.
            Guid datatypeGuid = new CableDiagnosticResult().Metadata.GetDatatypeGuid();
            var testedDeviceTuples = GetDeviceStatus(datatypeGuid, itemIDs, progress, GetTestName(), GetTestKey());

            // With no devices, an empty list is returned and no progress is reported.
            if (!testedDeviceTuples.Any())
            {
                return new List<DiagnosticsDatatypeItem<CableDiagnosticResult>>();
            }

            // The index is 1-based and must also advance for absent devices; otherwise later
            // percentages would lag behind the real position.
            int deviceIndex = 1;
            int totalDeviceCount = testedDeviceTuples.Count();

            foreach (var device in testedDeviceTuples)
            {
                // Integer truncation of index over total: with three devices this gives 33, 66 and
                // 100.
                var deviceProgressPercent = (int)(deviceIndex * 100.0 / totalDeviceCount);

                //If Absent, report absent and continue
                if (!device.isPresent)
                {
                    // An absent device gets only a no-device progress update and adds nothing to
                    // the results.
                    SendNoDeviceProgressUpdate(progress, GetTestKey(), GetTestKey(), device.deviceId, deviceProgressPercent);

                    // Set deviceIndex
                    deviceIndex++;
                    
                    continue;
                }

                // Devices are tested one at a time, because each RunTestAsync is awaited before
                // the next iteration; the timestamp is taken after the test finishes.
                results.Add(new DiagnosticsDatatypeItem<CableDiagnosticResult>(await RunTestAsync(arguments.GetDiagnosticType(),
                                                                                                                     device.deviceId,
                                                                                                                     progress,
                                                                                                                     deviceIndex,
                                                                                                                     totalDeviceCount,
                                                                                                                     cancellationToken),
                                                                               device.deviceId,
                                                                               DateTimeOffset.UtcNow));
                // Increment deviceIndex
                deviceIndex++;
            }

            // Holds only present devices, in the order GetDeviceStatus returned them.
            return results;
        }

        /// <summary>
        /// Run a single cable diagnostic test
        /// </summary>
        /// <param name="testType">Cable test</param>
        /// <param name="itemId">Item ids used to test</param>
        /// <param name="progress">Test progress to be reported</param>
        /// <param name="deviceIndex">Index of the passed in device in the total devices count</param>
        /// <param name="totalDeviceCount">Number of devices being tested</param>
        /// <param name="cancellationToken">Cancellation token used to stop request</param>
        /// <returns></returns>
        /// <exception cref="TaskCanceledException">Canceled during the RunCableDiag() call</exception>
        /// <exception cref="IDiagWrapperException">Cable diag exception</exception>
        private async Task<CableDiagnosticResult> RunTestAsync(CableDiagnosticType testType,
                                                                                         string itemId,
                                                                                         IProgress<ProgressUpdate> progress,
                                                                                         int deviceIndex,
                                                                                         int totalDeviceCount,
                                                                                         CancellationToken cancellationToken)
        {
            // The result starts as a failed single iteration, and progressData starts as Cancelled
            // with status D0901. Unless the callbacks or ProcessDiagnosticResult change the result
            // key, that Cancelled key decides the overall result.
            var result = new CableDiagnosticResult() { DiagnosticType = testType, OverallResult = new DiagnosticResult() { Iteration=1, TotalIterations=1, Result=false, ResultString= string.Empty} };
            var progressData = new ProgressUpdate()
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = GetTestName(),
                TestKey = GetTestKey(),
                ErrorCodeDescription = string.Empty,
                Duration = null,
                Result = ResultType.Cancelled,
                ResultKey = GetMappedResultKey(ResultType.Cancelled),
                DeviceId = itemId,
                StatusCode = "D0901",
                REKey = "Cables_D0901",
            };

            // Run Test callback
            void RunTestcb(CallbackData cbd)
            {
                // Each callback is written into the one shared progressData, and a clone is
                // reported, so receivers do not keep the object that later callbacks go on
                // changing.
                HandleDiagnosticProgressUpdate(cbd, progressData);

                //Progress Update
                progress?.Report(progressData.Clone());
            }

            // Because the token is passed to Task.Run, a token already cancelled before the work
            // starts leaves the body unrun and the await throws TaskCanceledException, bypassing
            // the catch below.
            return await Task.Run(() =>
            {
                using CancellationTokenRegistration registration = cancellationToken.Register(() =>
                {
                    // Cancellation during the run is forwarded through the wrapper's cancel flag.
                    // The using disposes the registration when the body returns, so later
                    // cancellation no longer reaches the wrapper.
                    CableWrapper.SetCancelFlag(true);
                });
                try
                {
                    //Send Initial Progress Update
                    progress?.Report(progressData.Clone());

                    _log.Debug($"{nameof(CableDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");

                    // The boolean Run returns is ignored; the outcome is read afterwards by
                    // ProcessDiagnosticResult. A null mapped id is passed to the wrapper as is.
                    CableWrapper.Run((int)testType, GetItemIdMappedValue(itemId), RunTestcb);

                    ProcessDiagnosticResult((int)testType, CableWrapper, progressData, cancellationToken);

                    //make sure the last status code is taken care.
                    progressData.StatusCode = "D0901";

                    // overallResult
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new() { progressData.ResultKey });
                }
                catch (Exception e)
                {
                    // Any exception from the wrapper or from result processing stops here. The run
                    // is marked Aborted, the message is kept in ErrorCodeDescription, and the
                    // overall result is evaluated from the Aborted key and returned instead of the
                    // exception being rethrown.
                    progressData.Result = ResultType.Aborted;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    progressData.ErrorCodeDescription = "Cable Diagnostic Failed: " + e.Message;

                    // Logs the fixed error text, then the detailed description at debug level.
                    _log.Error(ErrorMessage).Debug(progressData.ErrorCodeDescription);

                    // overallResult
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new() { progressData.ResultKey });
                }
                finally
                {
                    // Runs on success and on failure alike. Progress is the device index over the
                    // total, truncated, so device 2 of 3 gives 66; the completion flag is set
                    // before the final report.
                    progressData.OverallProgress = (int)(deviceIndex * 1.0 / totalDeviceCount * 100.0);
                    progressData.IsDiagnosticCompleted = true;
                    // Makes sure the last device reports exactly 100.
                    if (deviceIndex == totalDeviceCount && progressData.OverallProgress != 100)
                        {
                            progressData.OverallProgress = 100;
                        }
                    // This final report is sent even when the test threw.
                    progress?.Report(progressData.Clone());

                    _log.Info($"{nameof(CableDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }

                return result;
            },
            cancellationToken);
        }

        /// <summary>
        /// This enumeration defines the subset of known CableNames
        /// </summary>
        private enum CableName
        {
            /// <summary>
            /// Only the member names and numbers matter here: GetItemIdMappedValue parses the text
            /// after "Cable_" against them.
            /// </summary>
            Reserved = 0,
            PowerSupply = 1,
            Cpu = 2,
            GraphicsCard = 3,
            ClockGenerator = 4,
            MemoryModule = 5,
            FunctionalMemory = 6,
            MemorySpd = 7,
            TouchPad = 8,
            Keyboard = 9,
            PowerButtonBoard = 10,
            MediaButtonBoard = 11,
            AuxiliaryLcdCable = 12,
            LcdCable = 13,
            LcdorInverterCable = 14,
            RtcBattery = 15,
            SataorPataCable = 16,
            ExpressCardCable = 17,
            GamingLcd = 18,
            Fan1 = 19,
            Fan2 = 20,
            RightIoBoard = 21,
            KeyboardBacklightOption = 22,
            Subwoofer = 23,
            LeftIoBoard = 24,
            Charger = 25,
            WirelessSwitchBoard = 26,
            PointingStick = 27,
            PenCable = 28,
            MicrophoneCameraBoardOption = 29,
            TabletSensor = 30,
            Speaker = 31,
            AudioBoard = 32,
            BiometricSensorOption = 33,
            HardDrive1Option = 34,
            HardDrive2Option = 35,
            OpticalDriveOption = 36,
            DC = 37,
            IEEE1394 = 38,
            TouchScreenOption = 39,
            SmartCardAntennaOption = 40,
            SecureDigitalBoard = 41,
            SerialPort = 42,
            LEDBoard = 43,
            BluetoothOption = 44,
            TVtunerminiCard = 45,
            WirelessSwitch = 46,
            WirelessLan = 47,
            Bluetooth = 48,
            WirelessWan = 49,

        }
    }
}
