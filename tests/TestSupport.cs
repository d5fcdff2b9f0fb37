using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlgoPluginBSX3x;
using AlgoPluginInterface;
using BSTAsics;
using BSTProtocol;
using Xunit;

// The board, the protocol events and the factory's data manager are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlgoPlugin.Tests
{
    /// <summary>
    /// Shared set-up of the tests: the test board file, logged-data files, the plug-in as a host
    /// creates it, waiting, and closing the message boxes some paths show.
    /// </summary>
    public static partial class TestSupport
    {
        #region Board samples

        /// <summary>
        /// Raw samples (X, Y, Z) of the separate 12-bit accelerometer at 0x18 (shuttles 0x46, 0x47):
        /// 1024 counts a g at 2 g, each about 1 g long, so the board lies still.
        /// </summary>
        public static readonly short[][] AccelSamples = { new short[] { 205, -410, 922 }, new short[] { -307, 102, 972 } };

        /// <summary>
        /// Raw samples of the separate magnetometer at 0x10 (16 counts per uT).
        /// </summary>
        public static readonly short[][] MagSamples = { new short[] { 320, -480, 160 }, new short[] { -96, 240, -640 } };

        /// <summary>
        /// Raw samples of the separate gyroscope at 0x69 (0x68 holds the BMI chip).
        /// </summary>
        public static readonly short[][] GyroSamples = { new short[] { 164, -328, 0 }, new short[] { -82, 0, 492 } };

        /// <summary>
        /// Raw samples of the BMI chip at 0x68 (also the SPI chip): accel X Y Z, gyro X Y Z, mag X Y Z.
        /// </summary>
        public static readonly short[][] BmiSamples =
        {
            new short[] { 4096, -8192, 12288, 328, -164, 82, 480, -320, 160 },
            new short[] { -2048, 1024, 16384, -246, 410, 0, -160, 640, -800 }
        };

        #endregion Board samples

        #region Private fields

        private const string BoardFileVariable = "SENSOR_BOARD_FILE";

        #endregion Private fields

        /// <summary>
        /// Writes the board file and points the board stand-in at it. The board reads its file
        /// once, when it is first used, so every test that reaches the board comes through here
        /// first (any member of this class runs this).
        /// </summary>
        static TestSupport()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Folder = Path.Combine(Path.GetTempPath(), "AlgoPluginTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            string board = "<board>"
                + Chip("0x18", "0x02", null, false, "0x00", "0xFA", AccelSamples)
                + Chip("0x10", "0x42", null, false, "0x40", "0x32", MagSamples)
                + Chip("0x69", "0x02", null, false, "0x00", "0x0F", GyroSamples)
                + Chip("0x68", "0x12,0x0C,0x04", "0x1B", true, "0x00", "0xD1", BmiSamples)
                + "</board>";
            string path = Path.Combine(Folder, "Board.xml");
            File.WriteAllText(path, board);
            Environment.SetEnvironmentVariable(BoardFileVariable, path);
        }

        #region Public properties

        /// <summary>
        /// The temp folder of this test run (board file, logged files, logs).
        /// </summary>
        public static string Folder { get; private set; }

        #endregion Public properties

        #region Plug-in

        /// <summary>
        /// Runs the body on a plug-in made by CreatePlugin and disposes the plug-in after it.
        /// </summary>
        public static void WithPlugin(string shuttleId, DataSourceType source, Action<IAlgoPlugin> body)
        {
            IAlgoPlugin plugin = CreatePlugin(shuttleId, source);
            try
            {
                body(plugin);
            }
            finally
            {
                plugin.DisposePlugin();
            }
        }

        /// <summary>
        /// Creates the plug-in as a host does, with handlers on the events the plug-in raises
        /// without a null check, and initialises it on the shuttle and source (a message box it
        /// shows is closed and fails the test).
        /// </summary>
        public static IAlgoPlugin CreatePlugin(string shuttleId, DataSourceType source)
        {
            IAlgoPlugin plugin = new AlgoPluginLib();
            plugin.ProcessedDataToUI += data => { };
            plugin.CalibrationChangedEvent += (status, gyro) => { };
            plugin.OrientationChangedEvent += (euler, direction) => { };
            plugin.QuaternionChangedEvent += quaternion => { };
            plugin.FlipGestureStatusEvent += status => { };
            plugin.CorrectedDataEvent += (mag, field, angle) => { };
            plugin.StartStreamingEvent += start => { };
            plugin.OrientationDataStatusEvent += status => { };
            plugin.HeadingAccuracyEvent += accuracy => { };
            int boxes;
            Assert.Equal(0, CloseMessageBoxes(() => plugin.InitializeAlgoPlugin(shuttleId, source), out boxes));
            return plugin;
        }

        /// <summary>
        /// Selects the virtual sensors, given as name and unit pairs, for streaming.
        /// </summary>
        public static void Select(IAlgoPlugin plugin, params string[] sensorsAndUnits)
        {
            List<StreamingConfig> configs = new List<StreamingConfig>();
            for (int i = 0; i < sensorsAndUnits.Length; i += 2)
            {
                configs.Add(new StreamingConfig() { _virtualSensor = sensorsAndUnits[i], _dataUnit = sensorsAndUnits[i + 1] });
            }

            plugin.SetStreamingConfig(configs);
        }

        /// <summary>
        /// Streams until count ProcessedDataToUI lists came (or the timeout passed), stops, and
        /// returns the lists.
        /// </summary>
        public static List<List<ProcessedData>> Stream(IAlgoPlugin plugin, int count, int timeoutMs = 5000)
        {
            List<List<ProcessedData>> received = Collect(plugin, () => plugin.StartStreaming(true), list => Count(list) >= count, timeoutMs);
            plugin.StartStreaming(false);
            return received;
        }

        /// <summary>
        /// Loads a first logged file and sets the mode.
        /// </summary>
        public static void Load(IAlgoPlugin plugin, DataImportConfiguration config, string mode)
        {
            Assert.Equal(DataImportConfiguration.FileLoadStatus.Success, plugin.SetDataImportConfiguration(config));
            plugin.SetMode(mode);
        }

        /// <summary>
        /// Replays the loaded file to its end, stopping when the plug-in asks for it
        /// (StartStreamingEvent(false)) as a host does. Returns the ProcessedDataToUI lists.
        /// </summary>
        public static List<List<ProcessedData>> Replay(IAlgoPlugin plugin, int timeoutMs = 5000)
        {
            bool ended = false;
            StartStreamingDelegate stop = start =>
            {
                if (!start)
                {
                    plugin.StartStreaming(false);
                    ended = true;
                }
            };
            plugin.StartStreamingEvent += stop;
            List<List<ProcessedData>> received = Collect(plugin, () => plugin.StartStreaming(true), list => ended, timeoutMs);
            plugin.StartStreamingEvent -= stop;
            Assert.True(ended, "The end of the file was not reported.");
            return received;
        }

        /// <summary>
        /// The X, Y, Z floats of a processed value.
        /// </summary>
        public static float[] Xyz(ProcessedData data)
        {
            Data<float> d = (Data<float>)data.DataInFloat;
            return new[] { d.DataX, d.DataY, d.DataZ };
        }

        /// <summary>
        /// Raw accel counts in m/s2 at the resolution and range, as the fusion library scales them.
        /// </summary>
        public static float[] AccelMs2(short[] counts, int bits, int rangeG)
        {
            return Scale(counts, 0, rangeG * 9.80665 / (1 << (bits - 1)));
        }

        /// <summary>
        /// Three raw counts from offset times the factor.
        /// </summary>
        public static float[] Scale(short[] counts, int offset, double factor)
        {
            return new[] { (float)(counts[offset] * factor), (float)(counts[offset + 1] * factor), (float)(counts[offset + 2] * factor) };
        }

        /// <summary>
        /// Asserts the value equals one of the expected triples (to 0.001).
        /// </summary>
        public static void AssertOneOf(IEnumerable<float[]> expected, float[] actual)
        {
            Assert.True(expected.Any(e => Near(e, actual)), "Unexpected value " + string.Join(", ", actual));
        }

        /// <summary>
        /// Whether the two triples agree to 0.001.
        /// </summary>
        public static bool Near(float[] expected, float[] actual)
        {
            return expected.Zip(actual, (e, a) => Math.Abs(e - a) < 1e-3).All(ok => ok);
        }

        /// <summary>
        /// Sets the accel range back to 2 g, in the plug-in and in the fusion library, whose
        /// settings outlive the plug-in.
        /// </summary>
        public static void ResetAccelRange(IAlgoPlugin plugin)
        {
            plugin.ConfigSensorSettings(new AccelConfig() { Mode = -1, LibraryDataRate = -1, SensorRange = 2, SensorSamplingRate = -1, SensorBandwidth = -1 });
        }

        /// <summary>
        /// A soft iron matrix from its rows.
        /// </summary>
        public static SoftIronMatrixData Matrix(float[][] rows)
        {
            Data<float>[] r = rows.Select(row => new Data<float>() { DataX = row[0], DataY = row[1], DataZ = row[2] }).ToArray();
            return new SoftIronMatrixData() { MatrixOne = r[0], MatrixTwo = r[1], MatrixThree = r[2] };
        }

        #endregion Plug-in

        #region Board

        /// <summary>
        /// Reads count registers from start of the board's chip at the I2C address, as an asic
        /// does: the reply comes through Protocol.MemoryMapUpdate.
        /// </summary>
        public static byte[] ReadChip(ushort address, byte start, byte count)
        {
            const byte ReaderId = 0xEE;
            byte[] registers = null;
            Protocol.ProtocolDecoder.UpdateMemoryMap reply = map =>
            {
                if (map[1] == ReaderId && map[2] == start)
                {
                    registers = map.Skip(6).ToArray();
                }
            };
            Protocol.MemoryMapUpdate += reply;
            try
            {
                BmiAsic reader = new BmiAsic() { SensorID = ReaderId, I2CAddress = address, SelectedSensorInterface = ESensorInterface.I2C };
                reader.ReadBytes(start, count, 0, 1);
                Assert.True(WaitUntil(() => registers != null, 2000), "The chip did not answer.");
            }
            finally
            {
                Protocol.MemoryMapUpdate -= reply;
            }

            return registers;
        }

        #endregion Board

        #region Logged data

        /// <summary>
        /// Writes a logged-data file as FileManager reads it: a header line, then per row the time
        /// in ms (periodMs apart) followed by the row's values, comma separated.
        /// </summary>
        public static string WriteLoggedFile(string name, int periodMs, params double[][] rows)
        {
            string path = Path.Combine(Folder, name);
            List<string> lines = new List<string>() { "time,values" };
            for (int i = 0; i < rows.Length; i++)
            {
                lines.Add(string.Join(",", new[] { (i * periodMs).ToString(CultureInfo.InvariantCulture) }
                    .Concat(rows[i].Select(v => v.ToString(CultureInfo.InvariantCulture)))));
            }

            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// An import configuration for a file of raw accel, mag and gyro counts.
        /// </summary>
        public static DataImportConfiguration RawImport(string path, int accelResolution, double accelHz, double magHz, double gyroHz)
        {
            return new DataImportConfiguration()
            {
                FilePath = path,
                DataLogSensorCombination = DataImportConfiguration.SensorCombination.AccelGyroMag,
                DataLogAccelUnit = DataImportConfiguration.AccelUnits.Raw,
                DataLogGyroUnit = DataImportConfiguration.GyroUnits.Raw,
                DataLogMagUnit = DataImportConfiguration.MagUnits.Raw,
                AccelResolution = accelResolution,
                AccelSamplingFreq = accelHz,
                MagSamplingFreq = magHz,
                GyroSamplingFreq = gyroHz
            };
        }

        #endregion Logged data

        #region Waiting and message boxes

        /// <summary>
        /// Polls the condition every 10 ms until it holds or the timeout passes; returns whether it held.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(10);
            }

            return true;
        }

        /// <summary>
        /// Runs a call that may show message boxes on a worker thread, closing every box that opens
        /// until the call returns. Fails the test if the call does not return within the timeout.
        /// boxes is the number of boxes closed.
        /// </summary>
        public static T CloseMessageBoxes<T>(Func<T> call, out int boxes, int timeoutMs = 10000)
        {
            Task<T> task = Task.Factory.StartNew(call, TaskCreationOptions.LongRunning);
            HashSet<Form> closed = new HashSet<Form>();
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!task.Wait(50))
            {
                Assert.True(DateTime.UtcNow < end, "The call did not return: a message box stayed open.");
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (closed.Add(form))
                    {
                        form.BeginInvoke((Action)form.Close);
                    }
                }
            }

            boxes = closed.Count;
            return task.Result;
        }

        #endregion Waiting and message boxes

        #region Private Methods

        private static string Chip(string address, string data, string status, bool spi, string idRegister, string id, short[][] samples)
        {
            return string.Format(
                "<chip address=\"{0}\" data=\"{1}\"{2}{3}><register address=\"{4}\" value=\"{5}\"/>{6}</chip>",
                address,
                data,
                status == null ? string.Empty : " status=\"" + status + "\"",
                spi ? " spi=\"true\"" : string.Empty,
                idRegister,
                id,
                string.Concat(samples.Select(s => "<sample>" + string.Join(" ", s) + "</sample>")));
        }

        /// <summary>
        /// Collects the ProcessedDataToUI lists raised after start until done holds for them (or
        /// the timeout passes).
        /// </summary>
        private static List<List<ProcessedData>> Collect(IAlgoPlugin plugin, Action start, Func<List<List<ProcessedData>>, bool> done, int timeoutMs)
        {
            List<List<ProcessedData>> received = new List<List<ProcessedData>>();
            ProcessedDataEvent handler = data =>
            {
                lock (received)
                {
                    received.Add(data);
                }
            };
            plugin.ProcessedDataToUI += handler;
            start();
            WaitUntil(() => done(received), timeoutMs);
            plugin.ProcessedDataToUI -= handler;
            lock (received)
            {
                return received.ToList();
            }
        }

        private static int Count<T>(List<T> list)
        {
            lock (list)
            {
                return list.Count;
            }
        }

        #endregion Private Methods
    }
}
