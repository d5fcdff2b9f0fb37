using System;
using System.Collections.Generic;
using AlgoPluginInterface;
using BSTUtil;

namespace AlgoPluginBSX3x
{
    /// <summary>
    /// BSX C# Wrapper
    /// </summary>
    public class ManagedApiWrapper
    {
        /// <summary>
        /// Value for 1g (acceleration due to earth gravity, in m/s^2)
        /// </summary>
        private const float _GRAVITY = 9.80665f;
        
        #region Enumeration
        /// <summary>
        /// The underlying byte values are mode identifiers; the string constants below are what the
        /// rest of this class uses as mode keys.
        /// </summary>
        public enum BSXMode : byte
        {
            /// <summary>
            /// BSX mode EComapss(ACC + MAG)
            /// </summary>
            ECOMPASS = 1,

            /// <summary>
            /// BSX mode M4G(ACC + MAG)
            /// </summary>
            M4G = 2,

            /// <summary>
            /// BSX mode IMU(ACC + GYRO)
            /// </summary>
            IMU = 3,

            /// <summary>
            /// BSX mode 9 Axis Normal(ACC + MAG + GYRO)
            /// </summary>
            NDOF = 4,

            /// <summary>
            /// BSX mode 9 Axis Fast magnetometer calibration (ACC + MAG + GYRO)
            /// </summary>
            NDOFWITHFMC = 5
        };
        #endregion
        #region Public Contants
        /// <summary>
        /// These display names are used as dictionary keys throughout, so renaming one changes the
        /// lookup keys too.
        /// </summary>
        public const string ACCEL = "Accel";
        public const string MAG = "Mag";
        public const string GYRO = "Gyro";
        public const string ECOMPASS = "E-Compass";
        public const string M4G = "M4G";
        public const string IMU = "IMU";
        public const string NORMALNDOF = "Normal9-DoF";
        public const string FMCNDOF = "FMC9-DoF";
        public const string GEORVNDOF = "NDoF GEORV";
        public const string FMCGEORVNDOF = "FMC9-DoF GEORV";

        //ConverstionType
        /// <summary>
        /// Raw code, without conversion
        /// </summary>
        public const string LSB = "LSB";

        //Virtual Sensors
        public const string RAWACCEL = "Raw-Acc";
        public const string RAWMAG = "Raw-Mag";
        public const string RAWGYRO = "Raw-Gyro";
        public const string CORACC = "Cor-Acc";
        public const string CORMAGSOFTIRON = "Cor-Mag(Soft iron)";
        public const string CORMAGSOFTIRONOFFSET = "Cor-Mag(Soft iron + Offset)";
        public const string CORGYRO = "Cor-Gyro";
        public const string FILTERACC = "Filter-Acc";
        public const string FILTERMAG = "Filter-Mag";
        public const string FILTERGYRO = "Filter-Gyro";

        public const string ORIENTATIONSENSOR = "Orientation sensor";
        public const string ROTATIONVECTOR = "Rotation vector";

        public const string GRAVITYSENSOR = "Gravity sensor";
        public const string LINEARACC = "Linear Acc sensor";

        //Android Kitkat sensors
        public const string STEPCOUNTER = "Step counter";
        public const string STEPDETECTOR = "Step detector";
        public const string SIGNIFICANTMOTION = "Significant motion";

        public const string GEOMAGROTATIONVECTOR = "Geo-Mag rotation vector";
        public const string GAMEROTATIONVECTOR = "Game rotation vector";

        //Constant time stamp
        private const int timeStamp = 1000;

        #endregion

        /// <summary>
        /// Instance for UnManagedLibrary
        /// </summary>
        private UnmanagedLibrary _objUnManagedLib;

        /// <summary>
        /// Stores modes supported for the set of sensor connected
        /// </summary>
        private List<string> _modesList;

        /// <summary>
        /// These hold the per-sensor configuration bytes; InitializeBSXLibrary takes its own arrays
        /// as arguments and does not read these fields.
        /// </summary>
        public byte[] _accelAsicConfigValues;
        public byte[] _magAsicConfigValues;
        public byte[] _gyroAsicConfigValues;

        /// <summary>
        /// Indicates Support Asics
        /// </summary>
        public byte SupportedAsics { get; set; }
        /// <summary>
        /// Defines the modes and supporting virtual sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictAccelVirtualSensors
        {
            get
            {
                return _dictAccelVirtualSensors;
            }
        }
        /// <summary>
        /// Defines the modes and supporting mag virtual sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictMagVirtualSensors
        {
            get
            {
                return _dictMagVirtualSensors;
            }
        }
        /// <summary>
        /// Defines the modes and supporting gyro virtual sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictGyroVirtualSensors
        {
            get
            {
                return _dictGyroVirtualSensors;
            }
        }

        /// <summary>
        /// Defines the modes and supporting heading, rotation and quaternion virtual sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictOrientationQuaternionSensors
        {
            get
            {
                return _dictOrientationQuaternionSensors;
            }
        }

        /// <summary>
        /// Defines the modes and supporting gravity and linear acceleration virtual sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictGravityLinearAccSensors
        {
            get { return _dictGravityLinearAccSensors; }
        }

        /// <summary>
        /// Defines the modes and supporting android kitkat sensors
        /// </summary>
        public Dictionary<string, Dictionary<string, List<long>>> DictAndroidKitkatSensors
        {
            get { return _dictAndroidKitkatSensors; }
        }
        /// <summary>
        /// Indicates current BSX mode
        /// </summary>
        public string CurrentMode
        {
            get 
            {
                return _currentMode;
            }
        }

        /// <summary>
        /// Defines all the modes and supporting sensor properties
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, List<long>>>> DictVirtualSensors
        {
            get 
            {
                return _dictVirtualSensors; 
            }
        }

        /// <summary>
        /// Stores modes supported for the set of sensor connected
        /// </summary>
        public List<string> ModesList
        {
            get
            {
                if (_modesList == null)
                {
                    // Throws KeyNotFoundException unless SupportedAsics is one of the three
                    // registered combinations (3, 5 or 7). The result is cached, so ResetModes
                    // must be called after SupportedAsics changes.
                    _modesList = new List<string>(_sensorAndSupportingModes[SupportedAsics]);
                }

                return _modesList;
            }
        }

        /// <summary>
        /// Defines default units of virtual sensors
        /// </summary>
        public Dictionary<string, string> DictVirtualSensorDefaultUnit
        {
            get 
            {
                return _dictVirtualSensorDefaultUnit; 
            }
        }

        /// <summary>
        /// Stores previous data received for accel, reused when an all-zero sample arrives
        /// </summary>
        private Data<int> _prevAccelData = new Data<int>();
        /// <summary>
        /// Stores previous data received for compass, reused when an all-zero sample arrives
        /// </summary>
        private Data<int> _prevMagData = new Data<int>();
        /// <summary>
        /// Initialise current BSX mode
        /// </summary>
        private string _currentMode = FMCNDOF;
        /// <summary>
        /// Input configurations for ACCEL_MAG
        /// </summary>
        private readonly byte ACCELMAG = 3;
        /// <summary>
        /// Input configurations for ACCEL_GYRO
        /// </summary>
        private readonly byte ACCELGYRO = 5;
        /// <summary>
        /// Input configurations for ACCEL_MAG_GYRO
        /// </summary>
        private readonly byte ACCELMAGGYRO = 7;
        /// <summary>
        /// Default constants
        /// </summary>
        private Dictionary<string, uint> _constantValuesForModes = new Dictionary<string, uint>(){{ECOMPASS, 0x18045}, {M4G,0x18105}, 
                                                     {IMU, 0x80411}, {NORMALNDOF, 0xD8815},{FMCNDOF, 0xE2815},{GEORVNDOF, 0x1D8815},{FMCGEORVNDOF, 0x1E2855}};

        
        /// <summary>
        /// Input configurations  
        /// </summary>
        public Dictionary<string, byte[]> _configValuesForModes = new Dictionary<string, byte[]>();

        /// <summary>
        /// Mode supported for Accel and Mag
        /// </summary>
        private string[] _modesSupportedForAccelMag = new string[] {ECOMPASS, M4G };

        /// <summary>
        /// Mode supported for Accel and Gyro
        /// </summary>
        private string[] _modesSupportedForAccelGyro = new string[] {IMU};

        /// <summary>
        /// Mode supported for all 3 sensors
        /// </summary>
        private string[] _modesSupportedForAccelMagGyro = new string[] {ECOMPASS, M4G, IMU, NORMALNDOF, FMCNDOF, GEORVNDOF, FMCGEORVNDOF};
        /// <summary>
        /// Dictionary for list of modes supported for different sensor combination
        /// </summary>
        private Dictionary<byte, string[]> _sensorAndSupportingModes = new Dictionary<byte, string[]>();
        /// <summary>
        /// virtual sensor default units
        /// </summary>
        private Dictionary<string, string> _dictVirtualSensorDefaultUnit = new Dictionary<string, string>(){{RAWACCEL, "m/s2"}, {RAWMAG, "µT"}, 
                                                                                                            {RAWGYRO, "°/s"}, {CORACC, "m/s2"},
                                                                                                            {CORMAGSOFTIRON, "µT"}, {CORMAGSOFTIRONOFFSET, "µT"},
                                                                                                            {CORGYRO, "°/s"}, {FILTERACC, "m/s2"},
                                                                                                            {FILTERMAG, "µT"}, {FILTERGYRO, "°/s"},
                                                                                                            {ORIENTATIONSENSOR, "Deg"}, {ROTATIONVECTOR, "Default"},
                                                                                                            {GRAVITYSENSOR, "m/s2"}, {LINEARACC, "m/s2"},
                                                                                                            {STEPCOUNTER, "Steps"}, {STEPDETECTOR, "Default"},
                                                                                                            {SIGNIFICANTMOTION, "Default"}, {GEOMAGROTATIONVECTOR, "Default"},
                                                                                                            {GAMEROTATIONVECTOR, "Default"}};

        /// <summary>
        /// Accel virtual sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictAccelVirtualSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {RAWACCEL, new Dictionary<string, List<long>>(){{"m/s2", new List<long>(){-20, 20, 2}}, {"g", new List<long>(){-2, 2, 3}}}},
                         {CORACC, new Dictionary<string, List<long>>(){{"m/s2", new List<long>(){-20, 20, 2}}, {"g", new List<long>(){-2, 2, 3}}}},
                         {FILTERACC, new Dictionary<string, List<long>>(){{"m/s2", new List<long>(){-20, 20, 2}}, {"g", new List<long>(){-2, 2, 3}}}}};

        /// <summary>
        /// Mag virtual sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictMagVirtualSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {RAWMAG, new Dictionary<string, List<long>>(){{"µT", new List<long>(){-3000, 3000, 0}}}},
                         {CORMAGSOFTIRON, new Dictionary<string, List<long>>(){{"µT", new List<long>(){-3000, 3000, 0}}}},
                         {CORMAGSOFTIRONOFFSET, new Dictionary<string, List<long>>(){{"µT", new List<long>(){-3000, 3000, 0}}}},
                         {FILTERMAG, new Dictionary<string, List<long>>(){{"µT", new List<long>(){-3000, 3000, 0}}}}};

        /// <summary>
        /// Gyro virtual sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictGyroVirtualSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {RAWGYRO, new Dictionary<string, List<long>>(){{"°/s", new List<long>(){-2000, 2000, 3}}, {"rad/s", new List<long>(){-35, 35, 4}}}},
                         {CORGYRO, new Dictionary<string, List<long>>(){{"°/s", new List<long>(){-2000, 2000, 3}}, {"rad/s", new List<long>(){-35, 35, 4}}}},
                         {FILTERGYRO, new Dictionary<string, List<long>>(){{"°/s", new List<long>(){-2000, 2000, 3}}, {"rad/s", new List<long>(){-35, 35, 4}}}}};

        /// <summary>
        /// Heading, rotation and quaternion virtual sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictOrientationQuaternionSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {ORIENTATIONSENSOR, new Dictionary<string, List<long>>(){{"Deg", new List<long>(){-180, 360, 3}}}},
                         {ROTATIONVECTOR, new Dictionary<string, List<long>>(){{"Default", new List<long>(){-1, 1, 4}}}},
                         {GEOMAGROTATIONVECTOR, new Dictionary<string, List<long>>(){{"Default", new List<long>(){-1, 1, 4}}}},
                         {GAMEROTATIONVECTOR, new Dictionary<string, List<long>>(){{"Default", new List<long>(){-1, 1, 4}}}}};

        /// <summary>
        /// Gravity and linear acceleration virtual sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictGravityLinearAccSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {GRAVITYSENSOR,new Dictionary<string, List<long>>(){{"m/s2", new List<long>(){-20, 20, 2}}}},
                         {LINEARACC,new Dictionary<string, List<long>>(){{"m/s2", new List<long>(){-20, 20, 2}}}}};

        /// <summary>
        /// Android kitkat sensors
        /// </summary>
        private Dictionary<string, Dictionary<string, List<long>>> _dictAndroidKitkatSensors = new Dictionary<string, Dictionary<string, List<long>>>(){
                         {STEPCOUNTER, new Dictionary<string, List<long>>(){{"Steps", new List<long>(){0, long.MaxValue, 1}}}},
                         {STEPDETECTOR, new Dictionary<string, List<long>>(){{"Default", new List<long>(){0, 1, 1}}}},
                         {SIGNIFICANTMOTION,new Dictionary<string, List<long>>(){{"Default", new List<long>(){0, 1, 1}}}}};

        /// <summary>
        /// combination of all virtual sensors for all modes
        /// </summary>
        private Dictionary<string, Dictionary<string, Dictionary<string, List<long>>>> _dictVirtualSensors = new Dictionary<string, Dictionary<string, Dictionary<string, List<long>>>>();

        /// <summary>
        /// Axes names for all sensors
        /// </summary>
        public List<string> DefaultAxesNames = new List<string>() { "X", "Y", "Z" };
        /// <summary>
        /// Quaternion axes names
        /// </summary>
        public List<string> QuaternionAxesNames = new List<string>() { "W", "X", "Y", "Z" };
        /// <summary>
        /// Rotation axes names
        /// </summary>
        public List<string> RotationAxesNames = new List<string>() { "H", "P", "R" };
        /// <summary>
        /// Android kitkat sensors
        /// </summary>
        public List<string> stepCountAxisName = new List<string>() { "Step Count" };
        /// <summary>
        /// Each Android KitKat sensor reports a single value, so each of these lists has one axis
        /// name.
        /// </summary>
        public List<string> stepDetectAxisName = new List<string>() { "Step detection status" };
        public List<string> significantMotionAxisName = new List<string>() { "Significant motion status" };

        /// <summary>
        /// Constructor for ManagedApiWrapper
        /// </summary>
        public ManagedApiWrapper()
        {
            // Defaults to all three sensors, so ModesList offers every mode unless this is changed
            // before the first read.
            SupportedAsics = ACCELMAGGYRO;
            
            // Adding supported modes for different sensor combination
            _sensorAndSupportingModes.Add(ACCELMAG, _modesSupportedForAccelMag);
            _sensorAndSupportingModes.Add(ACCELGYRO, _modesSupportedForAccelGyro);
            _sensorAndSupportingModes.Add(ACCELMAGGYRO, _modesSupportedForAccelMagGyro);

            // E-Compass exposes accel, mag, orientation, rotation and geo-mag rotation vectors
            // plus significant motion. It has no gyro, game rotation, gravity, linear acc, step
            // counter or step detector entries.
            Dictionary<string, Dictionary<string, List<long>>> dictVirtualsensorValues = new Dictionary<string, Dictionary<string, List<long>>>();
            foreach(KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAccelVirtualSensors)
            {
                // The inner unit dictionaries and range lists are shared by reference with the
                // group tables, not copied. Add throws if two groups ever use the same sensor
                // name.
                dictVirtualsensorValues.Add(item.Key, item.Value);
            }
            
            foreach(KeyValuePair<string, Dictionary<string, List<long>>> item in _dictMagVirtualSensors)
            {
                dictVirtualsensorValues.Add(item.Key, item.Value);
            }
            foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictOrientationQuaternionSensors)
            {
                // The game rotation vector is left out of the E-Compass set.
                if (item.Key != GAMEROTATIONVECTOR)
                {
                    dictVirtualsensorValues.Add(item.Key, item.Value);
                }
            }
            
            // Only significant motion is added from the Android KitKat group in this mode.
            dictVirtualsensorValues.Add(SIGNIFICANTMOTION, _dictAndroidKitkatSensors[SIGNIFICANTMOTION]);
            
            _dictVirtualSensors.Add(ECOMPASS, dictVirtualsensorValues);

            {
                Dictionary<string, Dictionary<string, List<long>>> virtualsensorValues = new Dictionary<string, Dictionary<string, List<long>>>();
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAccelVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictMagVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictGyroVirtualSensors)
                {
                    // M4G takes only the corrected gyro entry from the gyro group.
                    if (item.Key == CORGYRO)
                    {
                        virtualsensorValues.Add(item.Key, item.Value);
                    }
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictOrientationQuaternionSensors)
                {
                    if (item.Key != GAMEROTATIONVECTOR)
                    {
                        virtualsensorValues.Add(item.Key, item.Value);
                    }
                }

                // M4G gets all three Android KitKat sensors but no gravity or linear acc entries.
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAndroidKitkatSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                _dictVirtualSensors.Add(M4G, virtualsensorValues);
            }

            {
                Dictionary<string, Dictionary<string, List<long>>> virtualsensorValues = new Dictionary<string, Dictionary<string, List<long>>>();
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAccelVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                // IMU has no mag entries but includes the full gyro, orientation, gravity and
                // KitKat groups.
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictGyroVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictOrientationQuaternionSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictGravityLinearAccSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAndroidKitkatSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                // The indexer is used here and below, so it overwrites any entry rather than
                // throwing on a duplicate key like Add does.
                _dictVirtualSensors[IMU] = virtualsensorValues;
            }

            {
                Dictionary<string, Dictionary<string, List<long>>> virtualsensorValues = new Dictionary<string, Dictionary<string, List<long>>>();
                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAccelVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictMagVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictGyroVirtualSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictOrientationQuaternionSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictGravityLinearAccSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                foreach (KeyValuePair<string, Dictionary<string, List<long>>> item in _dictAndroidKitkatSensors)
                {
                    virtualsensorValues.Add(item.Key, item.Value);
                }

                // All four 9-DoF modes share one dictionary instance, so a change made through one
                // mode's entry shows up in all four.
                _dictVirtualSensors[NORMALNDOF] = virtualsensorValues;
                _dictVirtualSensors[FMCNDOF] = virtualsensorValues;
                _dictVirtualSensors[GEORVNDOF] = virtualsensorValues;
                _dictVirtualSensors[FMCGEORVNDOF] = virtualsensorValues;
            }
        }

        /// <summary>
        /// Initialise BSX wrapper
        /// Load the BSX library dynamically
        /// </summary>
        /// <param name="bsxLib">bsx library file name</param>
        public void Initialise(string bsxLib)
        {
            // loading unmanged library BSX
            if (_objUnManagedLib != null)
            {
                // Any library already loaded is released before the new one is loaded, so calling
                // this again switches the library.
                _objUnManagedLib.Dispose();
            }
            _objUnManagedLib = new UnmanagedLibrary(bsxLib);
        }

        /// <summary>
        /// Free the BSX wrapper dynamically loaded libraries
        /// </summary>
        public void Dispose()
        {
            // The field keeps its reference after disposal, so any later library call goes to the
            // disposed instance until Initialise runs again.
            if (_objUnManagedLib != null)
            {
                _objUnManagedLib.Dispose();
            }
        }

        /// <summary>
        /// Get display range for accel virtual sensor in specified unit
        /// </summary>
        /// <param name="virtualsensor">virtual sensor</param>
        /// <param name="unit">unit</param>
        /// <param name="range">range</param>
        /// <returns>true: if range of virtual sensor is found, false: if range of virtual sensor is not found</returns>
        public bool GetAccelDisplayRange(string virtualsensor, string unit, out List<long> range)
        {
            range = null;
            if (!_dictAccelVirtualSensors.ContainsKey(virtualsensor))
            {
                return false;
            }

            // Returns a copy, so callers can edit it without changing the shared table. An unknown
            // unit for a known sensor throws KeyNotFoundException instead of returning false.
            range = new List<long>(_dictAccelVirtualSensors[virtualsensor][unit]);

            return true;
        }

        private void CopyToUnmanagedData(Data<short> managedData, out BsxDataStructures.AxesData unmanagedData)
        {
            // The int-to-short narrowing is left to the field assignments of the library
            // structure.
            unmanagedData.DataX = managedData.DataX;
            unmanagedData.DataY = managedData.DataY;
            unmanagedData.DataZ = managedData.DataZ;
        }


        private void CopyToUnmanagedData(Data<float> managedData, out BsxDataStructures.AxesDataInFloat unmanagedData)
        {
            unmanagedData.DataX = managedData.DataX;
            unmanagedData.DataY = managedData.DataY;
            unmanagedData.DataZ = managedData.DataZ;
        }

        private void CopyToManagedData(BsxDataStructures.AxesData unmanagedData, ref BaseData<int> baseData)
        {
            Data<int> data = new Data<int>();
            data.DataX = unmanagedData.DataX;
            data.DataY = unmanagedData.DataY;
            data.DataZ = unmanagedData.DataZ;
            
            // A new object replaces the caller's reference; the object the caller passed in is not
            // modified.
            baseData = data;
        }

        private void CopyToManagedData(BsxDataStructures.AxesDataInFloat unmanagedData, ref BaseData<float> baseData)
        {
            Data<float> data = new Data<float>();
            data.DataX = unmanagedData.DataX;
            data.DataY = unmanagedData.DataY;
            data.DataZ = unmanagedData.DataZ;
            
            baseData = data;
        }

        /// <summary>
        /// Copy to manaed data specific conversion in G
        /// </summary>
        /// <param name="unmanagedData">unamanaged data</param>
        /// <param name="data">data before conversion</param>
        private void CopyToManagedDataInG(BsxDataStructures.AxesDataInFloat unmanagedData, ref BaseData<float> data)
        {
            Data<float> tempData = new Data<float>();
            // Converts m/s2 to g by dividing by standard gravity. For example, 19.6133 m/s2
            // becomes 2.0 g.
            tempData.DataX = unmanagedData.DataX / _GRAVITY;
            tempData.DataY = unmanagedData.DataY / _GRAVITY;
            tempData.DataZ = unmanagedData.DataZ / _GRAVITY;

            data = tempData;
        }

        private void CopyToManagedEulerData(BsxDataStructures.EulerInFloat unmanagedData, ref BaseData<float> baseData)
        {
            // The result is an EulerData, so callers that need axis fields must expect heading,
            // pitch and roll instead of X, Y and Z.
            EulerData<float> eulerData = new EulerData<float>();
            eulerData.Heading = unmanagedData.Heading;
            eulerData.Pitch = unmanagedData.Pitch;
            eulerData.Roll = unmanagedData.Roll;
           
            baseData = eulerData;
        }

        private void CopyToManagedQuaternionData(BsxDataStructures.QuaternionInFloat unmanagedData, ref BaseData<float> baseData)
        {
            QuaternionData<float> quaternionData = new QuaternionData<float>();
            quaternionData.DataX = unmanagedData.DataX;
            quaternionData.DataY = unmanagedData.DataY;
            quaternionData.DataZ = unmanagedData.DataZ;
            quaternionData.DataW = unmanagedData.DataW;
            
            baseData = quaternionData;
        }

        private void CopyToManagedQuaternionData(BsxDataStructures.Quaternion unmanagedData, ref BaseData<short> baseData)
        {
            QuaternionData<short> quaternionData = new QuaternionData<short>();
            quaternionData.DataX = unmanagedData.DataX;
            quaternionData.DataY = unmanagedData.DataY;
            quaternionData.DataZ = unmanagedData.DataZ;
            quaternionData.DataW = unmanagedData.DataW;

            baseData = quaternionData;
        }
        
        /// <summary>
        /// Initialize BSX Library 
        /// </summary>
        /// <param name="accelConfig">Configuration values for asic1</param>
        /// <param name="magConfig">Configuration values for asic2</param>
        /// <param name="gyroConfig">Configuration values for asic3</param>
        public unsafe void InitializeBSXLibrary(byte[] accelConfig, byte[] magConfig, byte[] gyroConfig, string bsxMode)
        {
            BsxDataStructures.InitParam initParam = new BsxDataStructures.InitParam();
            // The arrays stay pinned only inside this block, so the library must receive and use
            // the pointers before it ends. A null array yields a null pointer here. bsxMode must
            // already be a key in _configValuesForModes, or KeyNotFoundException is thrown before
            // the library is called.
            fixed (byte* accelConfigPtr = accelConfig, magConfigPtr = magConfig, gyroConfigPtr = gyroConfig, usrCaseConfigPtr = _configValuesForModes[bsxMode])
            {
                initParam.accelspec = accelConfigPtr;
                initParam.magspec = magConfigPtr;
                initParam.gyrospec = gyroConfigPtr;
                initParam.usecase = usrCaseConfigPtr;
                _objUnManagedLib.BsxInit(&initParam);
                // A status of 0 is only written to the trace log; initialisation carries on and
                // nothing is thrown.
                if (initParam.accelspec_status == 0)
                {
                    BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Wrong config values for Accel config values \n");
                }
                if (initParam.magspec_status == 0)
                {
                    BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Wrong config values for Mag config values \n");
                }
                if (initParam.gyrospec_status == 0)
                {
                    BSTTraceLog.WriteLineIf(BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Wrong config values for Gyro config values \n");
                }
            }
        }

        /// <summary>
        /// Get BSX library version
        /// </summary>
        /// <returns>returns BSX library version</returns>
        public unsafe Version GetLibraryVersion()
        {
            BsxDataStructures.LibraryVersion bsxVersion = new BsxDataStructures.LibraryVersion();
            _objUnManagedLib.GetBsxVersion(&bsxVersion);
            
            return new Version(bsxVersion.Major, bsxVersion.Minor, bsxVersion.MajorbugFix, bsxVersion.MinorbugFix);
        }

        /// <summary>
        /// Corrsponding opmode and config files will be set to BSX library
        /// </summary>
        /// <param name="mode">Operating mode of BSX algorithm</param>
        public unsafe void SetOperationMode(string mode)
        {
            // The current mode is recorded before the lookup below. For an unknown mode, the
            // lookup throws but CurrentMode already reports the new name.
            _currentMode = mode;
            BsxDataStructures.WorkingModes workingMode = new BsxDataStructures.WorkingModes();
            workingMode.opMode = _constantValuesForModes[mode];
            if (string.Compare(mode, ECOMPASS) == 0)
            {
                // The use-case configuration is always sent before the working mode in every
                // branch. The config bytes for the mode must already be present in
                // _configValuesForModes.
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }
            
            else if (string.Compare(mode, M4G) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }

            else if (string.Compare(mode, IMU) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }

            else if (string.Compare(mode, NORMALNDOF) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }

            else if (string.Compare(mode, GEORVNDOF) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }

            else if (string.Compare(mode, FMCGEORVNDOF) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }

            else if (string.Compare(mode, FMCNDOF) == 0)
            {
                fixed (byte* usrCaseConfigPtr = _configValuesForModes[mode])
                {
                    _objUnManagedLib.SetBsxUsecaseConfig(usrCaseConfigPtr);
                }

                _objUnManagedLib.SetBsxWorkingMode(&workingMode);
            }
        }

        /// <summary>
        /// Sets sensor to virtual mode as indicated by modeValue
        /// </summary>
        /// <param name="modeValue">virtual sensor mode</param>
        public unsafe void SetModeinBsxLibrary(int modeValue)
        {
            BsxDataStructures.WorkingModes opModeData = new BsxDataStructures.WorkingModes();
            // The value is passed through as a raw op-mode without checking it against the known
            // mode constants. A negative int becomes a large uint.
            opModeData.opMode = (uint)modeValue;
            _objUnManagedLib.SetBsxWorkingMode(&opModeData);
        }

        /// <summary>
        /// Converts one set of samples and passes it to the library in a single step. Any sample
        /// may be null, and its input slot is then left at default values.
        /// </summary>
        public unsafe void SendRawData(Data<int> accelData, Data<int> magData, Data<int> gyroData,
            int tick)
        {
            BsxDataStructures.LibraryInput inputData = DataToBsxLibrary(accelData, magData, gyroData,
                tick);

            _objUnManagedLib.DoStep(&inputData);
        }


        /// <summary>
        /// Builds the BSX library input; an all-zero accel or mag sample is replaced by the previous one.
        /// </summary>
        /// <param name="accelData">Accel data contents</param>
        /// <param name="magData">Magnetometer data contents</param>
        /// <param name="gyroData">Gyro data contents</param>
        private BsxDataStructures.LibraryInput DataToBsxLibrary(Data<int> accelData, Data<int> magData, Data<int> gyroData, int tick)
        {
            BsxDataStructures.LibraryInput inputData = new BsxDataStructures.LibraryInput();

            if (accelData != null)
            {
                // An all-zero accel sample is treated as missing and replaced by the last non-zero
                // one. Before any non-zero sample has arrived, the stored sample is a fresh
                // Data<int>.
                if (accelData.DataX == 0 && accelData.DataY == 0 && accelData.DataZ == 0)
                {
                    accelData = _prevAccelData;
                }
                else
                {
                    // This keeps a reference to the caller's object, not a copy, so later changes
                    // to that object also change what a future all-zero sample falls back to.
                    _prevAccelData = accelData;
                }

                inputData.accel.data.DataX = accelData.DataX;
                inputData.accel.data.DataY = accelData.DataY;
                inputData.accel.data.DataZ = accelData.DataZ;
                // The tick is scaled by 1000 in int arithmetic and then cast to uint. A tick above
                // 2147483 wraps, and a negative tick also turns into a large unsigned value. For
                // example, tick 5 gives 5000.
                inputData.accel.time_stamp = (uint)(tick * timeStamp);
            }
            
            if (magData != null)
            {
                // Mag samples follow the same all-zero rule as accel, with their own separate
                // fallback.
                if (magData.DataX == 0 && magData.DataY == 0 && magData.DataZ == 0)
                {
                    magData = _prevMagData;
                }
                else
                {
                    _prevMagData = magData;
                }

                inputData.mag.data.DataX = magData.DataX;
                inputData.mag.data.DataY = magData.DataY;
                inputData.mag.data.DataZ = magData.DataZ;
                inputData.mag.time_stamp = (uint)(tick * timeStamp);
            }
            
            // Gyro samples are never replaced: an all-zero gyro sample is passed on as it is.
            if (gyroData != null)
            {
                inputData.gyro.data.DataX = gyroData.DataX;
                inputData.gyro.data.DataY = gyroData.DataY;
                inputData.gyro.data.DataZ = gyroData.DataZ;
                inputData.gyro.time_stamp = (uint)(tick * timeStamp);
            }
            return inputData;
        }

        /// <summary>
        /// sensor accel data in  ms2
        /// </summary>
        /// <param name="data">raw data in ms2</param>
        public unsafe void GetRawAccelDataInMs2(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelRawData(&bsxAccelData);

            // Copy to managed data
            CopyToManagedData(bsxAccelData, ref data);
        }

        /// <summary>
        /// sensor accel data in G
        /// </summary>
        /// <param name="data">raw data in G</param>
        public unsafe void GetRawAccelDataInG(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelRawData(&bsxAccelData);

            // Copy to managed data
            CopyToManagedDataInG(bsxAccelData, ref data);
        }

        /// <summary>
        /// sensor Mag data Mtesla
        /// </summary>
        /// <param name="data">raw data in MTesla</param>
        public unsafe void GetRawMagDataInMTesla(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxMagData;
            _objUnManagedLib.GetMagRawData(&bsxMagData);

            // Copy to managed data
            CopyToManagedData(bsxMagData, ref data);
        }

        /// <summary>
        /// Sensor gyro data in Dps
        /// </summary>
        /// <return name="data">rawdata in DPS</return>
        public unsafe void GetRawGyroDataInDps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroRawDataDps(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Sensor gyro data in Radians per second
        /// </summary>
        /// <returns>rawdata in Rps</returns>
        public unsafe void GetRawGyroDataInRps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroRawDataRps(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Mode corrected Acceleromter Data in m/s2.
        /// </summary>
        /// <returns>Mode corrected Accelerometer Data</returns>
        public unsafe void GetCorreAccelDataInMs2(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelCorrectedData(&bsxAccelData);

            // Copy to managed data
            CopyToManagedData(bsxAccelData, ref data);
        }

        /// <summary>
        /// Mode corrected Acceleromter Data in 'G'.
        /// </summary>
        /// <returns>Mode corrected Accelerometer Data</returns>
        public unsafe void GetCorreAccelDataInG(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelCorrectedData(&bsxAccelData);

            // Copy to managed data
            CopyToManagedDataInG(bsxAccelData, ref data);
        }

        /// <summary>
        /// Get corected Mag data (SI)
        /// </summary>
        /// <returns>Mag data</returns>
        public unsafe void GetCorrectedMagDataInMTesla(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxMagData;
            _objUnManagedLib.GetMagCorrectedData(&bsxMagData);

            // Copy to managed data
            CopyToManagedData(bsxMagData, ref data);
        }

        /// <summary>
        /// Get corected Mag data on which only soft iron has been applied (SI)
        /// </summary>
        /// <returns>Mag data</returns>
        public unsafe void GetSoftIronCorrectedMagDataInMTesla(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxMagData;
            _objUnManagedLib.GetMagSoftironCorrectedData(&bsxMagData);

            // Copy to managed data
            CopyToManagedData(bsxMagData, ref data);
        }

        /// <summary>
        /// Mode corrected Gyroscope Data in Dps.
        /// </summary>
        /// <returns>Gyroscope data mode corrected</returns>
        public unsafe void GetCorrecGyroDataInDps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroCorrectedDpsData(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Mode corrected Gyroscope Data in Rps.
        /// </summary>
        /// <returns>Gyroscope data mode corrected</returns>
        public unsafe void GetCorrecGyroDataInRps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroCorrectedRpsData(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Filter Accelerometer Data in m/s2.
        /// </summary>
        /// <returns>Filter Accelerometer Data</returns>
        public unsafe void GetFilteredAccelDataInMs2(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelFilteredData1(&bsxAccelData);

            // Copy to managed data
            CopyToManagedData(bsxAccelData, ref data);
        }

        /// <summary>
        /// Filter Accelerometer Data in 'G'.
        /// </summary>
        /// <returns>Filter Accelerometer Data</returns>
        public unsafe void GetFilteredAccelDataInG(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxAccelData;
            _objUnManagedLib.GetAccelFilteredData1(&bsxAccelData);

            // Copy to managed data
            CopyToManagedDataInG(bsxAccelData, ref data);
        }

        /// <summary>
        /// Mode corrected filtered Mag Data in microTesla.
        /// </summary>
        /// <returns>Filtered magnetometer Data</returns>
        public unsafe void GetFilteredMagDataInMTesla(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxMagData;
            _objUnManagedLib.GetMagFilteredData1(&bsxMagData);

            // Copy to managed data
            CopyToManagedData(bsxMagData, ref data);
        }

        /// <summary>
        /// Filter Gyroscope Data in Dps.
        /// </summary>
        /// <returns>Filter Gyroscope Data</returns>
        public unsafe void GetFilteredGyroDataInDps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroFilteredData1Dps(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Filter Gyroscope Data in Rps.
        /// </summary>
        /// <returns>Filter Gyroscope Data</returns>
        public unsafe void GetFilteredGyroDataInRps(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGyroData;
            _objUnManagedLib.GetGyroFilteredData1Rps(&bsxGyroData);

            // Copy to managed data
            CopyToManagedData(bsxGyroData, ref data);
        }

        /// <summary>
        /// Get euler orientation data in degrees
        /// </summary>
        public unsafe void GetOrientationData(ref BaseData<float> eulerData)
        {
            BsxDataStructures.EulerInFloat bsxEulerData;
            _objUnManagedLib.GetOrientationDataEulerDegree(&bsxEulerData);

            // Copy to managed data
            CopyToManagedEulerData(bsxEulerData, ref eulerData);
        }

        /// <summary>
        /// Obtain the estimated heading accuracy of Orientation sensor
        /// </summary>
        public unsafe float GetHeadingAccuracyInDeg()
        {
            // This value is whatever the library writes; it is left unassigned in managed code
            // until the call returns.
            float data;
            _objUnManagedLib.GetHeadingAccuracyDegree(&data);
            return data;
        }

        /// <summary>
        /// Obtain Orientation sensor status value
        /// </summary>
        public unsafe byte GetOrientationDataStatus()
        {
            byte status;
            _objUnManagedLib.GetOrientationDataStatus(&status);
            return status;
        }

        /// <summary>
        /// Gets Quaternion data for orientation or rotation vector
        /// </summary>
        /// <param name="quaternion">quaternion data</param>
        public unsafe void GetQuaternionData(ref BaseData<float> quaternion)
        {
            BsxDataStructures.QuaternionInFloat bsxQuaternionData;
            _objUnManagedLib.GetOrientationDataQuat(&bsxQuaternionData);

            // The heading, pitch and roll are not involved here; this returns the quaternion form
            // of the orientation output.
            CopyToManagedQuaternionData(bsxQuaternionData, ref quaternion);
        }

        /// <summary>
        /// Gets Quaternion data for Geo-Mag rotation vector
        /// </summary>
        /// <param name="quaternion">quaternion data</param>
        public unsafe void GetGeoMagRotationData(ref BaseData<float> quaternion)
        {
            BsxDataStructures.QuaternionInFloat bsxQuaternionData;
            _objUnManagedLib.GetOrientationDataQuat(&bsxQuaternionData);

            CopyToManagedQuaternionData(bsxQuaternionData, ref quaternion);
        }

        /// <summary>
        /// Obtain gravity reference to earth values
        /// </summary>
        public unsafe void GetGravityDataInMs2(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxGravityData;
            _objUnManagedLib.GetGravity(&bsxGravityData);

            //copy to to managed data
            CopyToManagedData(bsxGravityData, ref data);
        }

        /// <summary>
        /// Obtain linear acceleration values
        /// </summary>
        public unsafe void GetLinearAccelDataInMs2(ref BaseData<float> data)
        {
            BsxDataStructures.AxesDataInFloat bsxLinearAccelData;
            _objUnManagedLib.GetLinearAccel(&bsxLinearAccelData);

            //copy to to managed data
            CopyToManagedData(bsxLinearAccelData, ref data);
        }

        /// <summary>
        /// Obtain the calibration accuracy of the Accelerometer
        /// </summary>
        public unsafe byte GetAccelCalibrationAccuracy()
        {
            byte accelAccuracy;
            _objUnManagedLib.GetAccelCalibAccuracy(&accelAccuracy);
            return accelAccuracy;
        }

        /// <summary>
        /// Obtain the calibration accuracy of the Magnetometer.
        /// </summary>
        public unsafe byte GetMagCalibrationAccuracy()
        {
            byte magAccuracy;
            _objUnManagedLib.GetMagCalibAccuracy(&magAccuracy);
            return magAccuracy;
        }

        /// <summary>
        /// Obtain the calibration accuracy of the Gyro
        /// </summary>
        public unsafe byte GetGyroCalibrationAccuracy()
        {
            byte gyroAccuracy;
            _objUnManagedLib.GetGyroCalibAccuracy(&gyroAccuracy);
            return gyroAccuracy;
        }

        /// <summary>
        /// Clears the cached list of supported modes
        /// </summary>
        public void ResetModes()
        {
            // The next ModesList read rebuilds the list from the current SupportedAsics value.
            _modesList = null;
        }

        /// <summary>
        /// Function to Control the BSX library reset
        /// </summary>
        public void ResetLibrary()
        {
            _objUnManagedLib.ResetBsx();
        }

        /// <summary>
        /// Reset acceleromter calibration status 
        /// </summary>
        public void ResetAccelCalibrationStatus()
        {
            _objUnManagedLib.ResetAccelCalibration();
        }

        /// <summary>
        /// Reset magnetometer calibration status
        /// </summary>
        public void ResetMagCalibrationStatus()
        {
            _objUnManagedLib.ResetMagCalibration();
        }

        /// <summary>
        /// Reset gyroscope calibration status
        /// </summary>
        public void ResetGyroCalibrationStatus()
        {
            _objUnManagedLib.ResetGyroCalibration();
        }

        /// <summary>
        /// Setting Acceleromter data rate
        /// </summary>
        /// <param name="dataRate">dataRate to be set</param>
        public void SetAccelDataRate(short dataRate)
        {
            _objUnManagedLib.SetAccelDataRate(dataRate);
        }

        /// <summary>
        /// Setting Accelerometer range
        /// </summary>
        /// <param name="range">Range to be set</param>
        public void SetAccelRange(short range)
        {
            short accelRange = 0;
            // Maps a range in g to the library's index: 2→0, 4→1, 8→2, 16→3. Any other value
            // leaves the index at 0, the same as 2 g.
            switch (range)
            {
                case 2:
                    accelRange = 0;
                    break;
                case 4:
                    accelRange = 1;
                    break;
                case 8:
                    accelRange = 2;
                    break;
                case 16:
                    accelRange = 3;
                    break;
            }
            _objUnManagedLib.SetAccelRange(accelRange);
        }

        /// <summary>
        /// Set magnetometer data rate
        /// </summary>
        /// <param name="dataRate">Data rate</param>
        public void SetMagDataRate(short dataRate)
        {
            _objUnManagedLib.SetMagDataRate(dataRate);
        }

        /// <summary>
        /// Set Sic Matrix
        /// </summary>
        /// <param name="sicData">user created input sic Matrix</param>
        public void SetSoftIronMatrix(SoftIronMatrixData sicData)
        {
            BsxDataStructures.SicMatrix bsxSicData = new BsxDataStructures.SicMatrix();

            // The three rows are copied element by element in the same order in both directions,
            // which keeps a matrix read by GetSoftIronMatrix the same when it is set back.
            bsxSicData.DataOne.DataX = sicData.MatrixOne.DataX;
            bsxSicData.DataOne.DataY = sicData.MatrixOne.DataY;
            bsxSicData.DataOne.DataZ = sicData.MatrixOne.DataZ;
            bsxSicData.DataTwo.DataX = sicData.MatrixTwo.DataX;
            bsxSicData.DataTwo.DataY = sicData.MatrixTwo.DataY;
            bsxSicData.DataTwo.DataZ = sicData.MatrixTwo.DataZ;
            bsxSicData.DataThree.DataX = sicData.MatrixThree.DataX;
            bsxSicData.DataThree.DataY = sicData.MatrixThree.DataY;
            bsxSicData.DataThree.DataZ = sicData.MatrixThree.DataZ;

            _objUnManagedLib.SetSoftIronCorrectionMatrix(bsxSicData);
        }

        /// <summary>
        /// Get Sic Matrix
        /// </summary>
        /// <returns>Current Sic matrix</returns>
        public unsafe SoftIronMatrixData GetSoftIronMatrix()
        {
            BsxDataStructures.SicMatrix bsxSicData;
            SoftIronMatrixData sicMatrixData = new SoftIronMatrixData();
            // The rows are created before the native call so the copy below never writes into a
            // null row.
            sicMatrixData.MatrixOne = new Data<float>();
            sicMatrixData.MatrixTwo = new Data<float>();
            sicMatrixData.MatrixThree = new Data<float>();

            _objUnManagedLib.GetSoftIronCorrectionMatrix(&bsxSicData);

            sicMatrixData.MatrixOne.DataX = bsxSicData.DataOne.DataX;
            sicMatrixData.MatrixOne.DataY = bsxSicData.DataOne.DataY;
            sicMatrixData.MatrixOne.DataZ = bsxSicData.DataOne.DataZ;
            sicMatrixData.MatrixTwo.DataX = bsxSicData.DataTwo.DataX;
            sicMatrixData.MatrixTwo.DataY = bsxSicData.DataTwo.DataY;
            sicMatrixData.MatrixTwo.DataZ = bsxSicData.DataTwo.DataZ;
            sicMatrixData.MatrixThree.DataX = bsxSicData.DataThree.DataX;
            sicMatrixData.MatrixThree.DataY = bsxSicData.DataThree.DataY;
            sicMatrixData.MatrixThree.DataZ = bsxSicData.DataThree.DataZ;

            return sicMatrixData;
        }

        /// <summary>
        /// Obtain Flip gesture status
        /// </summary>
        public unsafe byte GetFlipGestureStatus()
        {
            byte flipPosition;
            _objUnManagedLib.GetFlipGestureStatus(&flipPosition);
            return flipPosition;
        }

        /// <summary>
        /// Gets the current Flip gesture Angle
        /// </summary>
        /// <returns>Current Flip gesture angle</returns>
        public unsafe FlipGesture GetFlipGestureAngle()
        {
            float faceUpAngle, faceDownAngle;
            FlipGesture flipGesture = new FlipGesture();
            _objUnManagedLib.GetFlipGestureAngle(&faceUpAngle, &faceDownAngle);
            // The int cast truncates toward zero, so 45.9° becomes 45 and -45.9° becomes -45.
            flipGesture.FaceUpAngle = (int)faceUpAngle;
            flipGesture.FaceDownAngle = (int)faceDownAngle;

            return flipGesture;
        }

        /// <summary>
        /// Set the Flip geture face up and face down angles
        /// </summary>
        /// <param name="flipGesture">input angle</param>
        public void SetFlipGestureAngle(FlipGesture flipGesture)
        {
            _objUnManagedLib.SetFlipGestureAngle(flipGesture.FaceUpAngle, flipGesture.FaceDownAngle);
        }
        /// <summary>
        ///  This function used to Set current heading sensitivity of the Orientation sensor
        /// </summary>
        /// <param name="sensitivity">input sensitivity</param>
        public void SetHeadingSensitivity(byte sensitivity)
        {
            _objUnManagedLib.SetCompassHeadingSensitivity(sensitivity);
        }

        /// <summary>
        /// This function used to Set current Speed with which the Orientation sensor chases the latest correction
        /// </summary>
        /// <param name="speed">orientation sensor chase speed</param>
        public void SetOrientationSpeed(byte speed)
        {
            _objUnManagedLib.SetNdofOrientCorrectionSpeed(speed);
        }

        /// <summary>
        /// This function used to Set magnetic filter mode 
        /// </summary>
        /// <param name="filter">magnetic filter mode</param>
        public void SetMagneticFilter(byte filter)
        {
            _objUnManagedLib.SetCompassFilterMode(filter);
        }

        /// <summary>
        /// This function used to Set magnetic calibration sensitivity
        /// </summary>
        /// <param name="sensitivity">magnetic calibration sensitivity</param>
        public void SetMagneticCalibAccSensitivity(byte sensitivity)
        {
            _objUnManagedLib.SetMagCalibAccSensitivity(sensitivity);
        }

        /// <summary>
        /// This function used to Set magnetic calibration speed
        /// </summary>
        /// <param name="speed">Magnetic calibration speed</param>
        public void SetMagCalibrationSpeed(byte speed)
        {
            _objUnManagedLib.SetMagCalibSpeed(speed);
        }

        /// <summary>
        /// This function used to Set the magnetic calibration auto recovery mode
        /// </summary>
        /// <param name="mode">auto recovery mode</param>
        public void SetMagCalibAccAutoRecMode(byte mode)
        {
            _objUnManagedLib.SetCompassMagCalibAutoRecMode(mode);
        }

        /// <summary>
        /// This function used to Set Step detection Opmode
        /// </summary>
        /// <param name="opmode">input Opmode</param>
        public void SetStepDetectionOpmode(byte opmode)
        {
            _objUnManagedLib.SetStepDetectionOpmode(opmode);
        }

        /// <summary>
        /// Retrives Step counter data
        /// </summary>
        /// <param name="StepCounterData">Step counter data</param>
        public unsafe void GetStepCounterData(ref BaseData<long> stepCounterData)
        {
            // Start from 0 so the value is defined even before the native call fills it in.
            UInt64 tempCount = 0;
             _objUnManagedLib.GetStepCount(&tempCount);
             DataList<long> stepCount = new DataList<long>();
             // The unsigned count is cast without checking, so a count above long.MaxValue would
             // come out negative.
             stepCount.AddData((long)tempCount);
             stepCounterData = stepCount;
        }

        /// <summary>
        /// Retrives Step detection data
        /// </summary>
        /// <returns>Step detection data</returns>
        public unsafe void GetStepDetectionStatus(ref BaseData<short> stepDetectionStatus)
        {
             byte tempStatus = 0 ;
             _objUnManagedLib.GetStepDetectionStatus(&tempStatus);
             DataList<short> detectStatus = new DataList<short>();
             // The status byte always fits in a short, so this widening loses nothing.
             detectStatus.AddData(tempStatus);
             stepDetectionStatus = detectStatus;
        }

        /// <summary>
        /// Get Significant motion detection opmode
        /// </summary>
        /// <returns>Significant motion detection opmode</returns>
        public unsafe int GetSignificantMotionDetectionOpmode()
        {
            UInt16 opmode = 0;
            _objUnManagedLib.GetSignificantmotionDetectionOpmode(&opmode);
            // The UInt16 opmode widens to int without loss.
            return opmode;
        }

        /// <summary>
        /// This function use to set the Opmode for Significant motion detection
        /// </summary>
        /// <param name="opMode">Opmode for detect significant motion</param>
        public void SetSignificantMotionDetectionOpmode(UInt16 opMode)
        {
            _objUnManagedLib.SetSignificantmotionDetectionOpmode(opMode);
        }

        /// <summary>
        /// Retrives Significant motion detection data
        /// </summary>
        /// <returns>Significant motion detection data</returns>
        public unsafe void GetSignificantMotionDetectionStatus(ref BaseData<short> significantMotionStatus)
        {
            UInt16 tempStatus = 0;
            _objUnManagedLib.GetSignificantmotionDetectionStatus(&tempStatus);
            DataList<short> status = new DataList<short>();
            // A status above 32767 would come out negative after the unchecked cast to short.
            status.AddData((short)tempStatus);
            significantMotionStatus = status;
        }

        /// <summary>
        /// Gets Quaternion data for Game rotation vector
        /// </summary>
        /// <param name="gameVector">quaternion data</param>
        public unsafe void GetGameRotationVector(ref BaseData<float> gameVector)
        {
            BsxDataStructures.QuaternionInFloat bsxQuaternionData;
            // The game rotation vector comes from the IMU quaternion output rather than from the
            // orientation quaternion.
            _objUnManagedLib.GetImuOrientdataQuat(&bsxQuaternionData);

            CopyToManagedQuaternionData(bsxQuaternionData, ref gameVector);
        }
    }
}
