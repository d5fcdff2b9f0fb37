// Example host: the host application that loads the plug-in is not in the repo and can't be had
// here, so this console program does its part. It creates AlgoPluginLib, uses it through
// IAlgoPlugin, prints every event it raises and calls it from commands read one a line from
// standard input.
namespace ExampleHost
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using AlgoPluginBSX3x;
    using AlgoPluginInterface;

    /// <summary>
    /// Reads commands until quit or the end of the input, then disposes the plug-in.
    /// </summary>
    public static class Program
    {
        #region Private fields

        /// <summary>
        /// One-line usage of every command, shown for a bad command or argument.
        /// </summary>
        private static readonly Dictionary<string, string> _usage = new Dictionary<string, string>()
        {
            { "init", "init SHUTTLEID sensor|file" }, { "name", "name" }, { "source", "source" },
            { "import", "import PATH AccelMag|AccelGyro|AccelGyroMag Raw|Graviy Raw|Radians Raw RESOLUTION ACCELHZ MAGHZ GYROHZ" },
            { "modes", "modes" }, { "mode", "mode NAME" }, { "rate", "rate" }, { "sensors", "sensors MODE" },
            { "select", "select SENSOR UNIT [| SENSOR UNIT ...]  (pairs listed by 'sensors MODE', separated by '|')" },
            { "start", "start" }, { "stop", "stop" },
            { "accel", "accel MODE LIBRATE RANGE SAMPLINGRATE BANDWIDTH  (-1 keeps a setting)" },
            { "mag", "mag MODE LIBRATE SAMPLINGRATE  (-1 keeps a setting)" },
            { "log", "log PATH append|overwrite [session]  or  log off" },
            { "headingsens", "headingsens 0|1|2" }, { "orientspeed", "orientspeed 0|1|2" }, { "magfilter", "magfilter 0|1|2" },
            { "magcalibsens", "magcalibsens 0|1|2" }, { "magcalibspeed", "magcalibspeed 0|1|2" }, { "magautorec", "magautorec 0|1" },
            { "resetfilters", "resetfilters" }, { "feature", "feature PowerModeConfig|SensitivitySettings|ParameterSettings" },
            { "sic", "sic [M11 M12 M13 M21 M22 M23 M31 M32 M33]" }, { "flip", "flip [FACEUP FACEDOWN]" },
            { "resetcalib", "resetcalib" }, { "wait", "wait MS" }, { "quit", "quit" }
        };

        /// <summary>
        /// The six fusion parameter commands.
        /// </summary>
        private static readonly Dictionary<string, Action<byte>> _parameters = new Dictionary<string, Action<byte>>()
        {
            { "headingsens", v => _plugin.SetHeadingSensitivity(v) }, { "orientspeed", v => _plugin.SetOrientationSpeed(v) },
            { "magfilter", v => _plugin.SetMagneticFilter(v) }, { "magcalibsens", v => _plugin.SetMagneticCalibAccSensitivity(v) },
            { "magcalibspeed", v => _plugin.SetMagCalibrationSpeed(v) }, { "magautorec", v => _plugin.SetMagCalibAccAutoRecMode(v) }
        };

        private static IAlgoPlugin _plugin;

        // Lines from the plug-in's threads and from the command loop must not interleave.
        private static TextWriter _out;

        // Names of the selected virtual sensors, in the order the processed data comes in.
        private static string[] _selected = new string[0];

        #endregion Private fields

        #region Entry point

        public static void Main()
        {
            // Logged files and typed numbers use '.' as the decimal point, whatever the locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            _out = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            TextReader input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            bool echo = Console.IsInputRedirected;

            _plugin = new AlgoPluginLib();
            SubscribeEvents();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (echo)
                {
                    _out.WriteLine("> " + line);
                }

                if (line == "quit")
                {
                    break;
                }

                Execute(line);
            }

            _plugin.DisposePlugin();
            _out.WriteLine("disposed");
        }

        #endregion Entry point

        #region Events

        /// <summary>
        /// Subscribes every event and prints one line for each. At the end of a logged file the
        /// plug-in asks for streaming to stop, and the host stops it.
        /// </summary>
        private static void SubscribeEvents()
        {
            _plugin.ProcessedDataToUI += PrintProcessedData;
            _plugin.CalibrationChangedEvent += (status, gyro) => Print("calibration: accel {0}, mag {1}, gyro {2}; raw gyro {3} dps", status.AccelValue, status.MagValue, status.Gyrovalue, Values(gyro));
            _plugin.OrientationChangedEvent += (euler, direction) => Print("orientation: {0} ({1})", Values(euler), direction);
            _plugin.QuaternionChangedEvent += quaternion => Print("quaternion: {0}", Values(quaternion));
            _plugin.CorrectedDataEvent += (mag, field, angle) => Print("corrected: mag {0}, field {1:0.###}, angle {2:0.###}", Values(mag), field, angle);
            _plugin.FlipGestureStatusEvent += status => Print("flip status: {0}", status);
            _plugin.OrientationDataStatusEvent += status => Print("orientation status: {0}", status);
            _plugin.HeadingAccuracyEvent += accuracy => Print("heading accuracy: {0:0.###}", accuracy);
            _plugin.StartStreamingEvent += start =>
            {
                Print("start streaming event: {0}", start);
                if (!start)
                {
                    _plugin.StartStreaming(false);
                }
            };
        }

        /// <summary>
        /// Prints each processed value labelled with the virtual sensor selected at its position.
        /// </summary>
        private static void PrintProcessedData(List<ProcessedData> processedData)
        {
            string[] names = _selected;
            StringBuilder line = new StringBuilder("data:");
            for (int i = 0; i < processedData.Count; i++)
            {
                ProcessedData data = processedData[i];
                string values = data.isFloatdata ? Values(data.DataInFloat) : (data.Data != null ? Values(data.Data) : Values(data.Data64));
                line.Append(i == 0 ? " " : " | ").Append(i < names.Length ? names[i] : "?").Append(' ').Append(values);
            }

            Print("{0}", line);
        }

        /// <summary>
        /// Formats any of the data holders the plug-in hands out, axis by axis.
        /// </summary>
        private static string Values<T>(BaseData<T> data)
        {
            Func<T, string> f = v => string.Format(CultureInfo.InvariantCulture, "{0:0.###}", v);
            if (data is Data<T> d)
            {
                return string.Format("X={0} Y={1} Z={2}", f(d.DataX), f(d.DataY), f(d.DataZ));
            }
            else if (data is EulerData<T> e)
            {
                return string.Format("H={0} P={1} R={2}", f(e.Heading), f(e.Pitch), f(e.Roll));
            }
            else if (data is QuaternionData<T> q)
            {
                return string.Format("W={0} X={1} Y={2} Z={3}", f(q.DataW), f(q.DataX), f(q.DataY), f(q.DataZ));
            }
            else if (data is DataList<T> list)
            {
                return f(list.GetData(0));
            }

            return "-";
        }

        private static void Print(string format, params object[] args)
        {
            _out.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
        }

        #endregion Events

        #region Commands

        /// <summary>
        /// Runs one command. A bad command or argument prints its usage; an exception from the
        /// plug-in prints its message. Either way the next command is read.
        /// </summary>
        private static void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string command = words[0].ToLowerInvariant();
            string rest = line.Substring(words[0].Length).Trim();
            try
            {
                Expect(_usage.ContainsKey(command));
                Run(command, words.Skip(1).ToArray(), rest);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Print("{0}", _usage.ContainsKey(command) ? "usage: " + _usage[command] : "commands: " + string.Join(", ", _usage.Keys));
            }
            catch (Exception ex)
            {
                Print("{0} failed: {1}", command, ex.GetBaseException().Message.Split('\n')[0]);
            }
        }

        /// <summary>
        /// Calls what a host's screen would call for the command.
        /// </summary>
        private static void Run(string command, string[] args, string rest)
        {
            int n = args.Length;
            switch (command)
            {
                case "init":
                    Expect(n == 2);
                    Print("init: {0}", _plugin.InitializeAlgoPlugin(args[0], Parse<DataSourceType>(args[1])));
                    break;
                case "name":
                    Print("name: {0}, display name: {1}", _plugin.Name, _plugin.DisplayName);
                    break;
                case "source":
                    Print("source: {0}", _plugin.GetDataSourceType());
                    break;
                case "import":
                    Import(args);
                    break;
                case "modes":
                    Print("modes: {0}; default: {1}", string.Join(", ", _plugin.GetAllModes()), _plugin.GetDefaultMode());
                    break;
                case "mode":
                    Expect(n > 0);
                    Print("mode {0}: {1}", rest, _plugin.SetMode(rest));
                    break;
                case "rate":
                    Print("rate: {0} Hz", _plugin.GetSampleRateForUI());
                    break;
                case "sensors":
                    Expect(n > 0);
                    PrintSensors(rest);
                    break;
                case "select":
                    Select(rest);
                    break;
                case "start":
                case "stop":
                    _plugin.StartStreaming(command == "start");
                    Print("streaming {0}", command == "start" ? "on" : "off");
                    break;
                case "accel":
                    Expect(n == 5);
                    _plugin.ConfigSensorSettings(new AccelConfig() { Mode = int.Parse(args[0]), LibraryDataRate = int.Parse(args[1]), SensorRange = int.Parse(args[2]), SensorSamplingRate = double.Parse(args[3]), SensorBandwidth = int.Parse(args[4]) });
                    Print("accel set, rate {0} Hz", _plugin.GetSampleRateForUI());
                    break;
                case "mag":
                    Expect(n == 3);
                    _plugin.ConfigSensorSettings(new MagConfig() { Mode = int.Parse(args[0]), LibraryDataRate = int.Parse(args[1]), SensorSamplingRate = double.Parse(args[2]) });
                    Print("mag set, rate {0} Hz", _plugin.GetSampleRateForUI());
                    break;
                case "log":
                    Log(args);
                    break;
                case "resetfilters":
                    _plugin.ResetPredefinedFilters();
                    Print("filters reset");
                    break;
                case "feature":
                    Expect(n == 1);
                    SupportedFeatures feature = Parse<SupportedFeatures>(args[0]);
                    Print("feature {0}: {1}", feature, _plugin.IsFeatureSupported(feature));
                    break;
                case "sic":
                    SoftIron(args);
                    break;
                case "flip":
                    Expect(n == 0 || n == 2);
                    if (n == 2)
                    {
                        _plugin.SetFlipGestureAngle(new FlipGesture() { FaceUpAngle = int.Parse(args[0]), FaceDownAngle = int.Parse(args[1]) });
                    }

                    FlipGesture flip = _plugin.GetFlipGestureAngle();
                    Print("flip: face up {0}, face down {1}", flip.FaceUpAngle, flip.FaceDownAngle);
                    break;
                case "resetcalib":
                    _plugin.ResetCalibrationStatus();
                    Print("calibration reset");
                    break;
                case "wait":
                    Expect(n == 1);
                    Thread.Sleep(int.Parse(args[0]));
                    break;
                default:
                    // The six fusion parameters, each a byte.
                    Expect(n == 1);
                    byte value = byte.Parse(args[0]);
                    _parameters[command](value);
                    Print("{0} set to {1}", command, value);
                    break;
            }
        }

        /// <summary>
        /// The path is every word before the last eight, so it may hold spaces.
        /// </summary>
        private static void Import(string[] args)
        {
            int n = args.Length;
            Expect(n >= 9);
            DataImportConfiguration config = new DataImportConfiguration()
            {
                FilePath = string.Join(" ", args.Take(n - 8)),
                DataLogSensorCombination = Parse<DataImportConfiguration.SensorCombination>(args[n - 8]),
                DataLogAccelUnit = Parse<DataImportConfiguration.AccelUnits>(args[n - 7]),
                DataLogGyroUnit = Parse<DataImportConfiguration.GyroUnits>(args[n - 6]),
                DataLogMagUnit = Parse<DataImportConfiguration.MagUnits>(args[n - 5]),
                AccelResolution = int.Parse(args[n - 4]),
                AccelSamplingFreq = double.Parse(args[n - 3]),
                MagSamplingFreq = double.Parse(args[n - 2]),
                GyroSamplingFreq = double.Parse(args[n - 1])
            };
            Print("import: {0}", _plugin.SetDataImportConfiguration(config));
        }

        /// <summary>
        /// Prints each virtual sensor of the mode with its units and their plotter ranges, its
        /// default unit, its axes and its channel count.
        /// </summary>
        private static void PrintSensors(string mode)
        {
            List<string> sensors = _plugin.GetVirtualSensors(mode);
            Dictionary<string, List<string>> details = _plugin.GetVirtualSensorDetails(mode);
            foreach (string sensor in sensors ?? new List<string>())
            {
                IEnumerable<string> units = details[sensor].Select(u => u + " [" + string.Join(", ", _plugin.GetPlotterRange(mode, sensor, u) ?? new List<long>()) + "]");
                Print("{0}: units {1}; default {2}; axes {3} ({4})", sensor, string.Join(", ", units), _plugin.GetDefaultUnit(sensor),
                      string.Join(" ", _plugin.GetListOfAxesNames(sensor) ?? new List<string>()), _plugin.GetChannelsCount(sensor));
            }

            Print("sensors: {0} in {1}", sensors == null ? 0 : sensors.Count, mode);
        }

        /// <summary>
        /// Pairs are separated by '|'; in each the unit is the last word and the name the words
        /// before it, as names hold spaces and units do not.
        /// </summary>
        private static void Select(string rest)
        {
            List<StreamingConfig> configs = new List<StreamingConfig>();
            foreach (string pair in rest.Split('|'))
            {
                string item = pair.Trim();
                int space = item.LastIndexOf(' ');
                Expect(space > 0);
                StreamingConfig config = new StreamingConfig() { _virtualSensor = item.Substring(0, space).Trim(), _dataUnit = item.Substring(space + 1) };

                // A host's screen offers only the pairs the plug-in lists; an unknown pair would
                // fail on every sample.
                List<string> units;
                Expect(_plugin.GetAllModes().Any(m => _plugin.GetVirtualSensorDetails(m).TryGetValue(config._virtualSensor, out units) && units.Contains(config._dataUnit)));
                configs.Add(config);
            }

            _selected = configs.Select(c => c._virtualSensor + " (" + c._dataUnit + ")").ToArray();
            Print("select: {0}", _plugin.SetStreamingConfig(configs));
        }

        /// <summary>
        /// As for import, the path is every word before the write mode.
        /// </summary>
        private static void Log(string[] args)
        {
            int n = args.Length;
            if (n == 1 && args[0] == "off")
            {
                Print("log off: {0}", _plugin.EnableLogging(false, string.Empty, 0));
                return;
            }

            bool session = n > 0 && args[n - 1] == "session";
            int modeIndex = session ? n - 2 : n - 1;
            Expect(modeIndex > 0 && (args[modeIndex] == "append" || args[modeIndex] == "overwrite"));
            Datalog.WriteMode mode = args[modeIndex] == "append" ? Datalog.WriteMode.Append : Datalog.WriteMode.OverWrite;
            string path = string.Join(" ", args.Take(modeIndex));
            Print("log {0}: {1}", path, _plugin.EnableLogging(true, path, (byte)mode, session));
        }

        /// <summary>
        /// Sets the soft iron matrix from nine values, row by row, if given, then prints it.
        /// </summary>
        private static void SoftIron(string[] args)
        {
            Expect(args.Length == 0 || args.Length == 9);
            if (args.Length == 9)
            {
                float[] m = args.Select(a => float.Parse(a)).ToArray();
                Func<int, Data<float>> row = r => new Data<float>() { DataX = m[r * 3], DataY = m[(r * 3) + 1], DataZ = m[(r * 3) + 2] };
                _plugin.SoftIronMatrix = new SoftIronMatrixData() { MatrixOne = row(0), MatrixTwo = row(1), MatrixThree = row(2) };
            }

            SoftIronMatrixData sic = _plugin.SoftIronMatrix;
            Print("sic: {0} | {1} | {2}", Values(sic.MatrixOne), Values(sic.MatrixTwo), Values(sic.MatrixThree));
        }

        /// <summary>
        /// A bad argument throws FormatException, as the parsers do, so that the usage is printed.
        /// </summary>
        private static void Expect(bool condition)
        {
            if (!condition)
            {
                throw new FormatException();
            }
        }

        private static T Parse<T>(string text) where T : struct
        {
            T value;
            Expect(Enum.TryParse(text, true, out value));
            return value;
        }

        #endregion Commands
    }
}
