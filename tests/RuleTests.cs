using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AlgoPluginBSX3x;
using AlgoPluginDataManager;
using AlgoPluginInterface;
using BSTAsics;
using BSTProtocol;
using BSTSensors;
using Xunit;

namespace AlgoPlugin.Tests
{
    /// <summary>
    /// Tests of the rules, branches and error paths the jobs rest on: the live packet layout and
    /// period, sampling times, the mag post-operation, the library mode, the logged-file units and
    /// rates, the duplicate selection, compass sectors, plot ranges, the offline config and the
    /// errors a user meets.
    /// </summary>
    public class RuleTests
    {
        #region Private fields

        private const string NineAxisMode = "Normal9-DoF";

        #endregion Private fields

        #region Live streaming settings

        /// <summary>
        /// StreamingSettings lays out the packet from the active streams (accel 7 bytes from 5,
        /// mag 9 from 12, gyro 6 from 21) and sends the GCD of their sampling times as the period:
        /// E-Compass drops the gyro and streams every 40 ms, Normal9-DoF takes it back every 10 ms,
        /// and a 2000 Hz accel on a 400 kHz bus gives 0.5 ms, sent scaled in the sub-millisecond unit.
        /// </summary>
        [Fact]
        public void StreamingSettings_LayoutAndPeriodFollowTheActiveStreams()
        {
            EI2CSpeed busSpeed = CInterfaceSelection.I2CSPEED;
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                double rate;
                plugin.SetMode("E-Compass");
                TestSupport.Select(plugin, "Raw-Mag", "µT");
                List<List<ProcessedData>> received = StreamTimed(plugin, 12, out rate);
                Assert.All(received, data => TestSupport.AssertOneOf(MagMicroTesla(), TestSupport.Xyz(data[0])));
                Assert.InRange(rate, 18, 33);

                plugin.SetMode(NineAxisMode);
                TestSupport.Select(plugin, "Raw-Mag", "µT", "Raw-Gyro", "°/s");
                received = StreamTimed(plugin, 40, out rate);
                Assert.All(received, data => TestSupport.AssertOneOf(MagMicroTesla(), TestSupport.Xyz(data[0])));
                Assert.All(received, data => TestSupport.AssertOneOf(TestSupport.GyroSamples.Select(s => TestSupport.Scale(s, 0, 2000.0 / 32768)), TestSupport.Xyz(data[1])));
                Assert.InRange(rate, 70, 135);

                try
                {
                    CInterfaceSelection.I2CSPEED = (EI2CSpeed)1;
                    plugin.ConfigSensorSettings(new AccelConfig() { Mode = 0, LibraryDataRate = -1, SensorRange = -1, SensorSamplingRate = 2000, SensorBandwidth = -1 });
                    StreamTimed(plugin, 600, out rate);
                    Assert.InRange(rate, 500, 3000);
                }
                finally
                {
                    CInterfaceSelection.I2CSPEED = busSpeed;
                }
            });
        }

        /// <summary>
        /// CalculateSamplingTime: the period of the rate, at least the bus time of the 7 accel
        /// bytes (0.81 ms at 100 kHz), raised to 0.25 ms steps, at least 0.25 ms, rounded to whole
        /// ms from 1 ms up; the period sent for the three streams is the GCD with mag 40 ms and
        /// gyro 10 ms.
        /// </summary>
        [Theory]
        [InlineData(300, 0, 4, 2)] // 3.33 ms: step 3.5, rounded 4
        [InlineData(3000, 1, 0.5, 0.5)] // 0.33 ms at 400 kHz: step 0.5, kept under 1 ms
        [InlineData(2000, 0, 1, 1)] // 0.5 ms, below the bus time at 100 kHz
        [InlineData(10000, 2, 0.25, 0.25)] // 0.1 ms at 1 MHz: at least 0.25
        public void CalculateSamplingTime_StepsBusMinimumAndRounding(double rateHz, int busSpeed, double expectedMs, double expectedPeriodMs)
        {
            EI2CSpeed previous = CInterfaceSelection.I2CSPEED;
            try
            {
                CInterfaceSelection.I2CSPEED = (EI2CSpeed)busSpeed;
                AlgoAccelStreaming accel = new AlgoAccelStreaming(AsicFactory.GetAccelAsic("Accel")) { SamplingRate = rateHz };
                accel.DefaultStreamingSettings(0);

                Assert.Equal(expectedMs, accel.SamplingTime);
                Assert.Equal(expectedPeriodMs, Streaming.CalculateGCD(accel.SamplingTime, Streaming.CalculateGCD(40, 10)));
            }
            finally
            {
                CInterfaceSelection.I2CSPEED = previous;
            }
        }

        /// <summary>
        /// The mag stream asks the board for the post-operation (0x02 into register 0x4C after
        /// each read) in forced mode (the start-up mode) and regular mode, not in other modes.
        /// </summary>
        [Fact]
        public void MagStreaming_PostOperationOnlyInForcedAndRegularMode()
        {
            TestSupport.WithPlugin("0x47", DataSourceType.Sensor, plugin =>
            {
                MagAsic writer = AsicFactory.GetMagAsic("Mag");
                writer.I2CAddress = 0x10;
                plugin.SetMode("E-Compass");
                Func<int?, byte> streamInMode = mode =>
                {
                    writer.Write(0x4C, 0);
                    if (mode.HasValue)
                    {
                        plugin.ConfigSensorSettings(new MagConfig() { Mode = mode.Value, LibraryDataRate = 25, SensorSamplingRate = -1 });
                    }

                    TestSupport.Stream(plugin, 3);
                    return TestSupport.ReadChip(0x10, 0x4C, 1)[0];
                };

                Assert.Equal(0x02, streamInMode(null));
                Assert.Equal(0x00, streamInMode((int)SensorManager.MagModeValue.LowPower));
                Assert.Equal(0x02, streamInMode((int)SensorManager.MagModeValue.Regular));
            });
        }

        /// <summary>
        /// SetLibraryMode of the live SensorManager: COMPASS with the accel normal and the mag
        /// awake, MAGONLY with the accel in another mode, SLEEP when the mag sleeps too, and
        /// ACCONLY with only the accel normal. No setting puts the mag to SLEEP, so the test does.
        /// </summary>
        [Fact]
        public void SetLibraryMode_FollowsTheAccelAndMagPowerModes()
        {
            TestSupport.WithPlugin("0x47", DataSourceType.Sensor, plugin =>
            {
                DataManager manager = DataManagerFactory._objDatamanager;
                MagAsic mag = (MagAsic)typeof(SensorManager).GetField("_objMag", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                Func<int, int> accelMode = mode =>
                {
                    plugin.ConfigSensorSettings(new AccelConfig() { Mode = mode, LibraryDataRate = -1, SensorRange = -1, SensorSamplingRate = 25, SensorBandwidth = -1 });
                    return manager.SetLibraryMode(mode);
                };

                Assert.Equal((int)DataManager.BsxWorkingModeValues.COMPASS, accelMode(0));
                Assert.Equal((int)DataManager.BsxWorkingModeValues.MAGONLY, accelMode(1));
                mag.SetSensorMode(MagAsic.SensorMode.SLEEP);
                Assert.Equal((int)DataManager.BsxWorkingModeValues.SLEEP, accelMode(1));
                Assert.Equal((int)DataManager.BsxWorkingModeValues.ACCONLY, accelMode(0));
            });
        }

        #endregion Live streaming settings

        #region Logged data

        /// <summary>
        /// Replay converts rad/s gyro values (2^15/2000 counts per deg/s) and non-raw mag values
        /// (16 counts per µT) to raw counts, rounded, which the library scales back.
        /// </summary>
        [Fact]
        public void FileManager_ConvertsRadiansAndMicroTeslaToCounts()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                double[] gyro = { 0.5, -1.25, 2 };
                double[] mag = { 20.5, -30.25, 12.03 };
                double[] row = new double[] { 0, 0, 1024 }.Concat(mag).Concat(gyro).ToArray();
                DataImportConfiguration config = TestSupport.RawImport(TestSupport.WriteLoggedFile("units.csv", 10, row, row, row, row), 12, 100, 25, 100);
                config.DataLogGyroUnit = DataImportConfiguration.GyroUnits.Radians;
                // The interface names only Raw; any other mag unit is taken as µT.
                config.DataLogMagUnit = (DataImportConfiguration.MagUnits)1;
                TestSupport.Select(plugin, "Raw-Mag", "µT", "Raw-Gyro", "rad/s");
                TestSupport.Load(plugin, config, NineAxisMode);
                List<ProcessedData> last = TestSupport.Replay(plugin).Last();

                double countsPerRadian = 32768 / 2000.0 * 57.29578;
                Assert.True(TestSupport.Near(mag.Select(v => (float)(Math.Round(v * 16) / 16)).ToArray(), TestSupport.Xyz(last[0])));
                Assert.True(TestSupport.Near(gyro.Select(v => (float)(Math.Round(v * countsPerRadian) / countsPerRadian)).ToArray(), TestSupport.Xyz(last[1])));
            });
        }

        /// <summary>
        /// Logged rates meet the library's (Normal9-DoF: accel 100 Hz, mag 25 Hz, gyro 100 Hz,
        /// a call every 10 ms): rows come every 2.5 ms (the GCD); the 400 Hz accel is down-sampled
        /// to the first of each 4 rows, the 25 Hz gyro (every 16th row) repeated for 4 calls, and
        /// the 25 Hz mag passed on every 4th call.
        /// </summary>
        [Fact]
        public void FileManager_DownAndUpSamplesToTheLibraryRates()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string path = Path.Combine(TestSupport.Folder, "rates.csv");
                File.WriteAllLines(path, new[] { "time,values" }.Concat(Enumerable.Range(1, 64).Select(i =>
                    string.Join(",", new[] { 2.5 * (i - 1), 8 * i, 0, 1024, 16 * i, 160, -160, 10 * i, 5, -5 }))));
                TestSupport.Select(plugin, "Raw-Acc", "m/s2", "Raw-Mag", "µT", "Raw-Gyro", "°/s");
                TestSupport.Load(plugin, TestSupport.RawImport(path, 12, 400, 25, 25), NineAxisMode);
                List<List<ProcessedData>> received = TestSupport.Replay(plugin);

                // The first call is sent twice.
                Assert.Equal(17, received.Count);
                for (int call = 1; call <= 16; call++)
                {
                    int accelRow = (4 * (call - 1)) + 1;
                    int magRow = 16 * (call / 4);
                    int gyroRow = 16 * ((call + 3) / 4);
                    float[] accel = TestSupport.Xyz(received[call][0]);

                    // Accel X is 8 counts a row against a Z of 1024; mag X 1 µT a row (none before
                    // call 4); gyro X 10 counts a row.
                    Assert.Equal(8 * accelRow, accel[0] / accel[2] * 1024, 1);
                    Assert.Equal(magRow, TestSupport.Xyz(received[call][1])[0], 3);
                    Assert.Equal(10 * gyroRow * 2000 / 32768.0, TestSupport.Xyz(received[call][2])[0], 3);
                }
            });
        }

        #endregion Logged data

        #region Processed data

        /// <summary>
        /// SendRawData hands a selection that repeats the first or second one (same sensor and
        /// unit) the same object again; another unit, or a repeat in fourth place, is fetched anew.
        /// expected holds, per entry, the index of the first entry with the same object.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Raw-Acc", "m/s2", "Raw-Acc", "m/s2", "Raw-Acc", "g", "Raw-Acc", "m/s2" }, new[] { 0, 0, 2, 3 })]
        [InlineData(new[] { "Raw-Acc", "m/s2", "Raw-Mag", "µT", "Raw-Acc", "m/s2" }, new[] { 0, 1, 0 })]
        [InlineData(new[] { "Raw-Acc", "m/s2", "Raw-Mag", "µT", "Raw-Mag", "µT" }, new[] { 0, 1, 1 })]
        public void SendRawData_ReusesARepeatedSelection(string[] selection, int[] expected)
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                List<ProcessedData> received = null;
                plugin.ProcessedDataToUI += data => received = data;
                TestSupport.Select(plugin, selection);
                plugin.SendRawData(Raw(new[] { 100, -200, 1000 }, new[] { 320, -160, 480 }), 10);

                // IndexOf finds the first entry holding the same object.
                Assert.Equal(expected, received.Select(data => received.IndexOf(data)));
            });
        }

        /// <summary>
        /// OrientationChangedEvent names the 45° sector of the heading: N from 337° to 22°, then
        /// NE, E, SE, S, SW, W and NW from 22°, 67°, ... 292°. The board lies flat with the field
        /// turned so that the heading is the one given.
        /// </summary>
        [Theory]
        [InlineData(10, "N")]
        [InlineData(350, "N")]
        [InlineData(45, "NE")]
        [InlineData(90, "E")]
        [InlineData(135, "SE")]
        [InlineData(180, "S")]
        [InlineData(225, "SW")]
        [InlineData(270, "W")]
        [InlineData(315, "NW")]
        public void OrientationChangedEvent_NamesTheHeadingSector(double heading, string expected)
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string direction = null;
                float reported = float.NaN;
                plugin.OrientationChangedEvent += (euler, name) =>
                {
                    reported = euler.Heading;
                    direction = name;
                };
                double radians = heading * Math.PI / 180;
                plugin.SendRawData(Raw(new[] { 0, 0, 1000 }, new[] { (int)Math.Round(-480 * Math.Sin(radians)), (int)Math.Round(480 * Math.Cos(radians)), -300 }), 10);
                plugin.LogData();

                Assert.Equal(heading, reported, 0);
                Assert.Equal(expected, direction);
            });
        }

        #endregion Processed data

        #region Ranges and offline config

        /// <summary>
        /// The E-Compass plot range is scaled by the accel range only for accel sensors (the
        /// last entry, not a bound, is kept); other sensors keep their table range, and a mode
        /// change brings the accel range back to 2 g.
        /// </summary>
        [Fact]
        public void PlotterRange_ScalesOnlyAccelUntilTheModeChanges()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                TestSupport.Load(plugin, TestSupport.RawImport(TestSupport.WriteLoggedFile("range.csv", 10, new double[] { 0, 0, 1024, 320, -160, 480, 0, 0, 0 }), 12, 100, 25, 100), "E-Compass");
                try
                {
                    List<long> range;
                    plugin.ConfigSensorSettings(new AccelConfig() { Mode = -1, LibraryDataRate = -1, SensorRange = 16, SensorSamplingRate = -1, SensorBandwidth = -1 });
                    Assert.True(plugin.GetAccelPlotterYRange("Filter-Acc", "g", out range));
                    Assert.Equal(new long[] { -16, 16, 3 }, range);
                    Assert.False(plugin.GetAccelPlotterYRange("Raw-Mag", "µT", out range));
                    Assert.Equal(new long[] { -3000, 3000, 0 }, plugin.GetPlotterRange("E-Compass", "Raw-Mag", "µT"));

                    plugin.SetMode("E-Compass");
                    Assert.Equal(new long[] { -20, 20, 2 }, plugin.GetPlotterRange("E-Compass", "Raw-Acc", "m/s2"));
                }
                finally
                {
                    TestSupport.ResetAccelRange(plugin);
                }
            });
        }

        /// <summary>
        /// A logged file's accel config comes from the offline section by resolution (0x0C, 0x0E,
        /// 0x10 give 12, 14 and 16 bits, so 1024 counts read 1, 1/4 and 1/16 g at 2 g); a
        /// resolution without an entry loads with no accel config, which the library reports.
        /// </summary>
        [Fact]
        public void OfflineConfig_PicksTheAccelConfigByResolution()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string path = TestSupport.WriteLoggedFile("resolution.csv", 10, new double[] { 0, 0, 1024, 320, -160, 480, 0, 0, 0 });
                List<ProcessedData> received = null;
                plugin.ProcessedDataToUI += data => received = data;
                TestSupport.Select(plugin, "Raw-Acc", "g");
                TestSupport.ResetAccelRange(plugin);
                foreach (int resolution in new[] { 12, 14, 16 })
                {
                    Assert.NotEqual(DataImportConfiguration.FileLoadStatus.Failed, plugin.SetDataImportConfiguration(TestSupport.RawImport(path, resolution, 100, 25, 100)));
                    plugin.SendRawData(Raw(new[] { 1024, 0, 1024 }, new[] { 320, -160, 480 }), 10);
                    Assert.Equal(2.0 * 1024 / (1 << (resolution - 1)), TestSupport.Xyz(received[0])[0], 4);
                }

                using (StringWriter trace = new StringWriter())
                {
                    TextWriterTraceListener listener = new TextWriterTraceListener(trace);
                    Trace.Listeners.Add(listener);
                    try
                    {
                        Assert.Equal(DataImportConfiguration.FileLoadStatus.NewFileAdded, plugin.SetDataImportConfiguration(TestSupport.RawImport(path, 11, 100, 25, 100)));
                    }
                    finally
                    {
                        listener.Flush();
                        Trace.Listeners.Remove(listener);
                    }

                    Assert.Contains("Wrong config values for Accel", trace.ToString());
                }
            });
        }

        #endregion Ranges and offline config

        #region Errors a user meets

        /// <summary>
        /// A shuttle id AlgoConfig.xml does not list fails the start with a message box. The
        /// plug-in must be disposed after it: its data manager still listens to the board.
        /// </summary>
        [Fact]
        public void InitializeAlgoPlugin_RefusesAnUnknownShuttle()
        {
            IAlgoPlugin plugin = new AlgoPluginLib();
            try
            {
                int boxes;
                Assert.Equal(-1, TestSupport.CloseMessageBoxes(() => plugin.InitializeAlgoPlugin("0x99", DataSourceType.Sensor), out boxes));
                Assert.Equal(1, boxes);
            }
            finally
            {
                plugin.DisposePlugin();
            }
        }

        /// <summary>
        /// A logged file that can't be opened is refused, with a message box.
        /// </summary>
        [Fact]
        public void SetDataImportConfiguration_RefusesAFileThatCannotBeOpened()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string path = Path.Combine(TestSupport.Folder, "no-such-file.csv");
                int boxes;
                Assert.Equal(DataImportConfiguration.FileLoadStatus.Failed, TestSupport.CloseMessageBoxes(() => plugin.SetDataImportConfiguration(TestSupport.RawImport(path, 12, 100, 25, 100)), out boxes));
                Assert.Equal(1, boxes);
            });
        }

        /// <summary>
        /// A log path that can't be written is reported with a message box; no file appears, and
        /// ending the log afterwards is harmless.
        /// </summary>
        [Fact]
        public void EnableLogging_ReportsAnUnwritablePath()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string path = Path.Combine(TestSupport.Folder, "no-such-folder", "log.csv");
                int boxes;
                Assert.Equal(0, TestSupport.CloseMessageBoxes(() => plugin.EnableLogging(true, path, (byte)Datalog.WriteMode.OverWrite, true), out boxes));
                Assert.Equal(1, boxes);
                Assert.False(File.Exists(path));
                Assert.Equal(0, TestSupport.CloseMessageBoxes(() => plugin.EnableLogging(false, string.Empty, 0), out boxes));
                Assert.Equal(0, boxes);
            });
        }

        /// <summary>
        /// An unknown mode name (names are case-sensitive) changes nothing: the rates of the mode
        /// before stay, and the modes offered are the same.
        /// </summary>
        [Fact]
        public void SetMode_KeepsThePreviousModeForAnUnknownName()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                TestSupport.Load(plugin, TestSupport.RawImport(TestSupport.WriteLoggedFile("mode.csv", 10, new double[] { 0, 0, 1024, 320, -160, 480, 0, 0, 0 }), 12, 100, 25, 100), "E-Compass");
                List<string> modes = plugin.GetAllModes().ToList();
                plugin.SetMode("IMU");
                Assert.Equal(100, plugin.GetSampleRateForUI());

                Assert.Equal(0, plugin.SetMode("imu"));
                Assert.Equal(100, plugin.GetSampleRateForUI());
                Assert.Equal(modes, plugin.GetAllModes());
            });
        }

        #endregion Errors a user meets

        #region Private Methods

        /// <summary>
        /// The board's mag samples in µT.
        /// </summary>
        private static IEnumerable<float[]> MagMicroTesla()
        {
            return TestSupport.MagSamples.Select(s => TestSupport.Scale(s, 0, 1 / 16.0));
        }

        /// <summary>
        /// Streams until count lists came; rate is the lists per second from the fourth one on
        /// (the first is sent twice).
        /// </summary>
        private static List<List<ProcessedData>> StreamTimed(IAlgoPlugin plugin, int count, out double rate)
        {
            const int Skip = 3;
            List<long> times = new List<long>();
            Stopwatch clock = Stopwatch.StartNew();
            ProcessedDataEvent timer = data =>
            {
                lock (times)
                {
                    times.Add(clock.ElapsedTicks);
                }
            };
            plugin.ProcessedDataToUI += timer;
            List<List<ProcessedData>> received = TestSupport.Stream(plugin, count);
            plugin.ProcessedDataToUI -= timer;
            lock (times)
            {
                rate = (times.Count - 1 - Skip) * (double)Stopwatch.Frequency / (times[times.Count - 1] - times[Skip]);
            }

            return received;
        }

        /// <summary>
        /// Raw accel and mag counts as a data manager hands them to the plug-in.
        /// </summary>
        private static SensorData Raw(int[] accel, int[] mag)
        {
            SensorData data = new SensorData();
            data.SetData("Accel", new Data<int>() { DataX = accel[0], DataY = accel[1], DataZ = accel[2] });
            data.SetData("Mag", new Data<int>() { DataX = mag[0], DataY = mag[1], DataZ = mag[2] });
            return data;
        }

        #endregion Private Methods
    }
}
