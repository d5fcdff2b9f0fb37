using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AlgoPluginBSX3x;
using AlgoPluginDataManager;
using AlgoPluginInterface;
using BSTAsics;
using BSTProtocol;
using Xunit;

namespace AlgoPlugin.Tests
{
    /// <summary>
    /// One test per job of the plug-in, each through AlgoPluginLib as a host drives it (the RAM
    /// patch through the data manager library), asserting on what the job hands back
    /// for input the test makes: the board samples of TestSupport and the test's own files.
    /// </summary>
    public class JobTests
    {
        #region Private fields

        private const string NineAxisMode = "NDoF GEORV";

        private static readonly string[] ThreeSensorModes = { "E-Compass", "M4G", "IMU", "Normal9-DoF", "FMC9-DoF", "NDoF GEORV", "FMC9-DoF GEORV" };

        #endregion Private fields

        #region Starting

        /// <summary>
        /// The plug-in names itself, with the version the fusion library reports (1.0.0.0).
        /// </summary>
        [Fact]
        public void NameAndDisplayName()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                Assert.Equal("BSX3.X", plugin.Name);
                Assert.Equal("BSX1.0.0.0", plugin.DisplayName);
            });
        }

        /// <summary>
        /// A shuttle with separate accel, mag and gyro chips starts (the gyro answers at its
        /// second polled address) and offers the seven three-sensor modes, the last the default.
        /// </summary>
        [Fact]
        public void SeparateChipShuttleStarts()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                Assert.Equal(ThreeSensorModes, plugin.GetAllModes());
                Assert.Equal("FMC9-DoF GEORV", plugin.GetDefaultMode());
            });
        }

        /// <summary>
        /// A BMI shuttle starts with its sensors' modes and streams the BMI chip's samples:
        /// 0x18 (I2C polled, accel and gyro) and 0xD8 (fixed address, integrated mag).
        /// </summary>
        [Theory]
        [InlineData("0x18", false)]
        [InlineData("0xD8", true)]
        public void BmiShuttleStarts(string shuttleId, bool withMag)
        {
            TestSupport.WithPlugin(shuttleId, DataSourceType.Sensor, plugin =>
            {
                Assert.Equal(withMag ? ThreeSensorModes : new[] { "IMU" }, plugin.GetAllModes());
                plugin.SetMode(plugin.GetDefaultMode());
                TestSupport.Select(plugin, "Raw-Acc", "m/s2", "Raw-Mag", "µT");
                List<List<ProcessedData>> received = TestSupport.Stream(plugin, 10);

                Assert.True(received.Count >= 10);
                foreach (List<ProcessedData> data in received)
                {
                    TestSupport.AssertOneOf(TestSupport.BmiSamples.Select(s => TestSupport.AccelMs2(s, 16, 2)), TestSupport.Xyz(data[0]));
                    if (withMag)
                    {
                        TestSupport.AssertOneOf(TestSupport.BmiSamples.Select(s => TestSupport.Scale(s, 6, 1 / 16.0)), TestSupport.Xyz(data[1]));
                    }
                }
            });
        }

        /// <summary>
        /// A logged file loads, a second one replaces it (its sensors set the modes), and a
        /// file without logged data is refused with a message box.
        /// </summary>
        [Fact]
        public void ImportLoggedFiles()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string nine = TestSupport.WriteLoggedFile("j4a.csv", 10, new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
                string six = TestSupport.WriteLoggedFile("j4b.csv", 10, new double[] { 1, 2, 3, 4, 5, 6 });
                string bad = Path.Combine(TestSupport.Folder, "j4c.csv");
                File.WriteAllText(bad, "time,value\n0,1\n");
                DataImportConfiguration accelMag = TestSupport.RawImport(six, 12, 100, 100, 100);
                accelMag.DataLogSensorCombination = DataImportConfiguration.SensorCombination.AccelMag;
                int boxes;

                Assert.Equal(DataImportConfiguration.FileLoadStatus.Success, plugin.SetDataImportConfiguration(TestSupport.RawImport(nine, 12, 100, 25, 100)));
                Assert.Equal(ThreeSensorModes, plugin.GetAllModes());
                plugin.SetMode(NineAxisMode);
                Assert.Equal(DataImportConfiguration.FileLoadStatus.NewFileAdded, plugin.SetDataImportConfiguration(accelMag));
                Assert.Equal(new[] { "E-Compass", "M4G" }, plugin.GetAllModes());
                Assert.Equal(DataImportConfiguration.FileLoadStatus.Failed, TestSupport.CloseMessageBoxes(() => plugin.SetDataImportConfiguration(TestSupport.RawImport(bad, 12, 100, 25, 100)), out boxes));
                Assert.Equal(1, boxes);
            });
        }

        #endregion Starting

        #region Modes and virtual sensors

        /// <summary>
        /// Each mode sets its rate, and the library runs the mode: in IMU the mag the board
        /// streams is not taken (Raw-Mag stays 0) while the gyro is.
        /// </summary>
        [Fact]
        public void ChooseMode()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                double[] rates = { 25, 50, 100, 100, 100, 100, 100 };
                for (int i = 0; i < ThreeSensorModes.Length; i++)
                {
                    Assert.Equal(0, plugin.SetMode(ThreeSensorModes[i]));
                    Assert.Equal(rates[i], plugin.GetSampleRateForUI());
                }

                plugin.SetMode("IMU");
                TestSupport.Select(plugin, "Raw-Mag", "µT", "Raw-Gyro", "°/s");
                List<List<ProcessedData>> received = TestSupport.Stream(plugin, 10);

                Assert.True(received.Count >= 10);
                Assert.All(received, data => Assert.Equal(new float[3], TestSupport.Xyz(data[0])));
                Assert.All(received, data => TestSupport.AssertOneOf(TestSupport.GyroSamples.Select(s => TestSupport.Scale(s, 0, 2000.0 / 32768)), TestSupport.Xyz(data[1])));
            });
        }

        /// <summary>
        /// The virtual sensor tables a host browses: sensors per mode, units, default units,
        /// axes, channel counts and plotter ranges, the E-Compass accel range scaled by the accel
        /// range set.
        /// </summary>
        [Fact]
        public void BrowseVirtualSensors()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                List<string> compass = plugin.GetVirtualSensors("E-Compass");
                Assert.Contains("Raw-Mag", compass);
                Assert.DoesNotContain("Raw-Gyro", compass);
                Assert.Contains("Raw-Gyro", plugin.GetVirtualSensors(NineAxisMode));
                Assert.Null(plugin.GetVirtualSensors("No mode"));
                Assert.Equal(new[] { "m/s2", "g" }, plugin.GetVirtualSensorDetails("IMU")["Raw-Acc"]);
                Assert.Equal("µT", plugin.GetDefaultUnit("Raw-Mag"));
                Assert.Equal(new[] { "H", "P", "R" }, plugin.GetAxesList("Orientation sensor"));
                Assert.Equal(new[] { "W", "X", "Y", "Z" }, plugin.GetListOfAxesNames("Rotation vector"));
                Assert.Equal(3, plugin.GetChannelsCount("Raw-Acc"));
                Assert.Equal(1, plugin.GetChannelsCount("Step counter"));
                Assert.Equal(new long[] { -2000, 2000, 3 }, plugin.GetPlotterRange(NineAxisMode, "Raw-Gyro", "°/s"));
                Assert.Equal(new long[] { -180, 360, 3 }, plugin.GetPlotterRange(NineAxisMode, "Orientation sensor", plugin.GetDefaultUnit("Orientation sensor")));
                try
                {
                    plugin.ConfigSensorSettings(new AccelConfig() { Mode = -1, LibraryDataRate = -1, SensorRange = 8, SensorSamplingRate = -1, SensorBandwidth = -1 });
                    Assert.Equal(new long[] { -80, 80, 2 }, plugin.GetPlotterRange("E-Compass", "Raw-Acc", "m/s2"));
                    Assert.Equal(new long[] { -20, 20, 2 }, plugin.GetPlotterRange(NineAxisMode, "Raw-Acc", "m/s2"));
                }
                finally
                {
                    TestSupport.ResetAccelRange(plugin);
                }
            });
        }

        #endregion Modes and virtual sensors

        #region Streaming and replay

        /// <summary>
        /// Live streaming hands each selected virtual sensor the board's samples in the
        /// selected unit, and raises the calibration (with the gyro in dps) and orientation events;
        /// the corrected-data event's field is the field magnitude smoothed across the samples.
        /// </summary>
        [Fact]
        public void StreamLiveData()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                List<float[]> calibrationGyro = new List<float[]>();
                List<string> directions = new List<string>();
                List<double[]> fields = new List<double[]>();
                plugin.CorrectedDataEvent += (mag, field, angle) =>
                {
                    lock (fields)
                    {
                        fields.Add(new[] { Math.Sqrt((mag.DataX * mag.DataX) + (mag.DataY * mag.DataY) + (mag.DataZ * mag.DataZ)), field });
                    }
                };
                plugin.CalibrationChangedEvent += (status, gyro) =>
                {
                    lock (calibrationGyro)
                    {
                        calibrationGyro.Add(TestSupport.Xyz(new ProcessedData() { DataInFloat = gyro }));
                    }
                };
                plugin.OrientationChangedEvent += (euler, direction) =>
                {
                    lock (directions)
                    {
                        directions.Add(direction);
                    }
                };
                plugin.SetMode(NineAxisMode);
                TestSupport.Select(plugin, "Raw-Acc", "g", "Raw-Mag", "µT", "Raw-Gyro", "rad/s");
                List<List<ProcessedData>> received = TestSupport.Stream(plugin, 20);

                Assert.True(received.Count >= 20);
                foreach (List<ProcessedData> data in received)
                {
                    Assert.Equal(3, data.Count);
                    TestSupport.AssertOneOf(TestSupport.AccelSamples.Select(s => TestSupport.Scale(s, 0, 2.0 / 2048)), TestSupport.Xyz(data[0]));
                    TestSupport.AssertOneOf(TestSupport.MagSamples.Select(s => TestSupport.Scale(s, 0, 1 / 16.0)), TestSupport.Xyz(data[1]));
                    TestSupport.AssertOneOf(TestSupport.GyroSamples.Select(s => TestSupport.Scale(s, 0, 2000.0 / 32768 * Math.PI / 180)), TestSupport.Xyz(data[2]));
                }

                Assert.Contains(received, data => TestSupport.Near(TestSupport.Scale(TestSupport.AccelSamples[1], 0, 2.0 / 2048), TestSupport.Xyz(data[0])));
                lock (calibrationGyro)
                {
                    Assert.True(calibrationGyro.Count >= received.Count);
                    Assert.All(calibrationGyro, gyro => TestSupport.AssertOneOf(TestSupport.GyroSamples.Select(s => TestSupport.Scale(s, 0, 2000.0 / 32768)), gyro));
                }

                lock (directions)
                {
                    Assert.NotEmpty(directions);
                    Assert.All(directions, direction => Assert.Contains(direction, new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }));
                }

                lock (fields)
                {
                    double smoothed = 0;
                    Assert.NotEmpty(fields);
                    foreach (double[] field in fields)
                    {
                        smoothed = (0.96f * smoothed) + ((1 - 0.96f) * field[0]);
                        Assert.Equal(smoothed, field[1], 3);
                    }
                }
            });
        }

        /// <summary>
        /// A logged file (accel in m/s2, mag and gyro raw) replays row by row, each accel
        /// converted to raw counts and back by the library, and at its end the plug-in asks the
        /// host to stop. The dot decimals parse the same where the culture's separator is a comma,
        /// and the file replays again after a file with an unreadable number was loaded.
        /// </summary>
        [Fact]
        public void ReplayLoggedData()
        {
            try
            {
                TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
                {
                    CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                    double[][] rows = Enumerable.Range(0, 12).Select(i => new double[] { 0.5 * i, -0.25 * i, 9.8 - (0.1 * i), 320, -160, 480, 16, -8, 4 }).ToArray();
                    string file = TestSupport.WriteLoggedFile("j8.csv", 10, rows);
                    string unreadable = Path.Combine(TestSupport.Folder, "j8bad.csv");
                    File.WriteAllText(unreadable, "time,values\n0,1..5,2,3,4,5,6,7,8,9\n");
                    Func<string, DataImportConfiguration> import = path =>
                    {
                        DataImportConfiguration config = TestSupport.RawImport(path, 12, 100, 100, 100);
                        config.DataLogAccelUnit = DataImportConfiguration.AccelUnits.Graviy;
                        return config;
                    };
                    float[][] expected = rows.Select(row => row.Take(3).Select(v => (float)(Math.Round(v * 1024 / 9.80665, MidpointRounding.AwayFromZero) * 9.80665 / 1024)).ToArray()).ToArray();
                    TestSupport.Select(plugin, "Raw-Acc", "m/s2");
                    TestSupport.Load(plugin, import(file), NineAxisMode);

                    foreach (string replaced in new[] { null, unreadable })
                    {
                        if (replaced != null)
                        {
                            Assert.Equal(DataImportConfiguration.FileLoadStatus.NewFileAdded, plugin.SetDataImportConfiguration(import(replaced)));
                            Thread.Sleep(20);
                            Assert.Equal(DataImportConfiguration.FileLoadStatus.NewFileAdded, plugin.SetDataImportConfiguration(import(file)));
                        }

                        List<float[]> values = TestSupport.Replay(plugin).Select(data => TestSupport.Xyz(data[0])).ToList();
                        Assert.Equal(rows.Length + 1, values.Count);
                        Assert.True(TestSupport.Near(expected[0], values[0]));
                        for (int i = 0; i < rows.Length; i++)
                        {
                            Assert.True(TestSupport.Near(expected[i], values[i + 1]), "row " + i);
                        }
                    }
                });
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            }
        }

        #endregion Streaming and replay

        #region Settings, logging and tuning

        /// <summary>
        /// Accel settings set the rate the host shows, the library's accel range and (accel in
        /// normal mode, mag on) the compass mode, which leaves the gyro out; mag settings set the
        /// rate too.
        /// </summary>
        [Fact]
        public void ChangeSensorSettings()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                try
                {
                    plugin.SetMode(NineAxisMode);
                    plugin.ConfigSensorSettings(new AccelConfig() { Mode = 0, LibraryDataRate = 125, SensorRange = 4, SensorSamplingRate = 125, SensorBandwidth = -1 });
                    Assert.Equal(125, plugin.GetSampleRateForUI());
                    TestSupport.Select(plugin, "Raw-Acc", "m/s2", "Raw-Gyro", "°/s");
                    List<List<ProcessedData>> received = TestSupport.Stream(plugin, 10);

                    Assert.True(received.Count >= 10);
                    Assert.All(received, data => TestSupport.AssertOneOf(TestSupport.AccelSamples.Select(s => TestSupport.AccelMs2(s, 12, 4)), TestSupport.Xyz(data[0])));
                    Assert.All(received, data => Assert.Equal(new float[3], TestSupport.Xyz(data[1])));
                    plugin.ConfigSensorSettings(new MagConfig() { Mode = 3, LibraryDataRate = 25, SensorSamplingRate = 250 });
                    Assert.Equal(250, plugin.GetSampleRateForUI());
                }
                finally
                {
                    TestSupport.ResetAccelRange(plugin);
                }
            });
        }

        /// <summary>
        /// A session log holds the mode header, one row per library call timed from the start
        /// time at the calling rate (10 ms) with the raw accel in m/s2, and the footer on stop.
        /// </summary>
        [Fact]
        public void LogProcessedData()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                short[][] accel = Enumerable.Range(0, 8).Select(i => new short[] { (short)(100 * i), (short)(-50 * i), 1024 }).ToArray();
                string data = TestSupport.WriteLoggedFile("j10.csv", 10, accel.Select(a => new double[] { a[0], a[1], a[2], 320, -160, 480, 16, -8, 4 }).ToArray());
                string log = Path.Combine(TestSupport.Folder, "j10.log");
                int calls = 0;
                plugin.OrientationChangedEvent += (euler, direction) => calls++;
                TestSupport.Load(plugin, TestSupport.RawImport(data, 12, 100, 100, 100), NineAxisMode);
                plugin.EnableLogging(true, log, (byte)Datalog.WriteMode.OverWrite, true);
                TestSupport.Replay(plugin);
                plugin.EnableLogging(false, string.Empty, 0);

                string[] lines = File.ReadAllLines(log);
                Assert.Contains("# Mode: " + NineAxisMode, lines);
                DateTime start = DateTime.ParseExact(lines.Single(l => l.StartsWith("# Start: ")).Split(';')[1].Trim(), "HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
                string[][] rows = lines.Where(l => !l.StartsWith("#") && l.Trim().Length > 0).Select(l => l.Split(new[] { " ; " }, StringSplitOptions.None)).ToArray();
                Assert.Equal(calls, rows.Length);
                Assert.Equal(accel.Length, rows.Length);
                for (int i = 0; i < rows.Length; i++)
                {
                    Assert.Equal(start.AddMilliseconds(10 * (i + 1)).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture), rows[i][1]);
                    Assert.True(TestSupport.Near(TestSupport.AccelMs2(accel[i], 12, 2), rows[i].Skip(2).Take(3).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()), "row " + i);
                }

                Assert.StartsWith("# End", lines[lines.Length - 2]);
                Assert.StartsWith("# Stop: ", lines[lines.Length - 1]);
            });
        }

        /// <summary>
        /// The tuning setters reach the library (the magnetic filter sets the filtered accel's
        /// step response) and the log's settings header; the reset brings the defaults back; all
        /// features are supported.
        /// </summary>
        [Fact]
        public void TuneFusion()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin =>
            {
                string data = TestSupport.WriteLoggedFile("j11.csv", 10, new double[] { 0, 0, 1000, 320, -160, 480, 0, 0, 0 }, new double[] { 400, 0, 1000, 320, -160, 480, 0, 0, 0 });
                string log = Path.Combine(TestSupport.Folder, "j11.log");
                plugin.EnableLogging(true, log, (byte)Datalog.WriteMode.OverWrite, false);
                plugin.SetHeadingSensitivity(2);
                plugin.SetOrientationSpeed(0);
                plugin.SetMagneticFilter(2);
                plugin.SetMagneticCalibAccSensitivity(0);
                plugin.SetMagCalibrationSpeed(2);
                plugin.SetMagCalibAccAutoRecMode(1);
                TestSupport.Select(plugin, "Filter-Acc", "m/s2");
                TestSupport.Load(plugin, TestSupport.RawImport(data, 12, 100, 100, 100), NineAxisMode);
                List<List<ProcessedData>> filtered = TestSupport.Replay(plugin);
                plugin.ResetPredefinedFilters();
                TestSupport.Replay(plugin);
                plugin.EnableLogging(false, string.Empty, 0);

                float step = TestSupport.AccelMs2(new short[] { 400, 0, 0 }, 12, 2)[0];
                Assert.Equal(step / 4, TestSupport.Xyz(filtered[2][0])[0], 3);
                string[] headers = File.ReadAllLines(log).Where(l => l.StartsWith("# Predefined")).ToArray();
                Assert.Equal(2, headers.Length);
                Assert.EndsWith("Heading Sensitivity : 2 ;Orientation Correction Speed: 0 ;Magnetic Filter: 2 ;Magnetic Calibration Accuracy Sensitivity: 0 ;Magnetic Calibration Speed: 2 ;Magnetic Accuracy Auto Recovery mode: 1", headers[0]);
                Assert.EndsWith("Heading Sensitivity : 1 ;Orientation Correction Speed: 1 ;Magnetic Filter: 1 ;Magnetic Calibration Accuracy Sensitivity: 1 ;Magnetic Calibration Speed: 1 ;Magnetic Accuracy Auto Recovery mode: 1", headers[1]);
                Assert.All(Enum.GetValues(typeof(SupportedFeatures)).Cast<SupportedFeatures>(), feature => Assert.True(plugin.IsFeatureSupported(feature)));
            });
        }

        /// <summary>
        /// The soft iron matrix set is the one read back and the one the library applies to
        /// the mag; flip angles round-trip; a calibration reset brings the accel accuracy the
        /// still board has built up back to 0.
        /// </summary>
        [Fact]
        public void CalibrationAndGestures()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.Sensor, plugin =>
            {
                float[][] m = { new[] { 2f, 0f, 0f }, new[] { 0f, 0.5f, 0.25f }, new[] { 0f, 0f, -1f } };
                byte accelAccuracy = 0;
                plugin.CalibrationChangedEvent += (status, gyro) => accelAccuracy = status.AccelValue;
                try
                {
                    plugin.SoftIronMatrix = TestSupport.Matrix(m);
                    plugin.SetFlipGestureAngle(new FlipGesture() { FaceUpAngle = 30, FaceDownAngle = 60 });
                    SoftIronMatrixData read = plugin.SoftIronMatrix;
                    Assert.Equal(m, new[] { read.MatrixOne, read.MatrixTwo, read.MatrixThree }.Select(r => new[] { r.DataX, r.DataY, r.DataZ }));
                    Assert.Equal(30, plugin.GetFlipGestureAngle().FaceUpAngle);
                    Assert.Equal(60, plugin.GetFlipGestureAngle().FaceDownAngle);

                    plugin.SetMode(NineAxisMode);
                    TestSupport.Select(plugin, "Cor-Mag(Soft iron)", "µT");
                    List<List<ProcessedData>> received = TestSupport.Stream(plugin, 40);
                    Assert.All(received, data => TestSupport.AssertOneOf(TestSupport.MagSamples.Select(s => m.Select(r => (float)((r[0] * s[0]) + (r[1] * s[1]) + (r[2] * s[2])) / 16).ToArray()), TestSupport.Xyz(data[0])));
                    Assert.True(accelAccuracy >= 1);
                    plugin.ResetCalibrationStatus();
                    TestSupport.Stream(plugin, 1);
                    Assert.Equal(0, accelAccuracy);
                }
                finally
                {
                    plugin.SoftIronMatrix = TestSupport.Matrix(new[] { new[] { 1f, 0f, 0f }, new[] { 0f, 1f, 0f }, new[] { 0f, 0f, 1f } });
                    plugin.SetFlipGestureAngle(new FlipGesture() { FaceUpAngle = 45, FaceDownAngle = 45 });
                }
            });
        }

        #endregion Settings, logging and tuning

        #region Shutting down and RAM patch

        /// <summary>
        /// The plug-in reports its data source; after DisposePlugin no more data comes,
        /// although the board was left streaming.
        /// </summary>
        [Fact]
        public void ShutDown()
        {
            TestSupport.WithPlugin("0x46", DataSourceType.File, plugin => Assert.Equal(DataSourceType.File, plugin.GetDataSourceType()));
            IAlgoPlugin live = TestSupport.CreatePlugin("0x46", DataSourceType.Sensor);
            Assert.Equal(DataSourceType.Sensor, live.GetDataSourceType());
            int count = 0;
            live.ProcessedDataToUI += data => count++;
            live.SetMode(NineAxisMode);
            live.StartStreaming(true);
            bool streamed = TestSupport.WaitUntil(() => count > 5);
            live.DisposePlugin();
            Thread.Sleep(50);
            int atDispose = count;
            Thread.Sleep(200);
            live.StartStreaming(false);
            Assert.True(streamed);
            Assert.Equal(atDispose, count);
        }

        /// <summary>
        /// LoadRAMFiles writes the RAM file to the IMU-fusion board's BMI chip in 32-byte
        /// chunks, each at its word address, and enables the RAM after: the chip holds the last
        /// chunk and its address.
        /// </summary>
        [Fact]
        public void LoadRamPatch()
        {
            byte[] patch = Enumerable.Range(0, 8192).Select(i => (byte)((i * 7) + 3)).ToArray();
            string file = Path.Combine(TestSupport.Folder, "patch.bin");
            File.WriteAllBytes(file, patch);
            BMISensorManager manager = (BMISensorManager)DataManagerFactory.GetDataManager(DataSourceType.Sensor, new AlgoPluginLib(), "0x1B8", file);
            manager.SupportedAsicUpdatedEvent += () => { };
            try
            {
                manager.Initialize("0x1B8", "BSXLibrary3x.dll");
                manager.LoadRAMFiles();
            }
            finally
            {
                manager.Dispose();
            }

            byte[] registers = TestSupport.ReadChip(0x68, 0x59, 0x25);
            Assert.Equal(1, registers[0]);
            Assert.Equal(0, registers[0x5B - 0x59]);
            Assert.Equal(0xFF, registers[0x5C - 0x59]);
            Assert.Equal(patch.Skip(8160), registers.Skip(0x5E - 0x59));
        }

        #endregion Shutting down and RAM patch
    }
}
