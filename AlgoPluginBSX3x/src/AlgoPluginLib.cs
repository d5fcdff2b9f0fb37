/*
 * Connects the host application to a sensor-fusion library through ManagedApiWrapper. A
 * DataManager, chosen by data source in InitializeAlgoPlugin, supplies raw accel, mag and gyro
 * samples. SendRawData passes each sample to the library, reads back the configured outputs and
 * raises them to subscribers through events. Setup has an order: InitializeAlgoPlugin creates the
 * DataManager and initialises the library, SetMode picks sampling settings and an operation mode,
 * and SetStreamingConfig decides which outputs SendRawData reads for each sample.
 * _listStreamingConfig and _selectedVirtualSensors are parallel lists that are rebuilt together
 * and read together under one lock. For a Shuttle source a worker thread, gated by _manualEvent,
 * repeatedly drives the DataManager's streaming processing, and the settings setters flag
 * _logSettingsHeader so that LogData writes a settings header before its next row.
 */
namespace AlgoPluginBSX3x
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml.Linq;
    using AlgoPluginDataManager;
    using AlgoPluginInterface;
    using AlgoPluginInterface.PluginUtil;
    using BSTUtil;
    using BSTAsics;

    public class AlgoPluginLib : IAlgoPlugin, IAlgoPluginLib
    {
        #region PrivateDataMembers

        // Magneto plot
        private const double IIRCOEFF = 0.96f;

        // Filter states of the magnetic field and the angle, kept across samples
        private double _magneticFieldIIR, _angleIIR;

        /// <summary>
        /// Each plug-in instance has its own event, which parks and releases its worker thread.
        /// </summary>
        private ManualResetEvent _manualEvent;

        // BSX API wrapper instance
        private ManagedApiWrapper _managedApiWrapper;

        // List to hold the streaming configuration settings
        private List<StreamingConfigDetails> _listStreamingConfig;

        /// <summary>
        /// Created for the chosen data source in InitializeAlgoPlugin; most public methods
        /// dereference it, so InitializeAlgoPlugin has to run before them.
        /// </summary>
        private DataManager _dataManager;

        // Object to parse BSX usecase config xml file
        private ReadBSXUseCaseConfig _objBsxUseCaseConfig;

        // Streaming thread
        private Thread _objStreamingThread;

        // To enable logging
        private bool _isDataLoggingEnabled;

        /// <summary>
        /// Mode name from the last SetMode call; it goes into log headers and into each LogData
        /// call of the data logger.
        /// </summary>
        private string _modeName;

        // Operation mode to be used by BSX algorithm library (eg. M4G, NDOF, FMC etc)
        private byte _selectedMode;

        /// <summary>
        /// Data logger built on the same wrapper instance as this class, so it reads the same
        /// library state; the setters below also copy each setting into it for the log's settings
        /// header.
        /// </summary>
        private Datalog _objDataLog;

        /// <summary>
        /// Copied from the DataManager in DataManager_SupportedAsicEvent, together with the gyro
        /// resolution below.
        /// </summary>
        private int _accelAsicResolution;
        private int _gyroAsicResolution;

        /// <summary>
        /// Volatile because DisposePlugin sets it on the caller's thread while the streaming thread
        /// polls it in its loop.
        /// </summary>
        private volatile bool _isDisposed;
        /// <summary>
        /// Set in InitializeAlgoPlugin; only a Shuttle source gets the internal streaming thread in
        /// HandleStreamingData.
        /// </summary>
        private DataSourceType _dataSourceType;
        /// <summary>
        /// Selected accel range, default 2; GetAccelPlotterYRange scales plot limits by this value
        /// divided by 2, and SetMode resets it to 2.
        /// </summary>
        private int _selectedAccelRange = 2;
        /// <summary>
        /// Set under lock(this) by every filter and calibration setter; LogData tests and clears it
        /// under the same lock after writing the predefined settings header once.
        /// </summary>
        private bool _logSettingsHeader;

        // Other data memberts
        private SoftIronMatrixData _sicData = new SoftIronMatrixData();
        /// <summary>
        /// One virtual sensor and unit pair per entry of _listStreamingConfig, at the same
        /// position; SendRawData compares these pairs to reuse data for repeated selections.
        /// </summary>
        private List<KeyValuePair<string, string>> _selectedVirtualSensors = new List<KeyValuePair<string, string>>();

        #endregion PrivateDataMembers

        #region EventHandler

        // Event to update client with processed sensor data
        public event ProcessedDataEvent ProcessedDataToUI;

        // Event to update client with calibration status change
        public event CalibrationDelegate CalibrationChangedEvent;

        // Event to update client with new orientation of the board
        public event OrientationDelegate OrientationChangedEvent;

        // Event to update client with new orientation as quaternion
        public event QuaternionDataDelegate QuaternionChangedEvent;

        // Event to update client with new flop gestureupdates
        public event FlipGestureStatusDelegate FlipGestureStatusEvent;

        // Event to update client with corrected magnetometer and accelerometer data
        public event CorrectedDataDelegate CorrectedDataEvent;

        // Event to update client with start streaming request from algo
        public event StartStreamingDelegate StartStreamingEvent;

        // Event to update client with orientation data status
        public event OrientationDataStatusDelegate OrientationDataStatusEvent;

        // Event to update client with heading accuracy
        public event HeadingAccuracyDelegate HeadingAccuracyEvent;
        #endregion EventHandler

        #region Public/Internal Members

        // Byte array to store ASIC configuration values (for ACCEL)
        public byte[] _accelAsicConfigValues;

        // Byte array to store ASIC configuration values (for MAG)
        public byte[] _magAsicConfigValues;

        // Byte array to store ASIC configuration values (for GYRO)
        public byte[] _gyroAsicConfigValues;

        #endregion Public/Internal Members

        #region Public Functions

        /// <summary>
        /// Creates the library wrapper, an empty streaming list, a gate event that starts signalled
        /// and a data logger over the same wrapper. The DataManager is not created here, so
        /// InitializeAlgoPlugin must follow before anything that uses it.
        /// </summary>
        public AlgoPluginLib()
        {
            _managedApiWrapper = new ManagedApiWrapper();
            _listStreamingConfig = new List<StreamingConfigDetails>();
            _manualEvent = new ManualResetEvent(true);
            _objDataLog = new Datalog(_managedApiWrapper);
        }

        /// <summary>
        /// Loads recorded data for offline replay. A Failed status from the DataManager returns at
        /// once; any other status resets the library's modes, and only full Success also resets the
        /// library itself. The offline ASIC config values are then read: if that fails the result
        /// becomes Failed, otherwise the library is reinitialised with the new values. A status
        /// that is neither Success nor Failed is therefore passed through unchanged when config
        /// loading works.
        /// </summary>
        public DataImportConfiguration.FileLoadStatus SetDataImportConfiguration(DataImportConfiguration config)
        {
            DataImportConfiguration.FileLoadStatus fileloadstatus = DataImportConfiguration.FileLoadStatus.Failed;
            fileloadstatus = _dataManager.SetDataImportConfiguration(config);

            if (fileloadstatus != DataImportConfiguration.FileLoadStatus.Failed)
            {
                _managedApiWrapper.ResetModes();

                if (fileloadstatus == DataImportConfiguration.FileLoadStatus.Success)
                {
                    _managedApiWrapper.ResetLibrary();
                }

                // The config arrays have to be loaded before LibraryInit, which hands them to the
                // library.
                bool status = AlgoPluginOfflineConfigValues(config);
                if (status)
                {
                    LibraryInit();
                }
                else
                {
                    fileloadstatus = DataImportConfiguration.FileLoadStatus.Failed;
                }

                return fileloadstatus;
            }
            return DataImportConfiguration.FileLoadStatus.Failed;
        }

        /// <summary>
        /// Clears the accel, gyro and mag calibration status in the library; SetMode calls this
        /// after every mode change.
        /// </summary>
        public void ResetCalibrationStatus()
        {
            _managedApiWrapper.ResetAccelCalibrationStatus();
            _managedApiWrapper.ResetGyroCalibrationStatus();
            _managedApiWrapper.ResetMagCalibrationStatus();
        }

        public DataSourceType GetDataSourceType()
        {
            return _dataSourceType;
        }

        #region IAlgoPlugin Members

        /// <summary>
        /// Gets name of Algo Plugin
        /// </summary>
        string IAlgoPlugin.Name
        {
            get { return "BSX3.X"; }
        }

        /// <summary>
        /// Gets complete name of Algo Plugin
        /// </summary>
        string IAlgoPlugin.DisplayName
        {
            // The display name is the fixed prefix followed by the library version text from the
            // wrapper.
            get { return "BSX" + GetLibraryVersionString(); }
        }

        /// <summary>
        /// Gets or sets Soft Iron Matrix
        /// </summary>
        SoftIronMatrixData IAlgoPlugin.SoftIronMatrix
        {
            get
            {
                return _managedApiWrapper.GetSoftIronMatrix();
            }
            set
            {
                _managedApiWrapper.SetSoftIronMatrix(value);
            }
        }

        /// <summary>
        /// Only the three listed features report true; any other value falls through the switch and
        /// returns false.
        /// </summary>
        public bool IsFeatureSupported(SupportedFeatures feature)
        {
            bool isSupported = false;

            // Supports power mode settings
            switch (feature)
            {
                case SupportedFeatures.PowerModeConfig:
                case SupportedFeatures.SensitivitySettings:
                case SupportedFeatures.ParameterSettings:
                    isSupported = true;
                    break;
            }

            return isSupported;
        }

        /// <summary>
        /// Accel and mag configs first go to the DataManager, whose returned library mode is then
        /// pushed into the library. A LibraryDataRate or SensorRange of -1 leaves that accel
        /// setting untouched, while the mag data rate is always applied. Each rate change resets
        /// the DataManager's library tick. Any SensorConfig that is neither accel nor mag is
        /// ignored.
        /// </summary>
        public void ConfigSensorSettings(SensorConfig sensorConfig)
        {
            int operationMode;

            // Configuring the accelleromter
            if (sensorConfig is AccelConfig)
            {
                AccelConfig accelConfig = (AccelConfig)sensorConfig;
                _dataManager.ConfigureSensor(accelConfig);

                operationMode = _dataManager.SetLibraryMode(sensorConfig.Mode);
                _managedApiWrapper.SetModeinBsxLibrary(operationMode);

                if (accelConfig.LibraryDataRate != -1)
                {
                    _managedApiWrapper.SetAccelDataRate((short)accelConfig.LibraryDataRate);
                    _dataManager.ResetTickForLibrary();
                }

                if (accelConfig.SensorRange != -1)
                {
                    // Stored so GetAccelPlotterYRange can scale the display limits to this range.
                    _selectedAccelRange = accelConfig.SensorRange;
                    _managedApiWrapper.SetAccelRange((short)accelConfig.SensorRange);
                }
            }
            else if (sensorConfig is MagConfig)
            {
                MagConfig magConfig = (MagConfig)sensorConfig;
                _dataManager.ConfigureSensor(magConfig);

                operationMode = _dataManager.SetLibraryMode(sensorConfig.Mode);
                _managedApiWrapper.SetModeinBsxLibrary(operationMode);

                // The cast to short applies to the mag rate without a -1 check, unlike the accel
                // branch.
                _managedApiWrapper.SetMagDataRate((short)magConfig.LibraryDataRate);
                _dataManager.ResetTickForLibrary();
            }
        }

        /// <summary>
        /// Delegates to the DataManager with the mode index chosen by SetMode, so the rate follows
        /// the last SetMode call.
        /// </summary>
        public double GetSampleRateForUI()
        {
            return _dataManager.SamplingRateForUI(_selectedMode);
        }

        /// <summary>
        /// Returns the wrapper's own mode list, or null when the wrapper has none.
        /// </summary>
        public List<string> GetAllModes()
        {
            if (_managedApiWrapper.ModesList != null)
            {
                return _managedApiWrapper.ModesList;
            }

            return null;
        }

        /// <summary>
        /// The default is the last entry of the wrapper's mode list; BsxLibraryInit uses it as the
        /// starting operation mode.
        /// </summary>
        public string GetDefaultMode()
        {
            if (_managedApiWrapper != null)
            {
                return _managedApiWrapper.ModesList[_managedApiWrapper.ModesList.Count - 1];
            }

            return null;
        }

        /// <summary>
        /// Returns null rather than throwing when the virtual sensor has no default unit entry.
        /// </summary>
        public string GetDefaultUnit(string virtualSensor)
        {
            if (_managedApiWrapper.DictVirtualSensorDefaultUnit.ContainsKey(virtualSensor))
            {
                return _managedApiWrapper.DictVirtualSensorDefaultUnit[virtualSensor];
            }

            return null;
        }

        /// <summary>
        /// Returns null for an unknown mode, whereas GetVirtualSensorDetails returns an empty
        /// dictionary, so callers must handle both shapes.
        /// </summary>
        public List<string> GetVirtualSensors(string modeName)
        {
            List<string> virtualSensors = null;
            if (_managedApiWrapper.DictVirtualSensors.ContainsKey(modeName))
            {
                virtualSensors = new List<string>(_managedApiWrapper.DictVirtualSensors[modeName].Keys);
            }

            return virtualSensors;
        }

        /// <summary>
        /// Maps each virtual sensor of the mode to the unit names under it, copied into new lists,
        /// so changing the result does not touch the wrapper's dictionaries.
        /// </summary>
        public Dictionary<string, List<string>> GetVirtualSensorDetails(string modeName)
        {
            Dictionary<string, List<string>> virtualSensorDetails = new Dictionary<string, List<string>>();

            if (_managedApiWrapper.DictVirtualSensors.ContainsKey(modeName))
            {
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> pair in _managedApiWrapper.DictVirtualSensors[modeName])
                {
                    virtualSensorDetails.Add(pair.Key, new List<string>(pair.Value.Keys));
                }
            }

            return virtualSensorDetails;
        }

        /// <summary>
        /// Turning logging on opens a log file; with session set it also writes the header for the
        /// current mode name and records the DataManager's library calling rate. Turning it off
        /// ends the session. The flag stored first is what LogData checks on each call. Always
        /// returns 0.
        /// </summary>
        public int EnableLogging(bool isLogging, string path, byte filemode, bool session = false)
        {
            _isDataLoggingEnabled = isLogging;

            if (isLogging)
            {
                _objDataLog.CreateDataLogFile(path, filemode);

                if (session)
                {
                    _objDataLog.LogHeader(_modeName);
                    _objDataLog.LibraryCallingRate = (uint)_dataManager.LibraryCallingRate;
                }
            }
            else
            {
                _objDataLog.EndDataLogSession();
            }

            return 0;
        }

        /// <summary>
        /// Reads the use-case XML, builds the DataManager for this data source and shuttle,
        /// initialises it with the library name, hands its library to the wrapper and runs
        /// LibraryInit. Any exception is traced, shown in a message box and turned into -1; success
        /// returns 0.
        /// </summary>
        public int InitializeAlgoPlugin(string shuttleID, DataSourceType sensorDataType)
        {
            try
            {
                _objBsxUseCaseConfig = new ReadBSXUseCaseConfig("BSXUseCaseConfig.xml");
                _dataSourceType = sensorDataType;
                _dataManager = DataManagerFactory.GetDataManager(_dataSourceType, this, shuttleID, string.Empty);

                // Subscribed before Initialize so that ASIC details reported during initialisation
                // reach the config arrays that LibraryInit passes to the library.
                _dataManager.SupportedAsicUpdatedEvent += new SupportedAsicIdentified(DataManager_SupportedAsicEvent);
                _dataManager.Initialize(shuttleID, "BSXLibrary3x.dll");
                // The wrapper works on the library the DataManager loaded, so this has to follow
                // Initialize.
                _managedApiWrapper.Initialise(_dataManager.BSXLibrary);

                LibraryInit();
            }
            catch (Exception ex)
            {
                // Traces the inner exception when there is one, since that usually carries the
                // underlying cause.
                BSTTraceLog.WriteLine((ex.InnerException ?? ex).ToString());
                MessageBox.Show("Invalid Algo config file. Please reinstall the algo plugin patch and try again.", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Uses whichever ASIC config arrays are stored at the time, filled either by the
        /// DataManager's ASIC event or by an offline config file.
        /// </summary>
        private void LibraryInit()
        {
            BsxLibraryInit(_accelAsicConfigValues, _magAsicConfigValues, _gyroAsicConfigValues);
        }

        /// <summary>
        /// The wrapper fills a BaseData reference; the as-cast yields null when the result is not
        /// EulerData, and LogData checks for that null.
        /// </summary>
        private EulerData<float> GetOrientationData()
        {
            BaseData<float> eulerData = new BaseData<float>();
            _managedApiWrapper.GetOrientationData(ref eulerData);
            return eulerData as EulerData<float>;
        }

        /// <summary>
        /// Same pattern as GetOrientationData; a result that is not QuaternionData becomes null.
        /// </summary>
        private QuaternionData<float> GetQuaternionData()
        {
            BaseData<float> quaternionData = new BaseData<float>();
            _managedApiWrapper.GetQuaternionData(ref quaternionData);
            return quaternionData as QuaternionData<float>;
        }

        /// <summary>
        /// Starts or stops streaming through HandleStreamingData without a new session.
        /// </summary>
        public void StartStreaming(bool isStart)
        {
            HandleStreamingData(isStart, false);
        }

        /// <summary>
        /// Maps a mode name, compared case-sensitively, to a mode index; an unrecognised name keeps
        /// the previous index, which SetSensorMode then applies again. The accel range goes back to
        /// 2, so plot scaling restarts at factor 1. The library's operation mode changes only if
        /// the name is in the wrapper's mode list, and calibration status is reset either way.
        /// Always returns 0.
        /// </summary>
        public int SetMode(string modeName)
        {
            _selectedAccelRange = 2;

            _modeName = modeName;
            if (string.Compare(modeName, "E-Compass") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex0;
            }
            else if (string.Compare(modeName, "M4G") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex1;
            }
            else if (string.Compare(modeName, "IMU") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex2;
            }
            else if (string.Compare(modeName, "Normal9-DoF") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex3;
            }
            else if (string.Compare(modeName, "FMC9-DoF") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex4;
            }
            else if (string.Compare(modeName, "NDoF GEORV") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex5;
            }
            else if (string.Compare(modeName, "FMC9-DoF GEORV") == 0)
            {
                _selectedMode = (byte)OperationModeflag.ModeIndex6;
            }

            // DataManager sampling settings are applied before the library's operation mode is
            // switched.
            SetSensorMode(_selectedMode);

            if (_managedApiWrapper.ModesList.Contains(modeName))
            {
                // Configure the BSX algo library
                _managedApiWrapper.SetOperationMode(modeName);
            }

            // Reset all calibration accuracies
            ResetCalibrationStatus();

            return 0;
        }

        /// <summary>
        /// Rebuilds the streaming list under the lock that SendRawData holds while reading it, so a
        /// sample never sees a half-built list. Step detection is enabled on every call. Each item
        /// is matched against the sensor dictionaries in order and the first hit fills its details;
        /// an item matching none is still added with default details. Returns 0.
        /// </summary>
        public int SetStreamingConfig(List<StreamingConfig> configList)
        {
            _managedApiWrapper.SetStepDetectionOpmode((byte)StepDetection.Enable);

            lock (_listStreamingConfig)
            {
                _listStreamingConfig.Clear();
                _selectedVirtualSensors.Clear();

                for (int i = 0; i < configList.Count; i++)
                {
                    StreamingConfig sConfig = configList[i];
                    StreamingConfigDetails config = new StreamingConfigDetails();

                    if (_managedApiWrapper.DictAccelVirtualSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddAccelVirtualSensorDetails(sConfig, i, config);
                    }
                    else if (_managedApiWrapper.DictMagVirtualSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddMagVirtualSensorDetails(sConfig, i, config);
                    }
                    else if (_managedApiWrapper.DictGyroVirtualSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddGyroVirtualSensorDetails(sConfig, i, config);
                    }
                    else if (_managedApiWrapper.DictOrientationQuaternionSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddOrientationQuaternionDetails(sConfig, i, config);
                    }
                    else if (_managedApiWrapper.DictGravityLinearAccSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddGravityLinearAccDetails(sConfig, i, config);
                    }
                    else if (_managedApiWrapper.DictAndroidKitkatSensors.ContainsKey(sConfig._virtualSensor))
                    {
                        AddAndroidKitkatSensorsDetails(sConfig, i, config);
                    }

                    // Both lists get exactly one entry per config item, keeping index i aligned
                    // with configList for SendRawData's duplicate checks.
                    _listStreamingConfig.Add(config);
                    _selectedVirtualSensors.Add(new KeyValuePair<string, string>(sConfig._virtualSensor, sConfig._dataUnit));
                }
            }

            return 0;
        }

        /// <summary>
        /// Same result as GetAxesList, including null for an unknown virtual sensor.
        /// </summary>
        public List<string> GetListOfAxesNames(string virtualSensor)
        {
            return GetAxesList(virtualSensor);
        }

        /// <summary>
        /// Zero channels when the virtual sensor is unknown.
        /// </summary>
        public int GetChannelsCount(string virtualSensor)
        {
            List<string> axesList = GetAxesList(virtualSensor);

            if (axesList != null)
            {
                return axesList.Count;
            }

            return 0;
        }

        /// <summary>
        /// A sensor counts as known only if it has a default unit. Names are compared
        /// case-sensitively here, unlike the case-insensitive matching in the Add...Details
        /// methods. Orientation, the three rotation vectors and the step and motion sensors have
        /// their own axis name lists; every other known sensor uses the default axes.
        /// </summary>
        public List<string> GetAxesList(string virtualSensor)
        {
            if (_managedApiWrapper.DictVirtualSensorDefaultUnit.ContainsKey(virtualSensor))
            {
                if (string.Compare(virtualSensor, "Orientation sensor") == 0)
                {
                    return _managedApiWrapper.RotationAxesNames;
                }
                else if ((string.Compare(virtualSensor, "Rotation vector") == 0) ||
                         (string.Compare(virtualSensor, "Geo-Mag rotation vector") == 0) ||
                         (string.Compare(virtualSensor, "Game rotation vector") == 0))
                {
                    return _managedApiWrapper.QuaternionAxesNames;
                }
                else if (string.Compare(virtualSensor, "Step counter") == 0)
                {
                    return _managedApiWrapper.stepCountAxisName;
                }
                else if (string.Compare(virtualSensor, "Step detector") == 0)
                {
                    return _managedApiWrapper.stepDetectAxisName;
                }
                else if (string.Compare(virtualSensor, "Significant motion") == 0)
                {
                    return _managedApiWrapper.significantMotionAxisName;
                }
                else
                {
                    return _managedApiWrapper.DefaultAxesNames;
                }
            }

            return null;
        }

        /// <summary>
        /// Each range entry except the last is multiplied by _selectedAccelRange / 2 in integer
        /// arithmetic, so a range of 8 gives factor 4 and a range of 2 gives factor 1, while the
        /// last entry stays as is. The wrapper's status is returned, and the range is left unscaled
        /// when it is false.
        /// </summary>
        public bool GetAccelPlotterYRange(string virtualsensor, string unit, out List<long> range)
        {
            bool status = _managedApiWrapper.GetAccelDisplayRange(virtualsensor, unit, out range);
            if (status)
            {
                for (int i = 0; i < range.Count - 1; i++)
                {
                    range[i] = range[i] * (_selectedAccelRange / 2);
                }
            }

            return status;
        }

        /// <summary>
        /// Walks mode, virtual sensor and unit in the wrapper's dictionary and returns null if any
        /// level is missing. In E-Compass mode the accel display range, scaled by the selected
        /// accel range, is used when the wrapper supplies one; otherwise a copy of the stored range
        /// list is returned, so callers can change it freely.
        /// </summary>
        public List<long> GetPlotterRange(string mode, string virtualSensor, string unit)
        {
            List<long> plotterRange = null;
            if (_managedApiWrapper.DictVirtualSensors.ContainsKey(mode))
            {
                if (_managedApiWrapper.DictVirtualSensors[mode].ContainsKey(virtualSensor))
                {
                    if (_managedApiWrapper.DictVirtualSensors[mode][virtualSensor].ContainsKey(unit))
                    {
                        if ((string.Compare(mode, "E-Compass") == 0) && GetAccelPlotterYRange(virtualSensor, unit, out plotterRange))
                        {
                            return plotterRange;
                        }

                        plotterRange = new List<long>(_managedApiWrapper.DictVirtualSensors[mode][virtualSensor][unit]);
                    }
                }
            }

            return plotterRange;
        }

        public FlipGesture GetFlipGestureAngle()
        {
            return _managedApiWrapper.GetFlipGestureAngle();
        }

        public void SetFlipGestureAngle(FlipGesture flipGesture)
        {
            _managedApiWrapper.SetFlipGestureAngle(flipGesture);
        }

        /// <summary>
        /// Like the five setters that follow, this forwards the value to the library, records it in
        /// the data logger for its settings header, and flags _logSettingsHeader under lock(this)
        /// so LogData writes the header before its next row.
        /// </summary>
        public void SetHeadingSensitivity(byte sensitivity)
        {
            _managedApiWrapper.SetHeadingSensitivity(sensitivity);
            _objDataLog.HeadingSensitivity = sensitivity;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Same pattern as SetHeadingSensitivity, for orientation speed.
        /// </summary>
        public void SetOrientationSpeed(byte speed)
        {
            _managedApiWrapper.SetOrientationSpeed(speed);
            _objDataLog.OrientationSpeed = speed;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Same pattern as SetHeadingSensitivity, for the magnetic filter.
        /// </summary>
        public void SetMagneticFilter(byte filter)
        {
            _managedApiWrapper.SetMagneticFilter(filter);
            _objDataLog.MagneticFilter = filter;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Same pattern as SetHeadingSensitivity, for the accuracy sensitivity of mag calibration.
        /// </summary>
        public void SetMagneticCalibAccSensitivity(byte sensitivity)
        {
            _managedApiWrapper.SetMagneticCalibAccSensitivity(sensitivity);
            _objDataLog.MagCalibAccSensitivity = sensitivity;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Same pattern as SetHeadingSensitivity, for mag calibration speed.
        /// </summary>
        public void SetMagCalibrationSpeed(byte speed)
        {
            _managedApiWrapper.SetMagCalibrationSpeed(speed);
            _objDataLog.MagCalibSpeed = speed;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Same pattern as SetHeadingSensitivity, for the auto-recovery mode of mag calibration
        /// accuracy.
        /// </summary>
        public void SetMagCalibAccAutoRecMode(byte mode)
        {
            _managedApiWrapper.SetMagCalibAccAutoRecMode(mode);
            _objDataLog.MagAccAutoRecoverMode = mode;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// Puts all six settings back to Medium, with auto-recovery enabled, both in the library
        /// and in the logger, then flags the settings header like the individual setters do.
        /// </summary>
        public void ResetPredefinedFilters()
        {
            _managedApiWrapper.SetHeadingSensitivity((byte)HeadingSensitivity.Medium);
            _managedApiWrapper.SetOrientationSpeed((byte)OrientationSpeed.Medium);
            _managedApiWrapper.SetMagneticFilter((byte)MagneticFilter.Medium);
            _managedApiWrapper.SetMagneticCalibAccSensitivity((byte)MagCalibAccSensitivity.Medium);
            _managedApiWrapper.SetMagCalibrationSpeed((byte)MagCalibSpeed.Medium);
            _managedApiWrapper.SetMagCalibAccAutoRecMode((byte)MagCalibAutoRecMode.Enable);

            _objDataLog.HeadingSensitivity = (byte)HeadingSensitivity.Medium;
            _objDataLog.OrientationSpeed = (byte)OrientationSpeed.Medium;
            _objDataLog.MagneticFilter = (byte)MagneticFilter.Medium;
            _objDataLog.MagCalibAccSensitivity = (byte)MagCalibAccSensitivity.Medium;
            _objDataLog.MagCalibSpeed = (byte)MagCalibSpeed.Medium;
            _objDataLog.MagAccAutoRecoverMode = (byte)MagCalibAutoRecMode.Enable;

            lock (this)
            {
                _logSettingsHeader = true;
            }
        }

        /// <summary>
        /// The flag must be set before the event is signalled: the streaming thread wakes from
        /// WaitOne, sees _isDisposed and leaves its loop instead of running another round. The
        /// DataManager is disposed only if InitializeAlgoPlugin created one.
        /// </summary>
        public void DisposePlugin()
        {
            _isDisposed = true;

            // set the event of streaming thread to run for dispose.
            _manualEvent.Set();

            if (_dataManager != null)
            {
                _dataManager.Dispose();
            }
        }

        public void InitDefaultConfig(byte accelHWID, byte magHWID, byte shuttleID)
        {
        }

        /// <summary>
        /// Shares the use-case config values with the wrapper, initialises the library with the
        /// three ASIC config arrays and the default mode, then selects that mode. Significant
        /// motion detection is enabled only when the library does not already report it as enabled.
        /// </summary>
        public void BsxLibraryInit(byte[] accelValues, byte[] magValues, byte[] gyroValues)
        {
            // Init the shared config values.
            _managedApiWrapper._configValuesForModes = _objBsxUseCaseConfig._configValuesforModes;

            // Initialize the accel, mag, Gyro bsx library
            string defaultMode = GetDefaultMode();
            // The default mode comes from the wrapper's mode list, so that list has to be
            // populated before this runs.
            _managedApiWrapper.InitializeBSXLibrary(accelValues, magValues, gyroValues, defaultMode);

            // Initialize the bsx library
            _managedApiWrapper.SetOperationMode(defaultMode);

            // Set the significant motion detection opmode if it is not set yet.
            if (_managedApiWrapper.GetSignificantMotionDetectionOpmode() != (byte)SigMotionDetection.Enable)
            {
                _managedApiWrapper.SetSignificantMotionDetectionOpmode((byte)SigMotionDetection.Enable);
            }
        }

        /// <summary>
        /// Per-sample path: raw accel, mag and gyro counts with their tick go to the library;
        /// calibration accuracies and the raw gyro rate are raised; each configured output is read
        /// under the streaming lock and the list goes to the UI. Corrected data, flip gesture,
        /// orientation status and heading accuracy follow for whichever of those events have
        /// subscribers. Always returns 0.
        /// </summary>
        public int SendRawData(SensorData rawData, int tick)
        {
            Data<int> rawAdcDataAccel = rawData.GetData("Accel");
            Data<int> rawAdcDataMag = rawData.GetData("Mag");
            Data<int> rawAdcDataGyro = rawData.GetData("Gyro");

            // Filled in the same order as _listStreamingConfig, so position i in the UI list
            // matches configuration item i.
            List<ProcessedData> plotterData = new List<ProcessedData>();

            // pass raw ADC data
            _managedApiWrapper.SendRawData(rawAdcDataAccel, rawAdcDataMag, rawAdcDataGyro, tick);

            CalibrationStatus calibStatus = new CalibrationStatus();
            calibStatus.AccelValue = _managedApiWrapper.GetAccelCalibrationAccuracy();
            calibStatus.MagValue = _managedApiWrapper.GetMagCalibrationAccuracy();
            calibStatus.Gyrovalue = _managedApiWrapper.GetGyroCalibrationAccuracy();
            BaseData<float> rawGyroData = new BaseData<float>();
            _managedApiWrapper.GetRawGyroDataInDps(ref rawGyroData);
            // Raised on every sample, before the plotted outputs are read.
            CalibrationChangedEvent(calibStatus, rawGyroData);

            lock (_listStreamingConfig)
            {
                for (int i = 0; i < _listStreamingConfig.Count; i++)
                {
                    StreamingConfigDetails plot = _listStreamingConfig[i];

                    // If the same virtual sensor and unit is selected twice,
                    // the data of the earlier selection is reused.
                    if (i == 1)
                    {
                        // Only the first three positions are checked: position 1 against 0, and
                        // position 2 against 0 and then 1. For example, selections (A,g), (B,g),
                        // (A,g) give position 2 the entry of position 0 without a second library
                        // read.
                        if (_selectedVirtualSensors[0].Key == _selectedVirtualSensors[1].Key &&
                            _selectedVirtualSensors[0].Value == _selectedVirtualSensors[1].Value)
                        {
                            plotterData.Add(plotterData[0]);
                            continue;
                        }
                    }

                    if (i == 2)
                    {
                        if (_selectedVirtualSensors[0].Key == _selectedVirtualSensors[2].Key &&
                            _selectedVirtualSensors[0].Value == _selectedVirtualSensors[2].Value)
                        {
                            plotterData.Add(plotterData[0]);
                            continue;
                        }
                        else if (_selectedVirtualSensors[1].Key == _selectedVirtualSensors[2].Key &&
                                 _selectedVirtualSensors[1].Value == _selectedVirtualSensors[2].Value)
                        {
                            plotterData.Add(plotterData[1]);
                            continue;
                        }
                    }

                    // The flags and getter for this entry were set in SetStreamingConfig; only the
                    // getter that fits IsFloatData and DataType is called.
                    ProcessedData processedData = new ProcessedData();
                    processedData.isFloatdata = plot.IsFloatData;
                    processedData._dataType = (short)plot.DataType;

                    if (plot.IsFloatData)
                    {
                        BaseData<float> f = new BaseData<float>();
                        plot.GetFloatDataFunction(ref f);
                        processedData.DataInFloat = f;
                    }
                    else
                    {
                        // Accel, mag, gyro and orientation outputs that are not float are read
                        // through the 16-bit getter.
                        if (plot.DataType != DataType.SensorAndroidKitkat)
                        {
                            BaseData<short> s = new BaseData<short>();
                            plot.GetDataFunction(ref s);
                            processedData.Data = s;
                        }
                        // Step count is the only API which outputs the 64bit integer value.
                        // so add the handling when that data is fetched.
                        else
                        {
                            // Step detector and significant motion set GetDataFunction and step
                            // counter sets GetData64Function, so checking which one is present
                            // picks the 16-bit or 64-bit path.
                            if (plot.GetDataFunction != null)
                            {
                                BaseData<short> s = new BaseData<short>();
                                plot.GetDataFunction(ref s);
                                processedData.Data = s;
                            }
                            else if (plot.GetData64Function != null)
                            {
                                BaseData<long> l = new BaseData<long>();
                                plot.GetData64Function(ref l);
                                processedData.Data64 = l;
                            }
                        }
                    }

                    plotterData.Add(processedData);
                }
            }

            // The whole list goes out in one call, in the same order as the streaming config.
            if (ProcessedDataToUI != null)
            {
                // Pass all processed data to the plotter
                ProcessedDataToUI(plotterData);
            }

            /*                             CORRECTED ACCEL AND MAG FOR PLOTTER                  */
            if (CorrectedDataEvent != null)
            {
                SendCorrectedData();
            }

            /*				                 FLIP GESTURE UPDATE TO CLIENT                     */
            if (FlipGestureStatusEvent != null)
            {
                SendFlipGestureStatus();
            }

            /*				                 ORIENTATION DATA STATUS UPDATE TO CLIENT          */
            if (OrientationDataStatusEvent != null)
            {
                // Reads the status from the library on each sample only while someone is
                // subscribed.
                OrientationDataStatusEvent(_managedApiWrapper.GetOrientationDataStatus());
            }

            /*				                 HEADING ACCURACY UPDATE TO CLIENT                 */
            if (HeadingAccuracyEvent != null)
            {
                HeadingAccuracyEvent(_managedApiWrapper.GetHeadingAccuracyInDeg());
            }

            return 0;
        }

        /// <summary>
        /// With logging on, the logger writes the settings header first if a setter flagged it,
        /// then logs a row for the current mode, and its orientation and quaternion results are
        /// reused; with logging off both are read straight from the library. A non-null orientation
        /// raises OrientationChangedEvent with the heading turned into a compass point by
        /// GetDirection, and the quaternion event fires only when it has a subscriber.
        /// </summary>
        public void LogData()
        {
            EulerData<float> orientationData;
            QuaternionData<float> quaternionData;

            if (_isDataLoggingEnabled)
            {
                // The flag is tested and cleared under the same lock the setters use, so a setting
                // changed during this call is not lost: it flags again and the next call writes
                // another header.
                lock (this)
                {
                    if (_logSettingsHeader)
                    {
                        _objDataLog.LogPredefinedHeader();
                        _logSettingsHeader = false;
                    }
                }
                _objDataLog.LogData(_modeName);
                orientationData = _objDataLog.OrientationData;
                quaternionData = _objDataLog.QuaternionData;
            }
            else
            {
                orientationData = GetOrientationData();
                quaternionData = GetQuaternionData();
            }

            if (orientationData != null)
            {
                OrientationChangedEvent(orientationData, GetDirection(orientationData.Heading));
            }

            if (quaternionData != null && QuaternionChangedEvent != null)
            {
                QuaternionChangedEvent(quaternionData);
            }
        }

        /// <summary>
        /// Asks the client, through StartStreamingEvent with false, to stop streaming.
        /// </summary>
        public void StopStreaming()
        {
            StartStreamingEvent(false);
        }
        #endregion IAlgoPlugin Members
        #endregion Public Functions

        #region Private Functions

        /// <summary>
        /// Used by DisplayName after the fixed prefix.
        /// </summary>
        private string GetLibraryVersionString()
        {
            return _managedApiWrapper.GetLibraryVersion().ToString();
        }

        /// <summary>
        /// Every accel entry gets float data and the accel/mag/gyro data type. The unit enum value
        /// is used as a position in the sensor's unit key list, so the key order of that dictionary
        /// decides which unit each enum value picks. Names match case-insensitively; a unit
        /// matching neither position leaves IsFloatData false and no getter set.
        /// </summary>
        private void AddAccelVirtualSensorDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictAccelVirtualSensors[config._virtualSensor].Keys);
            details.Index = index;
            details.DataType = DataType.SensorAccelMagGyroOrientation;

            if (string.Compare(config._virtualSensor, "Raw-Acc", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)AccelDataUnit.MeterPerSecond2])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetRawAccelDataInMs2;
                }
                else if (config._dataUnit == dataUnits[(int)AccelDataUnit.G])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetRawAccelDataInG;
                }
            }
            else if (string.Compare(config._virtualSensor, "Cor-Acc", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)AccelDataUnit.MeterPerSecond2])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetCorreAccelDataInMs2;
                }
                else if (config._dataUnit == dataUnits[(int)AccelDataUnit.G])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetCorreAccelDataInG;
                }
            }
            else if (string.Compare(config._virtualSensor, "Filter-Acc", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)AccelDataUnit.MeterPerSecond2])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetFilteredAccelDataInMs2;
                }
                else if (config._dataUnit == dataUnits[(int)AccelDataUnit.G])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetFilteredAccelDataInG;
                }
            }
        }

        /// <summary>
        /// Same scheme as the accel method with a single unit per sensor; the four names select
        /// raw, offset-plus-soft-iron corrected, filtered and soft-iron-only corrected mag output.
        /// </summary>
        private void AddMagVirtualSensorDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictMagVirtualSensors[config._virtualSensor].Keys);
            details.Index = index;
            details.DataType = DataType.SensorAccelMagGyroOrientation;

            if (string.Compare(config._virtualSensor, "Raw-Mag", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)MagDataUnit.Utesla])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetRawMagDataInMTesla;
                }
            }
            else if (string.Compare(config._virtualSensor, "Cor-Mag(Soft iron + Offset)", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)MagDataUnit.Utesla])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetCorrectedMagDataInMTesla;
                }
            }
            else if (string.Compare(config._virtualSensor, "Filter-Mag", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)MagDataUnit.Utesla])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetFilteredMagDataInMTesla;
                }
            }
            else if (string.Compare(config._virtualSensor, "Cor-Mag(Soft iron)", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)MagDataUnit.Utesla])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetSoftIronCorrectedMagDataInMTesla;
                }
            }
        }

        /// <summary>
        /// Same scheme as the accel method, choosing degrees or radians per second for raw,
        /// corrected and filtered gyro output.
        /// </summary>
        private void AddGyroVirtualSensorDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictGyroVirtualSensors[config._virtualSensor].Keys);
            details.Index = index;
            details.DataType = DataType.SensorAccelMagGyroOrientation;

            if (string.Compare(config._virtualSensor, "Raw-Gyro", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)GyroDataUnit.DegreesPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetRawGyroDataInDps;
                }
                else if (config._dataUnit == dataUnits[(int)GyroDataUnit.RadiansPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetRawGyroDataInRps;
                }
            }
            else if (string.Compare(config._virtualSensor, "Cor-Gyro", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)GyroDataUnit.DegreesPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetCorrecGyroDataInDps;
                }
                else if (config._dataUnit == dataUnits[(int)GyroDataUnit.RadiansPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetCorrecGyroDataInRps;
                }
            }
            else if (string.Compare(config._virtualSensor, "Filter-Gyro", true) == 0)
            {
                if (config._dataUnit == dataUnits[(int)GyroDataUnit.DegreesPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetFilteredGyroDataInDps;
                }
                else if (config._dataUnit == dataUnits[(int)GyroDataUnit.RadiansPerSecond])
                {
                    details.IsFloatData = true;
                    details.GetFloatDataFunction = _managedApiWrapper.GetFilteredGyroDataInRps;
                }
            }
        }

        /// <summary>
        /// Unlike the sensor methods, Index and DataType are set only when a name matches.
        /// Orientation gets its own data type, while the three rotation vectors share the
        /// quaternion type and differ only in their getter.
        /// </summary>
        private void AddOrientationQuaternionDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictOrientationQuaternionSensors[config._virtualSensor].Keys);
            if (string.Compare(config._virtualSensor, "Orientation sensor", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorOrientation;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetOrientationData;
            }
            else if (string.Compare(config._virtualSensor, "Rotation vector", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorQuartenion;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetQuaternionData;
            }
            else if (string.Compare(config._virtualSensor, "Geo-Mag rotation vector", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorQuartenion;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetGeoMagRotationData;
            }
            else if (string.Compare(config._virtualSensor, "Game rotation vector", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorQuartenion;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetGameRotationVector;
            }
        }

        /// <summary>
        /// Gravity and linear acceleration are both float outputs in m/s² with the accel/mag/gyro
        /// data type; Index and DataType are set only on a name match.
        /// </summary>
        private void AddGravityLinearAccDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictGravityLinearAccSensors[config._virtualSensor].Keys);
            if (string.Compare(config._virtualSensor, "Gravity sensor", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorAccelMagGyroOrientation;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetGravityDataInMs2;
            }
            else if (string.Compare(config._virtualSensor, "Linear Acc sensor", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorAccelMagGyroOrientation;
                details.IsFloatData = true;
                details.GetFloatDataFunction = _managedApiWrapper.GetLinearAccelDataInMs2;
            }
        }

        /// <summary>
        /// These entries are integer data: step counter uses the 64-bit getter and the other two
        /// use the 16-bit one, and SendRawData chooses the path by which getter is set.
        /// </summary>
        private void AddAndroidKitkatSensorsDetails(StreamingConfig config, int index, StreamingConfigDetails details)
        {
            List<string> dataUnits = new List<string>(_managedApiWrapper.DictAndroidKitkatSensors[config._virtualSensor].Keys);
            if (string.Compare(config._virtualSensor, "Step counter", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorAndroidKitkat;
                details.IsFloatData = false;
                details.GetData64Function = _managedApiWrapper.GetStepCounterData;
            }
            else if (string.Compare(config._virtualSensor, "Step detector", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorAndroidKitkat;
                details.IsFloatData = false;
                details.GetDataFunction = _managedApiWrapper.GetStepDetectionStatus;
            }
            else if (string.Compare(config._virtualSensor, "Significant motion", true) == 0)
            {
                details.Index = index;
                details.DataType = DataType.SensorAndroidKitkat;
                details.IsFloatData = false;
                details.GetDataFunction = _managedApiWrapper.GetSignificantMotionDetectionStatus;
            }
        }

        /// <summary>
        /// Tells the DataManager to start or stop, then opens or closes the gate. The worker thread
        /// is created once, only for a Shuttle source, and reused on later starts. Stopping resets
        /// the event so the thread blocks in WaitOne instead of exiting.
        /// </summary>
        private void HandleStreamingData(bool isStart, bool newSession = false)
        {
            _dataManager.HandleStreaming(isStart, false);

            if (isStart)
            {
                // start a streaming data thread for Shuttle/DTBB streaming data processing.
                if (_dataSourceType == DataSourceType.Shuttle && _objStreamingThread == null)
                {
                    _objStreamingThread = new Thread(StreamingDataProcessing);
                    _objStreamingThread.Name = "Algoplugin data streaming thread";
                    _objStreamingThread.Start();
                }

                _manualEvent.Set();
            }
            else
            {
                _manualEvent.Reset();
            }
        }

        /// <summary>
        /// Runs until disposal; each round waits on the gate, so the thread sleeps while streaming
        /// is stopped. _isDisposed is checked again after waking because DisposePlugin signals the
        /// gate to release the thread.
        /// </summary>
        private void StreamingDataProcessing()
        {
            while (!_isDisposed)
            {
                _manualEvent.WaitOne();
                if (_isDisposed)
                {
                    break;
                }

                _dataManager.StreamingDataProcessing();
            }
        }

        /// <summary>
        /// Copies the DataManager's supported ASICs, resolutions and config arrays; the arrays are
        /// what LibraryInit later hands to the library.
        /// </summary>
        private void DataManager_SupportedAsicEvent()
        {
            _managedApiWrapper.SupportedAsics = _dataManager.SupportedAsics;
            _accelAsicResolution = _dataManager.AccelAsicResolution;
            _gyroAsicResolution = _dataManager.GyroAsicResolution;
            _accelAsicConfigValues = _dataManager.AccelConfigValues;
            _magAsicConfigValues = _dataManager.MagConfigValues;
            _gyroAsicConfigValues = _dataManager.GyroConfigValues;
        }

        /// <summary>
        /// Reads ASIC config values for offline data from the decrypted algo config. Accel values
        /// are looked up by the file's accel resolution; mag values load only for 6-DOF and 9-DOF
        /// combinations and gyro only for GA and 9-DOF, and an array that is not loaded keeps its
        /// previous value. Returns true only when an algopluginoffline element exists; a missing
        /// element, a decrypt failure or an exception gives false, the last two after a message
        /// box.
        /// </summary>
        private bool AlgoPluginOfflineConfigValues(DataImportConfiguration config)
        {
            XDocument pluginDetails;

            if (!_dataManager.AlgoConfigFile.DecryptFileAsXDocument(out pluginDetails))
            {
                MessageBox.Show("Invalid Algo config file.Please reinstall the algo plugin patch and try again", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            try
            {
                var pluginElement = pluginDetails.Descendants("algopluginoffline");
                if (pluginElement.Count() > 0)
                {
                    // The resolution becomes a two-digit uppercase hex string, so 12 gives '0x0C',
                    // to match a resolution element's value attribute.
                    _accelAsicConfigValues = GetConfigValue(pluginDetails, "accel", "0x" + config.AccelResolution.ToString("X2"));
                    if (config.DataLogSensorCombination == DataImportConfiguration.SensorCombination.SensorCombination_6_DOF || config.DataLogSensorCombination == DataImportConfiguration.SensorCombination.SensorCombination_9_DOF)
                    {
                        _magAsicConfigValues = GetConfigValue(pluginDetails, "mag");
                    }

                    if (config.DataLogSensorCombination == DataImportConfiguration.SensorCombination.SensorCombination_GA || config.DataLogSensorCombination == DataImportConfiguration.SensorCombination.SensorCombination_9_DOF)
                    {
                        _gyroAsicConfigValues = GetConfigValue(pluginDetails, "gyro");
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Invalid Algo config file.Please reinstall the algo plugin patch and try again", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                BSTTraceLog.WriteLine((ex.InnerException ?? ex).ToString());
            }

            return false;
        }

        /// <summary>
        /// Without a resolution, takes the asic elements under algopluginoffline whose type
        /// matches; with one, pairs every asic with its resolution children and keeps the
        /// resolution elements whose asic type and value both match. The configvalue attribute of
        /// the first match is converted to bytes, and no match or no attribute gives null. An
        /// element lacking the type or value attribute throws, which the caller catches.
        /// </summary>
        private byte[] GetConfigValue(XDocument pluginDetails, string asicType, string resolution = "")
        {
            IEnumerable<XElement> configValue = Enumerable.Empty<XElement>();

            if (resolution == string.Empty)
            {
                configValue = pluginDetails.Descendants("algopluginoffline").Descendants("asic").Where(asicElement => asicElement.Attribute("type").Value == asicType);
            }
            else
            {
                configValue = pluginDetails.Descendants("algopluginoffline").Descendants("asic").
                              SelectMany(asicElement => asicElement.Elements("resolution"),
                              (asicElement, resElement) => new { asicElement, resElement }).
                              Where(pair => pair.asicElement.Attribute("type").Value == asicType && pair.resElement.Attribute("value").Value == resolution).
                              Select(pair => pair.resElement);
            }

            if (configValue.Count() > 0)
            {
                XAttribute config = configValue.ElementAt(0).Attribute("configvalue");
                if (config != null)
                {
                    return config.Value.ConvertStringToByteArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Reads corrected accel in m/s² and corrected mag, then passes both to
        /// UpdateMagneticfields, which raises CorrectedDataEvent.
        /// </summary>
        private void SendCorrectedData()
        {
            BaseData<float> correctedAccelData = new BaseData<float>();
            BaseData<float> correctedMagData = new BaseData<float>();
            _managedApiWrapper.GetCorreAccelDataInMs2(ref correctedAccelData);
            _managedApiWrapper.GetCorrectedMagDataInMTesla(ref correctedMagData);
            UpdateMagneticfields((Data<float>)correctedAccelData, (Data<float>)correctedMagData);
        }

        /// <summary>
        /// Both filter states carry over between samples: magneticFieldIIR smooths the field
        /// magnitude and angleIIR the angle between the corrected accel and mag vectors.
        /// </summary>
        private void UpdateMagneticfields(Data<float> correctedAccel, Data<float> correctedMag)
        {
            double cdx = correctedMag.DataX;
            double cdy = correctedMag.DataY;
            double cdz = correctedMag.DataZ;
            double dotProduct, angle;
            double magMagnitude;

            // Dot product of two input vectors = x1*x2 + y1*y2 + z1*z2

            double magLength = Math.Sqrt(correctedMag.DataX * correctedMag.DataX + correctedMag.DataY * correctedMag.DataY + correctedMag.DataZ * correctedMag.DataZ);
            double accelLength = Math.Sqrt(correctedAccel.DataX * correctedAccel.DataX + correctedAccel.DataY * correctedAccel.DataY + correctedAccel.DataZ * correctedAccel.DataZ);

            // A zero-length vector would make the division below meaningless, so the angle falls
            // back to 0 for that sample.
            if (((magLength != 0) && (accelLength != 0)))
            {
                // Dividing by both lengths gives the cosine of the angle between the vectors;
                // subtracting 1.57 from its arccosine makes perpendicular vectors read near zero.
                // A dot product of 0 gives acos 1.5708 and an angle of about 0.0008 rad.
                dotProduct = (correctedAccel.DataX * correctedMag.DataX + correctedAccel.DataY * correctedMag.DataY + correctedAccel.DataZ * correctedMag.DataZ) / (magLength * accelLength);

                // calculate angle between two vectors
                angle = Math.Acos(dotProduct) - 1.57;
            }
            else
            {
                angle = 0;
            }

            // This recomputes the same magnitude as magLength, using the cached components.
            magMagnitude = Math.Sqrt(cdx * cdx + cdy * cdy + cdz * cdz);

            // IIR of the field
            _magneticFieldIIR = IIRCOEFF * _magneticFieldIIR + (1.0 - IIRCOEFF) * magMagnitude;
            // Each sample moves a state 4% of the way to the new value: starting from 0, a field
            // magnitude of 50 gives about 2.0, and a second identical sample gives about 3.92.
            _angleIIR = IIRCOEFF * _angleIIR + (1.0 - IIRCOEFF) * angle;

            // get all data from SC api and send it to UI for plotting
            CorrectedDataEvent(correctedMag, _magneticFieldIIR, _angleIIR);
        }

        /// <summary>
        /// Splits the circle into eight 45-degree sectors centred on the compass points, with north
        /// covering 337 to 360 and 0 up to 22. For example 90 gives 'E' and 300 gives 'NW'. A
        /// heading below 0 or above 360 matches no sector and returns an empty string.
        /// </summary>
        private string GetDirection(float heading)
        {
            string direction = "";
            if ((heading >= 337f && heading <= 360f) || (heading >= 0f && heading < 22f))
            {
                direction = "N";
            }
            else if ((heading >= 22f) && (heading < 67f))
            {
                direction = "NE";
            }
            else if ((heading >= 67f) && (heading < 112f))
            {
                direction = "E";
            }
            else if ((heading >= 112f) && (heading < 157f))
            {
                direction = "SE";
            }
            else if ((heading >= 157f) && (heading < 202f))
            {
                direction = "S";
            }
            else if ((heading >= 202f) && (heading < 247f))
            {
                direction = "SW";
            }
            else if ((heading >= 247f) && (heading < 292f))
            {
                direction = "W";
            }
            else if ((heading >= 292f) && (heading < 337f))
            {
                direction = "NW";
            }

            return direction;
        }

        /// <summary>
        /// Reads the library's flip gesture status byte and raises it to the subscriber.
        /// </summary>
        private void SendFlipGestureStatus()
        {
            byte flipGestureValue = _managedApiWrapper.GetFlipGestureStatus();
            FlipGestureStatusEvent(flipGestureValue);
        }

        /// <summary>
        /// Pushes the mode's sampling frequencies, bandwidths and mag data rate into the
        /// DataManager, then lets it apply its own mode settings. In each case LibraryCallingRate
        /// equals 1000 divided by the accel sampling frequency: 25 gives 40, 50 gives 20 and 100
        /// gives 10. Modes 0 and 1 set no gyro values and mode 2 sets no mag data rate, so those
        /// keep what the DataManager already holds. Modes 4 to 6 share the settings of mode 3, and
        /// an unknown value changes nothing but still reaches ModeSettings.
        /// </summary>
        private void SetSensorMode(byte mode)
        {
            switch (mode)
            {
                case (byte)OperationModeflag.ModeIndex0:
                    {
                        _dataManager.AccelSamplingFreq = 25d;
                        _dataManager.MagSamplingFreq = 25d;
                        _dataManager.LibraryCallingRate = 40;
                        _dataManager.AccelBandwidth = AccelAsic.BW.BW_31_25;
                        _dataManager.MagDataRate = MagAsic.OutputDataRate.ODR_25;
                        break;
                    }

                case (byte)OperationModeflag.ModeIndex1:
                    {
                        _dataManager.AccelSamplingFreq = 50d;
                        _dataManager.MagSamplingFreq = 50d;
                        _dataManager.LibraryCallingRate = 20;
                        _dataManager.AccelBandwidth = AccelAsic.BW.BW_62_50;
                        _dataManager.MagDataRate = MagAsic.OutputDataRate.ODR_25;
                        break;
                    }

                case (byte)OperationModeflag.ModeIndex2:
                    {
                        _dataManager.AccelSamplingFreq = 100d;
                        _dataManager.MagSamplingFreq = 20d;
                        _dataManager.GyroSamplingFreq = 100d;
                        _dataManager.LibraryCallingRate = 10;
                        _dataManager.AccelBandwidth = AccelAsic.BW.BW_125_0;
                        _dataManager.GyroBandwidth = GyroAsic.BW.BW_53;
                        break;
                    }

                case (byte)OperationModeflag.ModeIndex3:
                    {
                        _dataManager.AccelSamplingFreq = 100d;
                        _dataManager.MagSamplingFreq = 25d;
                        _dataManager.GyroSamplingFreq = 100d;
                        _dataManager.LibraryCallingRate = 10;
                        _dataManager.AccelBandwidth = AccelAsic.BW.BW_125_0;
                        _dataManager.MagDataRate = MagAsic.OutputDataRate.ODR_25;
                        _dataManager.GyroBandwidth = GyroAsic.BW.BW_53;
                        break;
                    }

                case (byte)OperationModeflag.ModeIndex4:
                case (byte)OperationModeflag.ModeIndex5:
                case (byte)OperationModeflag.ModeIndex6:
                    {
                        _dataManager.AccelSamplingFreq = 100d;
                        _dataManager.MagSamplingFreq = 25d;
                        _dataManager.GyroSamplingFreq = 100d;
                        _dataManager.LibraryCallingRate = 10;
                        _dataManager.AccelBandwidth = AccelAsic.BW.BW_125_0;
                        _dataManager.MagDataRate = MagAsic.OutputDataRate.ODR_25;
                        _dataManager.GyroBandwidth = GyroAsic.BW.BW_53;
                        break;
                    }
            }

            _dataManager.ModeSettings(mode);
        }

        #endregion Private Functions
    }
}
