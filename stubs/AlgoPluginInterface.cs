// Stand-in for the host application's plug-in interface (AlgoPluginInterface), which is not in the
// repo and can't be had here. It holds only the types and members the plug-in and the data
// managers use, built from their calls.
namespace AlgoPluginInterface
{
    using System.Collections.Generic;

    #region Data holders

    /// <summary>
    /// Base of every sample holder. Callers pass it by ref and the filler replaces it with one of
    /// the derived holders.
    /// </summary>
    public class BaseData<T>
    {
    }

    /// <summary>
    /// Three-axis sample.
    /// </summary>
    public class Data<T> : BaseData<T>
    {
        public T DataX { get; set; }

        public T DataY { get; set; }

        public T DataZ { get; set; }
    }

    /// <summary>
    /// Orientation as Euler angles.
    /// </summary>
    public class EulerData<T> : BaseData<T>
    {
        public T Heading { get; set; }

        public T Pitch { get; set; }

        public T Roll { get; set; }
    }

    /// <summary>
    /// Orientation as a quaternion.
    /// </summary>
    public class QuaternionData<T> : BaseData<T>
    {
        public T DataW { get; set; }

        public T DataX { get; set; }

        public T DataY { get; set; }

        public T DataZ { get; set; }
    }

    /// <summary>
    /// A list of single values, such as a step count or a detection status.
    /// </summary>
    public class DataList<T> : BaseData<T>
    {
        private readonly List<T> _values = new List<T>();

        public void AddData(T value)
        {
            _values.Add(value);
        }

        public T GetData(int index)
        {
            return _values[index];
        }
    }

    /// <summary>
    /// Raw ADC samples of one call, keyed by sensor name ("Accel", "Mag", "Gyro").
    /// </summary>
    public class SensorData
    {
        private readonly Dictionary<string, Data<int>> _samples = new Dictionary<string, Data<int>>();

        public void SetData(string sensorName, Data<int> data)
        {
            _samples[sensorName] = data;
        }

        /// <summary>
        /// Returns null for a sensor that was never set.
        /// </summary>
        public Data<int> GetData(string sensorName)
        {
            Data<int> data;
            _samples.TryGetValue(sensorName, out data);
            return data;
        }
    }

    /// <summary>
    /// One processed output handed to the host. Exactly one of DataInFloat, Data and Data64 is
    /// set, as isFloatdata and _dataType tell.
    /// </summary>
    public class ProcessedData
    {
        public bool isFloatdata;
        public short _dataType;
        public BaseData<float> DataInFloat;
        public BaseData<short> Data;
        public BaseData<long> Data64;
    }

    /// <summary>
    /// Calibration accuracy of each sensor.
    /// </summary>
    public class CalibrationStatus
    {
        public byte AccelValue { get; set; }

        public byte MagValue { get; set; }

        public byte Gyrovalue { get; set; }
    }

    /// <summary>
    /// Soft iron matrix, one row per member.
    /// </summary>
    public class SoftIronMatrixData
    {
        public Data<float> MatrixOne { get; set; }

        public Data<float> MatrixTwo { get; set; }

        public Data<float> MatrixThree { get; set; }
    }

    /// <summary>
    /// Face up and face down angles of the flip gesture, in degrees.
    /// </summary>
    public class FlipGesture
    {
        public int FaceUpAngle { get; set; }

        public int FaceDownAngle { get; set; }
    }

    #endregion Data holders

    #region Configuration

    /// <summary>
    /// One virtual sensor the host wants streamed, with its unit.
    /// </summary>
    public class StreamingConfig
    {
        public string _virtualSensor;
        public string _dataUnit;
    }

    /// <summary>
    /// Sensor settings from the host. The value -1 means unchanged where the plug-in checks for it.
    /// </summary>
    public class SensorConfig
    {
        public int Mode { get; set; }
    }

    public class AccelConfig : SensorConfig
    {
        public int LibraryDataRate { get; set; }

        public int SensorRange { get; set; }

        public double SensorSamplingRate { get; set; }

        public int SensorBandwidth { get; set; }
    }

    public class MagConfig : SensorConfig
    {
        public int LibraryDataRate { get; set; }

        public double SensorSamplingRate { get; set; }
    }

    /// <summary>
    /// Describes a logged data file to replay.
    /// </summary>
    public class DataImportConfiguration
    {
        /// <summary>
        /// InvalidFile is Failed and FileLoaded is Success: the plug-in reads only the first pair,
        /// the file manager returns only the second.
        /// </summary>
        public enum FileLoadStatus
        {
            Failed,
            Success,
            NewFileAdded,
            InvalidFile = Failed,
            FileLoaded = Success
        }

        /// <summary>
        /// The plug-in's names and the file manager's names for the same combinations.
        /// Combination is the three-sensor case.
        /// </summary>
        public enum SensorCombination
        {
            AccelMag,
            AccelGyro,
            AccelGyroMag,
            SensorCombination_6_DOF = AccelMag,
            SensorCombination_GA = AccelGyro,
            SensorCombination_9_DOF = AccelGyroMag,
            Combination = AccelGyroMag
        }

        public enum AccelUnits
        {
            Raw,
            Graviy
        }

        public enum GyroUnits
        {
            Raw,
            Radians
        }

        public enum MagUnits
        {
            Raw
        }

        public int AccelResolution { get; set; }

        public SensorCombination DataLogSensorCombination { get; set; }

        public AccelUnits DataLogAccelUnit { get; set; }

        public GyroUnits DataLogGyroUnit { get; set; }

        public MagUnits DataLogMagUnit { get; set; }

        public string FilePath { get; set; }

        public double AccelSamplingFreq { get; set; }

        public double MagSamplingFreq { get; set; }

        public double GyroSamplingFreq { get; set; }
    }

    #endregion Configuration

    #region Enumerations

    /// <summary>
    /// Shuttle is another name for Sensor: both mean live data from the board.
    /// </summary>
    public enum DataSourceType
    {
        Sensor,
        File,
        Shuttle = Sensor
    }

    /// <summary>
    /// Sensor sets as a bit mask: accel 1, mag 2, gyro 4.
    /// </summary>
    public enum SupportedAsics
    {
        ACCEL_MAG = 3,
        ACCEL_GYRO = 5,
        ACCEL_GYRO_MAG = 7
    }

    public enum SupportedFeatures
    {
        PowerModeConfig,
        SensitivitySettings,
        ParameterSettings
    }

    public enum DataType
    {
        SensorAccelMagGyroOrientation,
        SensorOrientation,
        SensorQuartenion,
        SensorAndroidKitkat
    }

    /// <summary>
    /// Fusion modes: E-Compass, M4G, IMU, Normal9-DoF, FMC9-DoF, NDoF GEORV, FMC9-DoF GEORV.
    /// </summary>
    public enum OperationModeflag
    {
        ModeIndex0,
        ModeIndex1,
        ModeIndex2,
        ModeIndex3,
        ModeIndex4,
        ModeIndex5,
        ModeIndex6
    }

    public enum StepDetection
    {
        Disable,
        Enable
    }

    public enum SigMotionDetection
    {
        Disable,
        Enable
    }

    public enum HeadingSensitivity
    {
        Low,
        Medium,
        High
    }

    public enum OrientationSpeed
    {
        Low,
        Medium,
        High
    }

    public enum MagneticFilter
    {
        Low,
        Medium,
        High
    }

    public enum MagCalibAccSensitivity
    {
        Low,
        Medium,
        High
    }

    public enum MagCalibSpeed
    {
        Low,
        Medium,
        High
    }

    public enum MagCalibAutoRecMode
    {
        Disable,
        Enable
    }

    /// <summary>
    /// Index into the accel unit list ("m/s2", "g").
    /// </summary>
    public enum AccelDataUnit
    {
        MeterPerSecond2 = 0,
        G = 1
    }

    /// <summary>
    /// Index into the mag unit list.
    /// </summary>
    public enum MagDataUnit
    {
        Utesla = 0
    }

    /// <summary>
    /// Index into the gyro unit list (degrees, radians per second).
    /// </summary>
    public enum GyroDataUnit
    {
        DegreesPerSecond = 0,
        RadiansPerSecond = 1
    }

    #endregion Enumerations

    #region Delegates

    public delegate void ProcessedDataEvent(List<ProcessedData> processedData);

    /// <summary>
    /// The second argument is the raw gyro sample in degrees per second.
    /// </summary>
    public delegate void CalibrationDelegate(CalibrationStatus status, BaseData<float> rawGyroData);

    /// <summary>
    /// The string is the compass direction of the heading ("N", "NE" and so on).
    /// </summary>
    public delegate void OrientationDelegate(EulerData<float> orientation, string direction);

    public delegate void QuaternionDataDelegate(QuaternionData<float> quaternion);

    public delegate void FlipGestureStatusDelegate(byte status);

    /// <summary>
    /// Corrected mag sample, filtered field strength and filtered accel-to-mag angle.
    /// </summary>
    public delegate void CorrectedDataDelegate(Data<float> correctedMag, double magneticField, double angle);

    public delegate void StartStreamingDelegate(bool start);

    public delegate void OrientationDataStatusDelegate(int status);

    public delegate void HeadingAccuracyDelegate(float accuracy);

    #endregion Delegates

    #region Interfaces

    /// <summary>
    /// What the host calls on a plug-in.
    /// </summary>
    public interface IAlgoPlugin
    {
        string Name { get; }

        string DisplayName { get; }

        SoftIronMatrixData SoftIronMatrix { get; set; }

        event ProcessedDataEvent ProcessedDataToUI;

        event CalibrationDelegate CalibrationChangedEvent;

        event OrientationDelegate OrientationChangedEvent;

        event QuaternionDataDelegate QuaternionChangedEvent;

        event FlipGestureStatusDelegate FlipGestureStatusEvent;

        event CorrectedDataDelegate CorrectedDataEvent;

        event StartStreamingDelegate StartStreamingEvent;

        event OrientationDataStatusDelegate OrientationDataStatusEvent;

        event HeadingAccuracyDelegate HeadingAccuracyEvent;

        DataImportConfiguration.FileLoadStatus SetDataImportConfiguration(DataImportConfiguration config);

        void ResetCalibrationStatus();

        DataSourceType GetDataSourceType();

        bool IsFeatureSupported(SupportedFeatures feature);

        void ConfigSensorSettings(SensorConfig sensorConfig);

        double GetSampleRateForUI();

        List<string> GetAllModes();

        string GetDefaultMode();

        string GetDefaultUnit(string virtualSensor);

        List<string> GetVirtualSensors(string modeName);

        Dictionary<string, List<string>> GetVirtualSensorDetails(string modeName);

        int EnableLogging(bool isLogging, string path, byte filemode, bool session = false);

        int InitializeAlgoPlugin(string shuttleID, DataSourceType sensorDataType);

        void StartStreaming(bool isStart);

        int SetMode(string modeName);

        int SetStreamingConfig(List<StreamingConfig> configList);

        List<string> GetListOfAxesNames(string virtualSensor);

        int GetChannelsCount(string virtualSensor);

        List<string> GetAxesList(string virtualSensor);

        bool GetAccelPlotterYRange(string virtualsensor, string unit, out List<long> range);

        List<long> GetPlotterRange(string mode, string virtualSensor, string unit);

        FlipGesture GetFlipGestureAngle();

        void SetFlipGestureAngle(FlipGesture flipGesture);

        void SetHeadingSensitivity(byte sensitivity);

        void SetOrientationSpeed(byte speed);

        void SetMagneticFilter(byte filter);

        void SetMagneticCalibAccSensitivity(byte sensitivity);

        void SetMagCalibrationSpeed(byte speed);

        void SetMagCalibAccAutoRecMode(byte mode);

        void ResetPredefinedFilters();

        void DisposePlugin();

        void InitDefaultConfig(byte accelHWID, byte magHWID, byte shuttleID);

        void BsxLibraryInit(byte[] accelValues, byte[] magValues, byte[] gyroValues);

        int SendRawData(SensorData rawData, int tick);

        void LogData();

        void StopStreaming();
    }

    /// <summary>
    /// What the data managers call back on the plug-in.
    /// </summary>
    public interface IAlgoPluginLib
    {
        int SendRawData(SensorData rawData, int tick);

        void LogData();

        void InitDefaultConfig(byte accelHWID, byte magHWID, byte shuttleID);

        void ResetCalibrationStatus();

        void StopStreaming();
    }

    #endregion Interfaces
}
