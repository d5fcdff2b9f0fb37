using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlgoPluginInterface;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows.Forms;
using BSTUtil;


namespace AlgoPluginDataManager
{
    /// <summary>
    /// This class will be used to load configuration file and processing of each configuration.
    /// </summary>
    public class FileManager : DataManager
    {
       #region Private fields

        /// <summary>
        /// Degrees per radian (180/pi). Multiplying rad/s by it gives deg/s before the LSB scaling.
        /// </summary>
        private const double RPSTOLSB = 57.29578;
        /// <summary>
        /// Standard gravity in m/s^2, used to turn m/s^2 readings into g.
        /// </summary>
        private   const double GRAVITY = 9.80665;
        
        //Variable declration to store configuration date
        private DataImportConfiguration _dataImportConfiguration = new DataImportConfiguration();
        //varaible to handle file reading operation
        private StreamReader _fileHandler;
        //Lock held while _fileHandler is read, rewound, closed or replaced
        private readonly object _fileHandlerLock = new object();
        //List of sensor holder
        private List<Data<double>> _listOfSensorData ; 
        /// <summary>
        /// Logged fields may be separated by commas or semicolons, and both are handled the same
        /// way.
        /// </summary>
        char[] _delimiterChars ={ ',', ';'};
        
        /// Varibles to keep track of no. of sensors configured by user
        private byte _gyroRange, _accelRange = 2;
        /// <summary>
        /// Both factors stay 0 when the logged unit is Raw. The ConvertTo*Raw methods skip
        /// conversion in that case, so the zero factors are never applied.
        /// </summary>
        private double _accelConversionFactor,_gyroConversionFactor;
        private DataImportConfiguration.SensorCombination _sensorMode;
        private byte _numberOfSensors;
        /* refex expression to identify the valid content in the text file and remove the null / */
        private  string _format;
         /*Variable to store value on which row library */
        private int _lineNumber;
        /*Flag to keep the file reading thread running */
        private bool _dataCollectionStarted;
        private Thread _fileDataReadThread;
        private Data<double> _accelData = new Data<double>();
        private Data<double> _gyroData = new Data<double>();
        private Data<double> _magData = new Data<double>();
        private HighPrecisionTimer _timer = new HighPrecisionTimer();
        /* Flag to pause file reading while the settings are reinitialised */
        private bool _modeChanging = true;
        /* To calculate the Greatest common divisor */
        private double _loggedDataRateGcd;
        private SamplingRateConfig _accelStreamingConfig = new SamplingRateConfig();
        private SamplingRateConfig _magStreamingConfig = new SamplingRateConfig();
        private SamplingRateConfig _gyroStreamingConfig = new SamplingRateConfig();
        /* monotically increasing number given when timer tick happens */
        private int _frameNumber; 

        private ConcurrentQueue<Data<double>> _accelDataQueue = new ConcurrentQueue<Data<double>>();
        private ConcurrentQueue<Data<double>> _magDataQueue = new ConcurrentQueue<Data<double>>();
        private ConcurrentQueue<Data<double>> _gyroDataQueue = new ConcurrentQueue<Data<double>>();
        /// <summary>
        /// Replaced by a new instance on every timer frame.
        /// </summary>
        private RawDataConfig _sensorData;
        /* Flag to indicate whether end of the file has been reached */
        private bool _eofReached;
        #endregion

        #region constructor
       
        /// <summary> FileManager Constructor to initialise the necessary information to call the library method
        ///</summary>
        public FileManager(IAlgoPluginLib algoLib)
        {
            // The library object is stored before anything else so that streaming calls always
            // have a target.
            this.AlgoPluginLibObj = algoLib;

            /* Timer based on which the bytestream data downsampled/upsampled to library configured sampling rate will be given */
            _timer.TimerMode = Mode.FixedIntervalTimerEvent;
            // A 1 ms resolution lets LibraryCallingRate periods be kept close to their set value.
            _timer.TimerResolution = 1;
            _timer.Tick += Timer_Tick;

            /* Default values for file streaming mode */
            this.SupportedAsics = (byte)AlgoPluginInterface.SupportedAsics.ACCEL_GYRO_MAG;
            // These defaults stay in effect until the host overrides them. IsEqualSamplingRate
            // compares them against the logged rates.
            this.AccelSamplingFreq = 100;
            this.MagSamplingFreq = 25;
            this.GyroSamplingFreq = 100;
        }
        #endregion

        #region Interface Methods
        
        /// <summary>This event is used to notify that the supported sensors have been identified
        ///</summary>
        public override event SupportedAsicIdentified SupportedAsicUpdatedEvent;




        /// <summary>
        /// Loads a logged file: sets the unit factors and sensor list, validates the file, then
        /// opens it for the reader thread. Returns InvalidFile, FileLoaded, or NewFileAdded when a
        /// file was already open.
        /// </summary>
        public override DataImportConfiguration.FileLoadStatus SetDataImportConfiguration(DataImportConfiguration config)
        {
           
            _dataImportConfiguration = config;
            // A new list is built on each load, so sensors from an earlier configuration never
            // stay in the parse order.
            _listOfSensorData = new List<Data<double>>();
            // Each match is one group of three signed numbers after a delimiter. ParseData fills
            // one sensor per match, in list order.
            _format = @"([;,]+[-]*[0-9]*[.]*[0-9]+){3}"; //Data different for different sensor combianation may come so pattern should match
            
            /* conversion factor calculation for all mode i.e. Accel, gyro,combo) */

            this.AccelAsicResolution = _dataImportConfiguration.AccelResolution;
            // Fixed at 16 bits, whatever the logged configuration says.
            this.GyroAsicResolution = 16;

            /* AccelConversionFactor/ GyroConversionFactor = Asic Resolution(2^Asic Res) / Max Range supported */
            if (_dataImportConfiguration.DataLogAccelUnit != DataImportConfiguration.AccelUnits.Raw)
            {
                // Half the signed range divided by the g-range. For a 16-bit resolution at ±2 g:
                // 2^15/2 = 16384 LSB per g.
                _accelConversionFactor = Math.Pow(2, this._dataImportConfiguration.AccelResolution - 1) / _accelRange;
                if (_dataImportConfiguration.DataLogAccelUnit == DataImportConfiguration.AccelUnits.Graviy)
                {
                    // Dividing by 9.80665 turns the factor into LSB per m/s^2. Example:
                    // 16384/9.80665 ≈ 1670.7.
                    _accelConversionFactor = _accelConversionFactor / GRAVITY;
                }
            }

            if (_dataImportConfiguration.DataLogGyroUnit != DataImportConfiguration.GyroUnits.Raw)
            {
                // _gyroRange is never assigned here, so it is 0, which gives 2^15/2000 ≈ 16.384
                // LSB per deg/s.
                _gyroConversionFactor = Math.Pow(2, 15 + _gyroRange) / 2000;
                if (_dataImportConfiguration.DataLogGyroUnit == DataImportConfiguration.GyroUnits.Radians)
                {
                    // For rad/s input: 16.384 × 57.29578 ≈ 938.7 LSB per rad/s.
                    _gyroConversionFactor = _gyroConversionFactor * RPSTOLSB;
                }
            }
            //Depending on Mode, number of reference of sensor to be given to library
            if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelMag)
            {
                // List order sets which regex match fills which sensor. For this combination the
                // order is accel, then mag.
                _listOfSensorData.Add(_accelData);
                _listOfSensorData.Add(_magData);
                _numberOfSensors = 2;
                this.SupportedAsics = (byte)AlgoPluginInterface.SupportedAsics.ACCEL_MAG;
            }
            else if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyro)
            {
                _listOfSensorData.Add(_accelData);
                _listOfSensorData.Add(_gyroData);
                _numberOfSensors = 2;
                this.SupportedAsics = (byte)AlgoPluginInterface.SupportedAsics.ACCEL_GYRO;
            }
            else
            {
                // Every combination that is neither AccelMag nor AccelGyro is treated as three
                // sensors, ordered accel, mag, gyro.
                _listOfSensorData.Add(_accelData);
                _listOfSensorData.Add(_magData);
                _listOfSensorData.Add(_gyroData);
                _numberOfSensors = 3;
                this.SupportedAsics = (byte)AlgoPluginInterface.SupportedAsics.ACCEL_GYRO_MAG;
            }

            // Validation relies on _format and _numberOfSensors, so it must run after both are set
            // above.
            DataImportConfiguration.FileLoadStatus retValue = ValidateFile();
            if (retValue != DataImportConfiguration.FileLoadStatus.InvalidFile)
            {
                // A handle that is still open means a file was loaded before. It is closed and
                // replaced, and the queues and rates are reset below.
                if (this._fileHandler != null)
                {
                    retValue = DataImportConfiguration.FileLoadStatus.NewFileAdded;
                    lock (_fileHandlerLock)
                    {
                        this._fileHandler.Close();
                        this._fileHandler = null;
                    }
                }

                this._fileHandler = new StreamReader(config.FilePath);
                

                // Invoked without a null check, so a subscriber must be attached before any file
                // is loaded.
                this.SupportedAsicUpdatedEvent(); /* Updates the board leader and the crossaxes panel controls of the sensor configuration panel */

                if (retValue == DataImportConfiguration.FileLoadStatus.NewFileAdded)
                {
                    // Only a replacement file is rewound and re-timed here. A first load relies on
                    // ModeSettings to do this.
                    ReinitializeSettings();
                }

                // The reader thread keeps running across file changes, reading from whatever
                // _fileHandler holds. It is created again if an exception has ended it.
                if (_fileDataReadThread == null || !_fileDataReadThread.IsAlive)
                {
                    CreateThread();
                }
               
                return retValue;
            }

            return DataImportConfiguration.FileLoadStatus.InvalidFile;
        }
       
        /// <summary> This method is used to clean the object referened inside this class
       ///</summary>
        public override void Dispose()
        {
            // Clearing _dataCollectionStarted and setting _modeChanging lets the reader thread
            // leave both its loops, even before it has reached the end of the file. The file is
            // closed, so its handle is released.
            _dataCollectionStarted = false;
            _modeChanging = true;
            lock (_fileHandlerLock)
            {
                if (_fileHandler != null)
                {
                    _fileHandler.Close();
                }

                _fileHandler = null;
            }
            _timer.TimerStop();
            _timer.Dispose();
        }

    
        /// <summary> This method is used to set delay time interval for streaming data to library.
        /// Assigning field _sensorMode
       ///</summary>
        public override void ModeSettings(byte mode)
        {
      
            // The timer period is the library calling interval. UpdateSampleNumber divides by the
            // same value.
            _timer.TimePeriod = LibraryCallingRate;
            switch (mode)
            {
                // Mode 0 and mode 1 both map to AccelMag.
                case 0:
                    _sensorMode = DataImportConfiguration.SensorCombination.AccelMag;
                    break;

                case 1:
                    _sensorMode = DataImportConfiguration.SensorCombination.AccelMag;
                    break;

                case 2:
                    _sensorMode = DataImportConfiguration.SensorCombination.AccelGyro;
                    break;

                case 3:
                    _sensorMode = DataImportConfiguration.SensorCombination.Combination;
                    break;

                // Modes 4 to 6 all feed all three sensors.
                case 4:
                case 5:
                case 6:
                    _sensorMode = DataImportConfiguration.SensorCombination.Combination;
                    break;
            }

            // The queues are reset and the file is rewound so that the new mode starts from the
            // first line.
            ReinitializeSettings();
        }
                /// <summary> 
        /// This function starts or stops the timer used to stream the file data. 
        /// <param name="start"/> true to start streaming, false to stop
        /// <param name="newSession"/> Not in use
        /// </summary>
        protected override void SetStreamingStatus(bool start,bool newSession = false)  
        {
            
            if (start)
            {
                // Frame counting restarts so that the first tick's modulo checks line up with
                // frame 1.
                _frameNumber = 0;
                _timer.TimerStart();
            }
            else
            {
                _timer.TimerStop();
            }
        }

        /// <summary>
        /// Runs on the reader thread. It keeps reading lines into the sensor queues until EOF, and
        /// pauses whenever a settings change is in progress.
        /// </summary>
        protected override void DataProcessing() 
        {
            try
            {
                while (_dataCollectionStarted)
                {
                    Thread.Sleep(1);
                    // Stops at EOF until RestartFileCollection clears the flag. That happens when
                    // the timer finds the queues empty and calls ReinitializeSettings.
                    while (!_modeChanging && !_eofReached)
                    {
                        string line = string.Empty;
                        lock (_fileHandlerLock)
                        {
                            if (_fileHandler != null)
                            {
                                line = _fileHandler.ReadLine();
                            }
                        }
                        if (line != null)
                        {
                            // All whitespace is removed, so "1, 2, 3" parses the same as "1,2,3".
                            line = Regex.Replace(line, @"\s+", string.Empty);

                            /* String replace function to add zeros if the file contents has empty data field */
                            if (line.Contains(";;;") || line.Contains(",,,"))
                            {
                                var strBuilder = new StringBuilder(line);

                                // Three delimiters in a row mean a sensor with no values. Writing
                                // zeros keeps later sensor groups in their regex positions.
                                // Example: "a,,,b" becomes "a,0,0,0,b".
                                strBuilder.Replace(",,,", ",0,0,0");
                                strBuilder.Replace(";;;", ";0;0;0");

                                line = Convert.ToString(strBuilder);
                            }

                            //Split single line as per format
                            MatchCollection match = Regex.Matches(line, _format);
                            // Lines with fewer groups than configured sensors (headers, partial
                            // rows) are skipped and do not advance _lineNumber.
                            if (match.Count >= _numberOfSensors)
                            {
                                _lineNumber++;
                                ParseData(match);
                            }
                        }
                        else
                        {
                            // A null ReadLine marks the end of the file. A missing handle gives an
                            // empty line, which never matches, so the loop spins without setting
                            // EOF.
                            _eofReached = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any parse exception (for example a failing double.Parse) ends the reader thread.
                // LoadFile starts a new one with the next file.
                BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo,  "Exception in Algo plugin offline data processing \n" + e.Message);
            }
        }

        #endregion
        #region private methods
        private void UpdateSampleNumber()
        {
            // Integer division. Example: a 10 ms library interval at a 10 ms calling rate gives 1,
            // so data is fed on every tick. A result of 0 would make the modulo in FrameData
            // throw.
            _accelStreamingConfig.LibrarySampleNumber = _accelStreamingConfig.LibrarySamplingRate / LibraryCallingRate;                
            _magStreamingConfig.LibrarySampleNumber = _magStreamingConfig.LibrarySamplingRate / LibraryCallingRate;            
            _gyroStreamingConfig.LibrarySampleNumber = _gyroStreamingConfig.LibrarySamplingRate / LibraryCallingRate;
        }

        /// <summary> This function is to set  the file pointer to the first line as the algo has
        /// to suport restart of the file.
        ///</summary>
        private void RestartFileCollection()
        {
            // The file is rewound first, so that no line read before the reset lands in the new
            // queues.
            RewindFile();
            // The queues are replaced rather than drained. This discards any samples still waiting
            // from the previous pass.
            _accelDataQueue = new ConcurrentQueue<Data<double>>();
            _magDataQueue = new ConcurrentQueue<Data<double>>();
            _gyroDataQueue = new ConcurrentQueue<Data<double>>();

            _lineNumber = 0;
            _frameNumber = 0;
            _eofReached = false;
        }

        /// <summary> This function is called to create a thread and start it to read the file
        ///</summary>
        private void CreateThread()
        {
            // The thread is foreground, so it keeps the process alive until Dispose clears
            // _dataCollectionStarted.
            _fileDataReadThread = new Thread(new ThreadStart(DataProcessing));
            _fileDataReadThread.Name = "File data thread";
            // Set before Start so the thread's outer loop sees true on its first check.
            _dataCollectionStarted = true;
            _fileDataReadThread.Start();
        }


        /// <summary> This function is used to convert logged Accel Data to Raw Data.
        ///</summary>
        private void ConvertToAccelRaw()
        {
            if (_dataImportConfiguration.DataLogAccelUnit != DataImportConfiguration.AccelUnits.Raw)
            {
                // The result is rounded to whole LSB, half away from zero. Example: 0.5 g × 16384
                // = 8192.
                _accelData.DataX = (int)Math.Round(_accelData.DataX * _accelConversionFactor, MidpointRounding.AwayFromZero);
                _accelData.DataY = (int)Math.Round(_accelData.DataY * _accelConversionFactor, MidpointRounding.AwayFromZero);
                _accelData.DataZ = (int)Math.Round(_accelData.DataZ * _accelConversionFactor, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary> This function is used to convert logged Mag Data to Raw Data.
        ///</summary>
        private void ConvertToMagRaw()
        {
            if (_dataImportConfiguration.DataLogMagUnit != DataImportConfiguration.MagUnits.Raw)
            {
                // Non-raw mag values are scaled by 16 per unit. Example: 30.5 becomes 488.
                _magData.DataX = (int)Math.Round(_magData.DataX * 16, MidpointRounding.AwayFromZero);
                _magData.DataY = (int)Math.Round(_magData.DataY * 16, MidpointRounding.AwayFromZero);
                _magData.DataZ = (int)Math.Round(_magData.DataZ * 16, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary> This function is used to convert logged Gyro Data to Raw Data.
        ///</summary>
        private void ConvertToGyroRaw()
        {
            if (_dataImportConfiguration.DataLogGyroUnit != DataImportConfiguration.GyroUnits.Raw)
            {
                _gyroData.DataX = (int)Math.Round(_gyroData.DataX * _gyroConversionFactor, MidpointRounding.AwayFromZero);
                _gyroData.DataY = (int)Math.Round(_gyroData.DataY * _gyroConversionFactor, MidpointRounding.AwayFromZero);
                _gyroData.DataZ = (int)Math.Round(_gyroData.DataZ * _gyroConversionFactor, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary> Validating Each line of selected Datafile
        ///</summary>
        private DataImportConfiguration.FileLoadStatus ValidateFile()
        {
            // Uses a separate reader, so validation never moves the position of the streaming
            // handle.
            StreamReader validFieHandler = null;
            bool isValidFile = false;

            String line = String.Empty;
            try
            {
               // A file locked by another process raises an IOException. The user is told, and the
               // file is reported as invalid.
               validFieHandler = new StreamReader(this._dataImportConfiguration.FilePath);
            }
            catch (System.IO.IOException)
            {
               validFieHandler = null;
               MessageBox.Show("The selected file is already in use.\nPlease close it and try again.", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
               return DataImportConfiguration.FileLoadStatus.InvalidFile;
            }


            // The file counts as valid as soon as one line has enough three-value groups. An empty
            // file, or one with no such line, is rejected.
            while (line != null)
            {
                line = validFieHandler.ReadLine();
                if (line != null)
                {
                    line = Regex.Replace(line, @"\s+", string.Empty);

                    // Applies the same empty-field padding as DataProcessing, so validation
                    // accepts exactly the lines the reader would parse.
                    if (line.Contains(";;;") || line.Contains(",,,"))
                    {
                        var strBuilder = new StringBuilder(line);

                        strBuilder.Replace(",,,", ",0,0,0");
                        strBuilder.Replace(";;;", ";0;0;0");

                        line = Convert.ToString(strBuilder);
                    }

                    MatchCollection match = Regex.Matches(line, _format);
                    if (match.Count >= _numberOfSensors)
                    {
                        isValidFile = true;
                        break;
                    }

                }
            }
            validFieHandler.Close();
            validFieHandler = null;
            if (isValidFile)
            { return DataImportConfiguration.FileLoadStatus.FileLoaded; }

            MessageBox.Show("Please select a valid file.", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

            return DataImportConfiguration.FileLoadStatus.InvalidFile;
        }

        /// <summary>
        /// While _modeChanging is true the reader loop pauses. It is cleared only after the rates
        /// and sample numbers are consistent again.
        /// </summary>
        private void ReinitializeSettings()
        {
            _modeChanging = true;
            RestartFileCollection();
            // Must run before UpdateSampleNumber, which reads the LibrarySamplingRate values set
            // here.
            IsEqualSamplingRate();
            UpdateSampleNumber();
            _modeChanging = false;

        }
        /// <summary> This function is using to determine whether the sampling rate is equal/ uplsampling/ downsampling 
        /// for each sensor and sets the down sampling criteria.
        ///</summary>
        private void IsEqualSamplingRate()
        {
            _accelStreamingConfig.LibrarySamplingFreq = AccelSamplingFreq;
            _accelStreamingConfig.LoggedSamplingFreq = _dataImportConfiguration.AccelSamplingFreq;

            _magStreamingConfig.LibrarySamplingFreq = MagSamplingFreq;
            _magStreamingConfig.LoggedSamplingFreq = _dataImportConfiguration.MagSamplingFreq;

            _gyroStreamingConfig.LibrarySamplingFreq = GyroSamplingFreq;
            _gyroStreamingConfig.LoggedSamplingFreq = _dataImportConfiguration.GyroSamplingFreq;

            // Non-short-circuit '|' evaluates both comparisons, which gives the same result as
            // '||' here.
            if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyro 
              | _dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyroMag)
            {
                // Gyro and mag are configured only when their combination is logged. Otherwise
                // their old configuration stays in place.
                SetSamplingConfiguration(ref _gyroStreamingConfig,DownSamplingCriteria.First);
            }

            if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelMag 
              | _dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyroMag)
            {
                SetSamplingConfiguration(ref _magStreamingConfig,DownSamplingCriteria.First);
            }

            SetSamplingConfiguration(ref _accelStreamingConfig,DownSamplingCriteria.First);
            // Must follow the configuration of each sensor, because it uses the LoggedSamplingRate
            // values computed there.
            InitialiseLoggedFileConstants();
        }

       private void InitialiseLoggedFileConstants()
        {
             /* Calculating GCD is mandatory to avoid data loss. 
             * Consider the scenario where the logged files are 800Hz, 800Hz & 400Hz. To calculate the sample no. 
             * it is essential to reduce all log files sampling rtae to the lowest possible i.e. 400Hz. Should not 
             * reduce to 100Hz which will cause data loss. */
            if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyroMag)
            {
                // The GCD of the logged sample intervals (ms) is the tick that all sensors' lines
                // share.
                _loggedDataRateGcd = Streaming.CalculateGCD(_accelStreamingConfig.LoggedSamplingRate, Streaming.CalculateGCD(_magStreamingConfig.LoggedSamplingRate, _gyroStreamingConfig.LoggedSamplingRate));
                 
                /* Sampling no is calculate on the basis of GCD. If the log configuration is 800Hz, 800Hz, & 400Hz then 
                * Accel Sampling No = (1/800)/(1/400) = 0.5. The mag and Gyro files have to be read 2 times to avoid the gab where data 
                * is not fed to the library. */
                _magStreamingConfig.LoggedSampleNo = (int)(_magStreamingConfig.LoggedSamplingRate / _loggedDataRateGcd);
                _gyroStreamingConfig.LoggedSampleNo = (int)(_gyroStreamingConfig.LoggedSamplingRate / _loggedDataRateGcd);
            }
            else if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelMag)
            {
                _loggedDataRateGcd = Streaming.CalculateGCD(_accelStreamingConfig.LoggedSamplingRate, _magStreamingConfig.LoggedSamplingRate);
                _magStreamingConfig.LoggedSampleNo = (int)(_magStreamingConfig.LoggedSamplingRate / _loggedDataRateGcd);
            }
            else if (_dataImportConfiguration.DataLogSensorCombination == DataImportConfiguration.SensorCombination.AccelGyro)
            {
                _loggedDataRateGcd = Streaming.CalculateGCD(_accelStreamingConfig.LoggedSamplingRate, _gyroStreamingConfig.LoggedSamplingRate);
                _gyroStreamingConfig.LoggedSampleNo = (int)(_gyroStreamingConfig.LoggedSamplingRate / _loggedDataRateGcd);   
            }

            // Accel is present in every combination, so its sample number is always updated.
            _accelStreamingConfig.LoggedSampleNo = (int)(_accelStreamingConfig.LoggedSamplingRate / _loggedDataRateGcd);
        }

        private void SetSamplingConfiguration(ref SamplingRateConfig config,DownSamplingCriteria criteria )
        {
            // Counters and frames are reset so that no partial frame from the previous rate leaks
            // into the new one.
            config.ActiveDownSampleNo = 0;
            config.ActiveUpsamplingNo = 0;
            config.DownSampleDataPosition = 0;
            config.Frame = null;
            config.FrameLength = 0;

            // Floating point division, giving the interval in ms. Example: 100 Hz gives 10 ms, 25
            // Hz gives 40 ms.
            double DLLSamplingInterval = 1000 / config.LibrarySamplingFreq;
            double FileSamplingInterval = 1000 / config.LoggedSamplingFreq;

            // Truncated to whole ms. Example: 30 Hz gives 33.33, which becomes 33.
            config.LibrarySamplingRate = (int)DLLSamplingInterval;
            config.LoggedSamplingRate = FileSamplingInterval;

            if (config.LibrarySamplingFreq == config.LoggedSamplingFreq)
            {
                config.IsEqualSamplingRate = true;
            }
            else
            {
                config.IsEqualSamplingRate = false;

                // Checking for down sampling
                if (config.LibrarySamplingFreq < config.LoggedSamplingFreq)
                {
                    config.IsUpSamplingRequired = false;
                    // Logged samples per library sample. Example: 400 Hz logged and 100 Hz library
                    // gives 10/2.5 = 4.
                    config.FrameLength = (int)Math.Round(DLLSamplingInterval / FileSamplingInterval);
                    config.Frame = new Data<double>[config.FrameLength];

                    config.DownSamplingCriteria = criteria;
                    if (criteria == DownSamplingCriteria.First)
                    {
                        config.DownSampleDataPosition = 0;
                    }
                    else if (criteria == DownSamplingCriteria.Last)
                    {
                        // The Avg criterion sets no position, so it behaves like First.
                        config.DownSampleDataPosition = config.FrameLength - 1;
                    }
                    else if (criteria == DownSamplingCriteria.Median)
                    {
                        // Example: a frame length of 4 gives position 2.
                        config.DownSampleDataPosition = (config.FrameLength / 2);
                    }
                }
                else //For the case when upsampling is required
                {
                    config.IsUpSamplingRequired = true;
                    // Library ticks per logged sample. Example: 25 Hz logged and 100 Hz library
                    // gives 40/10 = 4 repeats.
                    config.FrameLength = (int)Math.Round(FileSamplingInterval / DLLSamplingInterval);

                    config.UpSampledData = new AlgoPluginInterface.Data<double>();
                }
            }
         }

        
         /// <summary> This function used to parse the input data line read from the file based on the format defined
         /// The regx expression format will be changed depends upon the sensor combination user has opted to select
         ///</summary>
        private void ParseData(MatchCollection match)
        {
            
            // A byte index is enough, because at most three sensors are filled.
            byte i = 0;
            
            if (match != null)
            {
                foreach (Group item in match)
                {
                    // Extra groups beyond the configured sensors are ignored, so wider logs still
                    // load.
                    if (i == _numberOfSensors) //To escape the over than configured no. of sensor data availability
                        break;
                
                    String val = item.ToString();
                
                    val = val.TrimStart(_delimiterChars);
                    String[] splitValue = new String[3];
                
                    splitValue = val.Split(_delimiterChars);
                    double[] fVal;
                    // The log's decimal point is a dot on every machine, so parsing uses the
                    // invariant culture. A value that fails to parse throws, and that exception
                    // ends the reader thread.
                    fVal = Array.ConvertAll(splitValue, value => double.Parse(value, CultureInfo.InvariantCulture));
                
                    // Each match has exactly three numbers, because the regex has three
                    // repetitions. This makes indices 0 to 2 always present.
                    _listOfSensorData[i].DataX = fVal[0];
                    _listOfSensorData[i].DataY = fVal[1];
                    _listOfSensorData[i].DataZ = fVal[2];
                
                    i++;
                }
                /* Convert to Raw data for Accel, Mag and Gyro data  */
                ConvertToAccelRaw();
                // Mag and gyro are converted even when they are not in the list. Their objects
                // then keep zeros or earlier values.
                ConvertToMagRaw();
                ConvertToGyroRaw();
            }
            
            // Accel is always buffered. Mag and gyro are buffered only when the current mode uses
            // them.
            DataToBuffer(ref _accelStreamingConfig, ref _accelDataQueue,_accelData);

            if (_sensorMode == DataImportConfiguration.SensorCombination.AccelMag
              | this._sensorMode == DataImportConfiguration.SensorCombination.Combination)
            {
                DataToBuffer(ref _magStreamingConfig, ref _magDataQueue, _magData);
            }
            if (_sensorMode == DataImportConfiguration.SensorCombination.AccelGyro 
              | _sensorMode == DataImportConfiguration.SensorCombination.Combination)
            {
                DataToBuffer(ref _gyroStreamingConfig, ref _gyroDataQueue, _gyroData);
            }
        }
        
        private void DataToBuffer (ref SamplingRateConfig config, ref ConcurrentQueue<Data<double>> dataQueue, Data<double> asicData)
        {
            // Only every LoggedSampleNo-th parsed line is buffered. This aligns sensors logged at
            // different rates to their own timing.
            if (_lineNumber % config.LoggedSampleNo == 0) 
            {
                /* Enqueue the logged data to the queue as no downsampling & upsampling is required */
                if (config.IsEqualSamplingRate) 
                {
                    Data<double> readData = new AlgoPluginInterface.Data<double>();
                    // Values are truncated to whole numbers for the equal-rate and upsampling
                    // paths. The downsampling path keeps the fractions.
                    readData.DataX = (int)asicData.DataX;
                    readData.DataY = (int)asicData.DataY;
                    readData.DataZ = (int)asicData.DataZ;
                    dataQueue.Enqueue(readData);
                }
                else
                {
                    /* Add the data to a downsampling frame till the frame is complete as per sampling rate and then push the downsampled
                     * data to the queue, taking the selected downsampling criteria into account. */
                    if (config.IsUpSamplingRequired == false)
                    {
                        // Frame slots are allocated lazily and then reused, so a copy is taken
                        // before enqueueing.
                        if (config.Frame[config.ActiveDownSampleNo] == null)
                        {
                            config.Frame[config.ActiveDownSampleNo] = new AlgoPluginInterface.Data<double>();
                        }

                        config.Frame[config.ActiveDownSampleNo].DataX = asicData.DataX;
                        config.Frame[config.ActiveDownSampleNo].DataY = asicData.DataY;
                        config.Frame[config.ActiveDownSampleNo].DataZ = asicData.DataZ;
                        config.ActiveDownSampleNo++;

                        // Exactly one sample is emitted per full frame, taken from
                        // DownSampleDataPosition. Example: with a length of 4 and First, samples
                        // 1, 5, 9 and so on are sent.
                        if (config.ActiveDownSampleNo == config.FrameLength)
                        {
                            Data<double> readData = new AlgoPluginInterface.Data<double>();
                            readData.DataX = config.Frame[config.DownSampleDataPosition].DataX;
                            readData.DataY = config.Frame[config.DownSampleDataPosition].DataY;
                            readData.DataZ = config.Frame[config.DownSampleDataPosition].DataZ;
                            dataQueue.Enqueue(readData);

                            config.ActiveDownSampleNo = 0;
                        }
                    }
                    else
                    {
                        // When upsampling, each logged sample is queued once. FrameData repeats it
                        // FrameLength times.
                        Data<double> readData = new AlgoPluginInterface.Data<double>();
                        readData.DataX =(int) asicData.DataX;
                        readData.DataY =(int) asicData.DataY;
                        readData.DataZ = (int) asicData.DataZ;
                        dataQueue.Enqueue(readData);
                    }
                }
            }
        }

        /// <summary> This method is the callback function for the streaming timer.
        /// <param name="sender"/> the source of the event
        /// <param name="e"/> Not in use
        ///</summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try 
            {
                // Exceptions are caught so that a failure on a single tick does not stop the timer
                // callback.
                AssignData();
            }
            catch (Exception er) 
            {
                System.Console.WriteLine("Error on timer thread of file streaming. The exception is " + er.Message);
                BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Error on timer thread of file streaming. The exception is \n" + er.Message);
            }
        }
       
        
        /// <summary> This method is used to prepare the array to be sent to library 
        ///</summary>
        private void AssignData()
        {
           
            try 
            {
                // Empty queues mean the file is used up (or not yet read). Streaming is then
                // stopped and the file is rewound for the next run.
                if (_accelDataQueue.Count != 0 || _magDataQueue.Count != 0 || _gyroDataQueue.Count != 0) 
                {
                    RawDataConfig sensorData = FrameData();
                    
                
                    // When a sensor's queue was empty, FrameData leaves that slot null. The
                    // previous values of that sensor are kept and sent again.
                    if (sensorData.AccelData != null || sensorData.MagData != null || sensorData.GyroData != null)
                    {
                        if (sensorData.AccelData != null)
                        {
                            AccelData.DataX = (int)sensorData.AccelData.DataX;
                            AccelData.DataY = (int)sensorData.AccelData.DataY;
                            AccelData.DataZ = (int)sensorData.AccelData.DataZ;                    
                        }   
       
                        if (sensorData.MagData != null)
                        {
                            MagData.DataX = (int)sensorData.MagData.DataX;
                            MagData.DataY = (int)sensorData.MagData.DataY;
                            MagData.DataZ = (int)sensorData.MagData.DataZ;
                        }
                    
                        if (sensorData.GyroData != null)
                        {
                            GyroData.DataX = (int) sensorData.GyroData.DataX;
                            GyroData.DataY = (int) sensorData.GyroData.DataY;
                            GyroData.DataZ = (int)sensorData.GyroData.DataZ;
                        }
                    
                        // All three sensors are always set. Unused sensors carry the zeros from
                        // FrameData.
                        RawData.SetData(ACCEL, AccelData);
                        RawData.SetData(MAG, MagData);
                        RawData.SetData(GYRO, GyroData);

                        StreamingDataToLib();
                                            
                    }
                }
                else 
                {            
                    AlgoPluginLibObj.ResetCalibrationStatus();
                    AlgoPluginLibObj.StopStreaming();
                    ReinitializeSettings();
                      
                     
                }
            }
            catch (Exception e)
            {
                BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Exception while feeding data to library \n" + e.Message);
            }
        }

        /// <summary> This function is used to frame data.
        /// It uses upsampling/downsampling and timer counter to calculate the number of skips required.
        ///</summary>
        private RawDataConfig FrameData()
        {
            
            // A fresh object is needed on each tick, because FrameData may set its slots to null
            // or replace them with dequeued instances.
            _sensorData = new RawDataConfig();
            // Incremented before framing, so the first tick is frame 1.
            _frameNumber++;
            FrameData(ref _accelStreamingConfig, ref _accelDataQueue, ref _sensorData.AccelData);
            
            /* If the mode is accel gyro, then the mag data should not be added to ensure mag won't break */
            if (_sensorMode == DataImportConfiguration.SensorCombination.AccelMag  | _sensorMode == DataImportConfiguration.SensorCombination.Combination)
            {
                 FrameData(ref _magStreamingConfig, ref _magDataQueue, ref _sensorData.MagData); 
            }
            else//   For BMI Accel & Gyro Combo        
            {
                // Zeros are written into the new object so that an unused sensor is always sent as
                // a zero vector.
                _sensorData.MagData.DataX = 0;
                _sensorData.MagData.DataY = 0;
                _sensorData.MagData.DataZ = 0;
            
            }

            /* If the mode is accel mag, then the gyro data should not be added to ensure gyro resource is not busy */
            if (_sensorMode == DataImportConfiguration.SensorCombination.AccelGyro  | this._sensorMode == DataImportConfiguration.SensorCombination.Combination)
            {
                    FrameData(ref _gyroStreamingConfig, ref _gyroDataQueue, ref _sensorData.GyroData); 
            }
            else                      //For BMI ACcel & Mag Combo       
            {
                    _sensorData.GyroData.DataX = 0;
                    _sensorData.GyroData.DataY = 0;
                    _sensorData.GyroData.DataZ = 0;
            
            }
            return _sensorData;
        }


        private void FrameData(ref SamplingRateConfig config, ref ConcurrentQueue<Data<double>> dataQueue, ref Data<double> data)
        {
            
            // A sensor is fed only on ticks that are a multiple of its library sample number. On
            // the other ticks it gets zeros.
            if (_frameNumber % config.LibrarySampleNumber == 0)
            {
                if (config.IsUpSamplingRequired && config.IsEqualSamplingRate == false)
                {
                    if (config.ActiveUpsamplingNo == 0)
                    {
                        // A new logged sample is taken only at the start of each repeat cycle. It
                        // is then reused for FrameLength ticks.
                        dataQueue.TryDequeue(out config.UpSampledData);
                    }
                    
                    if (config.UpSampledData != null)
                    {
                        data.DataX = config.UpSampledData.DataX;
                        data.DataY = config.UpSampledData.DataY;
                        data.DataZ = config.UpSampledData.DataZ;
                        
                        config.ActiveUpsamplingNo++;
                        
                        if (config.ActiveUpsamplingNo == config.FrameLength)
                        {
                            config.ActiveUpsamplingNo = 0;
                        }
                    }
                    else
                    {
                        // When the queue is empty, the slot is set to null so AssignData keeps
                        // that sensor's previous values.
                        data = null;
                    }
                }
                else //Normal sampling or down sampling
                {
                    // When the queue is empty, TryDequeue sets the slot to null.
                    dataQueue.TryDequeue(out data);
                }
            }
            else
            {
                data.DataX = 0;
                data.DataY = 0;
                data.DataZ = 0;
            
            }
        }
        /// <summary> This function sets the file handler back to the beginning of the file
        ///</summary>
        private void RewindFile()
        {
            if (_fileHandler != null)
            {
                 // Holds the reader lock while the buffer is discarded and the stream is seeked.
                 // Without the discard, buffered lines from the old position would still be
                 // returned.
                 lock (_fileHandlerLock)
                {
                    _fileHandler.DiscardBufferedData();
                    _fileHandler.BaseStream.Seek(0, SeekOrigin.Begin);
                    Thread.Sleep(10);
                   
                }
            }
        }
        #endregion

        /// <summary>
        /// A mutable struct, so callers pass it by ref. A copy would lose the counter updates.
        /// </summary>
        private struct SamplingRateConfig
        {
            #region properties
            /// Variables to keep track of logged and library sampling frequency
            public double LibrarySamplingFreq { get; set; }
            public double LoggedSamplingFreq { get; set; }

            /// Resolution of sampling rate calculated based on the library sampling frequency
            public int LibrarySamplingRate { get; set; }

            /// Resoltion of sampling rate calculated based on the logged sampling frequency
            public double LoggedSamplingRate { get; set; }

            /// The no. of samples
            public int FrameLength { get; set; }

            /// Flag to indicate if the library & logged sampling frequency is equal
            public bool IsEqualSamplingRate { get; set; }

            /// Flag to indicate if upsampling is required. Used only if there is a mismatch between LoggedSamplingRate and LibrarySamplingRate
            public bool IsUpSamplingRequired { get; set; }

            /// The number of sample required to be collected before sending to library
            public int ActiveDownSampleNo { get; set; }

            public int LoggedSampleNo { get; set; }

            /// <summary>
            /// A field rather than a property, so that it can be passed as an out argument to
            /// TryDequeue.
            /// </summary>
            public Data<Double> UpSampledData;

            public Data<double>[] Frame { get; set; }

            public int DownSampleDataPosition { get; set; }

            public DownSamplingCriteria DownSamplingCriteria { get; set; }

            public int ActiveUpsamplingNo { get; set; }

            public int LibrarySampleNumber { get; set; }

           #endregion
        }

        /// <summary>
        /// Holds one tick's output per sensor. A null field means no new data for that sensor.
        /// </summary>
        private class RawDataConfig
        {
            /// Accel Data reference
            public Data<double> AccelData = new Data<double>();

            /// Gyro Data reference
            public Data<double> GyroData = new Data<double>();
            
            /// Mag Data reference
            public Data<double> MagData = new Data<double>();
        }

        /// <summary>
        /// Avg is declared, but SetSamplingConfiguration gives it no position, so it leaves
        /// position 0.
        /// </summary>
        private enum  DownSamplingCriteria
        {
            First =0,
            Last =1,
            Median =2,
            Avg =3
        }
       
    }
}
