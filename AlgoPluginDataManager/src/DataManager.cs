using System.Linq;
using System.Windows.Forms;
using XMLConfigData;
using XMLConfigLib;
using AlgoPluginInterface;
using BSTAsics;
using BSTBoard;
using BSTSensors;
using BSTUtil;
using System.ComponentModel;
using AlgoPluginInterface.PluginUtil;

namespace AlgoPluginDataManager
{
    /// <summary>
    /// Base for algorithm plug-ins: holds per-sensor rates, register values and raw readings, and
    /// feeds the readings to the fusion library with a relative tick in milliseconds.
    /// </summary>
    public abstract class DataManager
    {
        #region Declarations

        /// <summary>
        /// Stores the raw counts of accel values.
        /// </summary>
        private SensorData rawSensorData = new SensorData();

        /// <summary>
        /// Specifies the mode values for Lemda(BSX).
        /// </summary>
        public enum BsxWorkingModeValues
        {
            /// <summary>
            /// DEFAULT and SLEEP share the value 0, so converting 0 back to this enum gives one
            /// name for both; compare by value, not by name.
            /// </summary>
            DEFAULT = 0,
            SLEEP = 0,

            ACCONLY = 1,

            MAGONLY = 98308,

            COMPASS = 98373,
        }

        /// <summary>
        /// Stores the raw data of accel, gyro and mag values.
        /// </summary>
        public SensorData RawData
        {
            get
            {
                return this.rawSensorData;
            }

            set
            {
                this.rawSensorData = value;
            }
        }

        /// <summary>
        /// Gets or sets the accelerometer bandwidth.
        /// </summary>
        public AccelAsic.BW AccelBandwidth { get; set; }

        /// <summary>
        /// Gets or sets the magnetometer data rate.
        /// </summary>
        public MagAsic.OutputDataRate MagDataRate { get; set; }

        /// <summary>
        /// Gets or sets the gyroscope bandwidth.
        /// </summary>
        public GyroAsic.BW GyroBandwidth { get; set; }

        /// <summary>
        /// Gets or sets the accelerometer sampling frequency.
        /// </summary>
        public double AccelSamplingFreq { get; set; }

        /// <summary>
        /// Gets or sets the magnetometer sampling frequency.
        /// </summary>
        public double MagSamplingFreq { get; set; }

        /// <summary>
        /// Gets or sets the gyroscope sampling frequency.
        /// </summary>
        public double GyroSamplingFreq { get; set; }

        /// <summary>
        /// Gets or sets library name.
        /// </summary>
        public string BSXLibrary { get; protected set; }

        /// <summary>
        /// Event handler for supported ASIC identified event.
        /// </summary>
        public abstract event SupportedAsicIdentified SupportedAsicUpdatedEvent;

        /// <summary>
        /// Gets the additional sensors if found in shuttle.
        /// </summary>
        public byte SupportedAsics { get; protected set; }

        /// <summary>
        /// Stores the accel register values.
        /// </summary>
        public byte[] AccelConfigValues { get; protected set; }

        /// <summary>
        /// Stores the accel resolution
        /// </summary>
        public int AccelAsicResolution { get; protected set; }

        /// <summary>
        /// Stores the gyro resolution.
        /// </summary>
        public int GyroAsicResolution { get; protected set; }

        /// <summary>
        /// Stores the mag values to write to asic in the form of register address 
        /// with register value.
        /// </summary>
        public byte[] MagConfigValues { get; protected set; }

        /// <summary>
        /// Stores the gyro register values.
        /// </summary>
        public byte[] GyroConfigValues { get; protected set; }

        /// <summary>
        /// Gets the config file om algo plug-in
        /// </summary>
        public string AlgoConfigFile
        {
            get
            {
                return "AlgoConfig.xml";
            }
        }

        [DefaultValue(10)]
        public int LibraryCallingRate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the Accel asic data.
        /// </summary>
        protected Data<int> AccelData
        {
            get
            {
                return _accelData;
            }

            set
            {
                _accelData = value;
            }
        }

        /// <summary>
        /// Gets the Mag asic data.
        /// </summary>
        protected Data<int> MagData
        {
            get
            {
                return _magData;
            }

            set
            {
                _magData = value;
            }
        }

        /// <summary>
        /// Gets the Gyro asic data.
        /// </summary>
        protected Data<int> GyroData
        {
            get
            {
                return _gyroData;
            }

            set
            {
                _gyroData = value;
            }
        }

        /// <summary>
        /// Stores the accel values returned by the asic in iterated form.
        /// </summary>
        Data<int> _accelData = new Data<int>();

        /// <summary>
        /// Stores the gyro values returned by the asic in iterated form.
        /// </summary>
        Data<int> _gyroData = new Data<int>();

        /// <summary>
        /// Stores the mag values returned by the asic in iterated form.
        /// </summary>
        Data<int> _magData = new Data<int>();
        /// <summary>
        /// Gets the library object
        /// </summary>
        protected IAlgoPluginLib AlgoPluginLibObj
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the relative time elapsed.
        /// </summary>
        [DefaultValue(0)]
        protected int Tick
        {
            get;
            set;
        }

        /// <summary>
        /// To check the version and is first data.
        /// </summary>
        [DefaultValue(true)]
        protected bool IsFirstdata
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets IMUFusion library name.
        /// </summary>
        public string IMUFusionLibrary { get; protected set; }

        /// <summary>
        /// Format string for accel sensor name.
        /// </summary>
        protected readonly string ACCEL = "Accel";

        /// <summary>
        /// Format string for magneto sensor name.
        /// </summary>
        protected readonly string MAG = "Mag";

        /// <summary>
        /// Format string for gyro sensor name.
        /// </summary>
        protected readonly string GYRO = "Gyro";
        #endregion Declarations

        #region public Method

        /// <summary>
        /// Prepare the asic and fill the data specific to the asic with the value returned by the service.
        /// </summary>
        /// <param name="shuttleID">Id value of comm port.</param>
        public virtual void Initialize(string shuttleID, string libName)
        {
            BSXLibrary = libName;
        }

        /// <summary>
        /// Sets the streaming start or stop status.
        /// </summary>
        /// <param name="start">true indicates start data streaming, false stop data streaming.</param>
        public void HandleStreaming(bool start, bool newSession = false)
        {
            SetStreamingStatus(start, newSession);
            if (start)
            {
                IsFirstdata = true;
                Tick = 0;
            }
        }

        /// <summary>
        /// Identifies the shuttle type and processing further.
        /// </summary>
        public void StreamingDataProcessing()
        {
            DataProcessing();
        }

        /// <summary>
        /// Configure the accelerometer data.
        /// </summary>
        /// <param name="accelConfig">Accelerometer configuration.</param>
        public void ConfigureSensor(AccelConfig accelConfig)
        {
            // A sampling rate of -1 means "leave unchanged", so the previous frequency is kept and
            // only the calling rate is recomputed from it.
            if (accelConfig.SensorSamplingRate != -1)
            {
                this.AccelSamplingFreq = accelConfig.SensorSamplingRate;
            }

            // Recomputed before the register write so the library tick step matches the new rate;
            // the cast truncates, e.g. 1000/30 = 33.33 becomes 33 ms.
            this.LibraryCallingRate = (int)this.CalculateCallingRate();
            this.SetAccelConfig(accelConfig.SensorBandwidth, accelConfig.SensorRange, accelConfig.Mode);
        }

        /// <summary>
        /// Configure the magnetometer details.
        /// </summary>
        /// <param name="magConfig">Magnetometer configuration to set.</param>
        public void ConfigureSensor(MagConfig magConfig)
        {
            if (magConfig.SensorSamplingRate != -1)
            {
                this.MagSamplingFreq = magConfig.SensorSamplingRate;
            }

            // Same recomputation as for the accelerometer: the calling rate always follows the
            // faster of accel and mag, whichever one was just changed.
            this.LibraryCallingRate = (int)this.CalculateCallingRate();
            this.SetMagConfig(magConfig.Mode);
        }

        /// <summary>
        /// Returns sampling rate for UI in hertz.
        /// </summary>
        /// <param name="mode">Mode of operation.</param>
        /// <returns>Sampling rate for UI in hertz.</returns>
        public double SamplingRateForUI(byte mode)
        {
            double modeSamplingFreq;
            // Modes 0 and 1 take the faster of accel and mag, mode 2 the faster of accel and gyro,
            // and every other mode the fastest of all three. For example, accel 100, mag 25 and
            // gyro 200 give 100 for mode 1 and 200 for mode 2.
            switch (mode)
            {
                case 0:
                case 1:
                    modeSamplingFreq = this.AccelSamplingFreq > this.MagSamplingFreq ?
                                        this.AccelSamplingFreq : this.MagSamplingFreq;
                    break;
                case 2:
                    modeSamplingFreq = this.AccelSamplingFreq > this.GyroSamplingFreq ?
                                        this.AccelSamplingFreq : this.GyroSamplingFreq;
                    break;
                default:
                    modeSamplingFreq = this.AccelSamplingFreq > this.MagSamplingFreq ?
                                        (this.AccelSamplingFreq > this.GyroSamplingFreq ? this.AccelSamplingFreq : this.GyroSamplingFreq) :
                                        (this.MagSamplingFreq > this.GyroSamplingFreq ? this.MagSamplingFreq : this.GyroSamplingFreq);
                    break;
            }

            return modeSamplingFreq;
        }

        /// <summary>
        /// Resets the relative time passed to the library.
        /// </summary>
        public void ResetTickForLibrary()
        {
            Tick = 0;
            IsFirstdata = true;
        }

        /// <summary>
        /// Stop algo calculation
        /// Dispose library object
        /// Close comm
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Identifies the library mode and corresponding values.
        /// </summary>
        /// <param name="mode">New mode requested.</param>
        public abstract void ModeSettings(byte mode);

        /// <summary>
        /// Validates input file, applies additional derivation if needed.
        /// </summary>
        /// <param name="config">Data import configuration.</param>
        /// <returns>Set load data status.</returns>
        public virtual DataImportConfiguration.FileLoadStatus SetDataImportConfiguration(DataImportConfiguration config)
        {
            return DataImportConfiguration.FileLoadStatus.Success;
        }
        #endregion Method

        #region Protected Methods

        /// <summary>
        /// Configures the accelerometer.
        /// </summary>
        /// <param name="bandwidth">Accel sampling bandwidth.</param>
        /// <param name="range">Accel range in gravity.</param>
        /// <param name="mode">Accel power state.</param>
        protected virtual void SetAccelConfig(int bandwidth, int range, int mode)
        {
            // To be implemented by derived class, if required
        }

        /// <summary>
        /// Configures the magnetometer.
        /// </summary>
        /// <param name="mode">Operating mode of magnetometer.</param>
        protected virtual void SetMagConfig(int mode)
        {
            // To be implemented by derived class, if required
        }

        /// <summary>
        /// Starts or stops data streaming.
        /// </summary>
        /// <param name="start">true to start streaming, false to stop it.</param>
        /// <param name="newSession">true if a new session is started.</param>
        protected abstract void SetStreamingStatus(bool start, bool newSession = false);

        /// <summary>
        /// Processes the streamed data.
        /// </summary>
        protected abstract void DataProcessing();

        /// <summary>
        /// Identifies the library modes and corresponding BSX values.
        /// </summary>
        /// <param name="mode">New mode requested.</param>
        /// <returns>Library mode value.</returns>
        public virtual int SetLibraryMode(int mode)
        {
            // Unless overridden, every requested mode maps to COMPASS.
            return (int)BsxWorkingModeValues.COMPASS; // Default mode
        }

        /// <summary>
        /// Sends raw data to library.
        /// </summary>
        protected void StreamingDataToLib()
        {
            // After a reset the first sample is sent at the current tick (0 after a reset) before
            // the tick advances, so the library gets a sample at time zero. For example, a 10 ms
            // rate gives ticks 0, 10, 20 and so on.
            if (IsFirstdata)
            {
                AlgoPluginLibObj.SendRawData(RawData, Tick);
                IsFirstdata = false;
            }

            // The tick grows by one calling period per call. An int of milliseconds wraps only
            // after about 24 days of continuous streaming.
            Tick = Tick + this.LibraryCallingRate;

            AlgoPluginLibObj.SendRawData(RawData, Tick);

            // Logging runs after both sends, so it covers the sample just passed in.
            AlgoPluginLibObj.LogData();
        }

        /// <summary>
        /// Calculates the library calling rate in milliseconds from the higher of accel and mag frequencies.
        /// </summary>
        protected double CalculateCallingRate()
        {
            // Gyro frequency is not used here. For example, accel 100 Hz and mag 25 Hz give 1/100
            // * 1000 = 10 ms. If both frequencies are 0 the result is positive infinity, and the
            // int cast in the callers then gives an unspecified value.
            double maxFreq = this.AccelSamplingFreq > this.MagSamplingFreq ?
                                                           this.AccelSamplingFreq : this.MagSamplingFreq;
            return (1 / maxFreq) * 1000;
        }
        #endregion
    }
}
