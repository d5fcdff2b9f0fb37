/*
 * Writes sensor-fusion output to a semicolon-separated text log, one row per call.
 * CreateDataLogFile opens the writer, and LogHeader writes the comment header, the filter
 * settings, the start time and the column names for the given mode, then resets the row clock.
 * Each LogData call has the ManagedApiWrapper fill the shared data fields for that mode, formats
 * them into one StringBuilder row and writes it. EndDataLogSession writes the footer and closes
 * the file. The same mode string picks both the header line and the fetch-and-format path, so the
 * two must agree on names and column order.
 */
namespace AlgoPluginBSX3x
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Globalization;
    using System.Text;
    using System.Windows.Forms;
    using AlgoPluginInterface;

    ///
    /// DataLog class. Handles the DataLog files
    ///
    public class Datalog
    {
        ///
        /// Enumeration for write/overwrite data
        ///
        public enum WriteMode : byte
        {
            ///
            /// Append Mode
            ///
            Append = 1,
            ///
            /// Overwrite Mode
            ///
            OverWrite,
        };

        ///
        /// Managed Api Wrapper class instance
        ///
        private ManagedApiWrapper _managedApiWrapper;

        ///
        /// Stream Writer
        ///
        private StreamWriter _filehandler;

        ///
        /// Accel  calibration accuracy
        ///
        private byte _accelCalibAccuracy;

        ///
        /// Mag calibration accuracy
        ///
        private byte _magCalibAccuracy;

        ///
        /// Gyro calibration accuracy
        ///
        private byte _gyroCalibAccuracy;

        ///
        /// log start time
        ///
        private DateTime _startTime;

        ///
        /// Time increment count
        ///
        private ulong _incrementTimeCount;

        ///
        /// present data time
        ///
        private DateTime _presentDataTime;

        /// <summary>
        /// Raw accelerometer data
        /// </summary>       
        private BaseData<float> _rawAccelData = new Data<float>();

        /// <summary>
        /// Raw magnetometer data
        /// </summary>
        private BaseData<float> _rawMagData = new BaseData<float>();

        /// <summary>
        /// Raw gyroscope data
        /// </summary>
        private BaseData<float> _rawGyroData = new BaseData<float>();

        /// <summary>
        /// Corrected accelerometer data
        /// </summary>
        private BaseData<float> _correctedAccelData = new BaseData<float>();

        /// <summary>
        /// Corrected magnetometer data
        /// </summary>
        private BaseData<float> _correctedMagData = new BaseData<float>();

        /// <summary>
        /// Soft iron corrected magnetometer data
        /// </summary>
        private BaseData<float> _softIronCorrectedMagData = new BaseData<float>();

        /// <summary>
        /// Corrected gyroscope data
        /// </summary>
        private BaseData<float> _correctedGyroData = new BaseData<float>();

        /// <summary>
        /// Filtered accelerometer data
        /// </summary>
        private BaseData<float> _filteredAccelData = new BaseData<float>();

        /// <summary>
        /// Filtered magnetometer data
        /// </summary>
        private BaseData<float> _filteredMagData = new BaseData<float>();

        /// <summary>
        /// Filtered gyroscope data
        /// </summary>
        private BaseData<float> _filteredGyroData = new BaseData<float>();

        /// <summary>
        /// Magnetometer offset data
        /// </summary>
        private BaseData<short> _magOffsetData = new BaseData<short>();

        /// <summary>
        /// Quaternion data
        /// </summary>
        private BaseData<float> _quaterniondata = new BaseData<float>();

        /// <summary>
        /// Euler data
        /// </summary>
        private BaseData<float> _eulerData = new BaseData<float>();

        /// <summary>
        /// Geomagnetic Rotation vector data
        /// </summary>
        private BaseData<float> _geomagRotationVectorData = new BaseData<float>();

        /// <summary>
        /// Game Rotation vector data
        /// </summary>
        private BaseData<float> _gameRotationVectorData = new BaseData<float>();

        /// <summary>
        /// Step Counter data
        /// </summary>
        private BaseData<long> _stepCounter = new BaseData<long>();

        /// <summary>
        /// Step Detection Data status
        /// </summary>
        private BaseData<short> _stepDetectionStatus = new BaseData<short>();

        /// <summary>
        /// Significant motion detection status
        /// </summary>
        private BaseData<short> _significantMotionDetectionStatus = new BaseData<short>();

        /// <summary>
        /// StringBuilder
        /// </summary>
        private StringBuilder _datalogText = new StringBuilder();

        /// <summary>
        /// Output format
        /// </summary>
        private string _format = "{0:F0}";

        /// <summary>
        /// Decimal Output format
        /// </summary>
        private string _decimalFormat = "{0:F4}";

        // Csv seperator
        private string _separator = " ; ";
    
        /// <summary>
        /// Initializes a new instance of the Datalog class
        /// </summary>
        /// <param name="refManagedApiWrapper">Reference for ManagedApiWrapper class instance </param>
        public Datalog(ManagedApiWrapper refManagedApiWrapper)
        {
            // The wrapper is kept for the object's lifetime; every Get... helper and every
            // calibration accuracy read goes through it, so it must be non-null before LogData is
            // called.
            _managedApiWrapper = refManagedApiWrapper;

            // Predefined Filter Settings
            //// Default value assignment common to both EnvSense and IMU            
            this.HeadingSensitivity = 1;
            // DefaultValue attributes on these properties only describe defaults as metadata, so
            // these assignments are what actually give a new instance its values; they match the
            // attributes (1 for each, 0 for auto recovery).
            this.OrientationSpeed = 1;
            //// Default value assignment for EnvSense only            
            this.MagneticFilter = 1;
            // These values are only written into the "# Predefined Filter Settings" header line;
            // nothing in this class feeds them to the wrapper.
            this.MagCalibAccSensitivity = 1;
            // Setting them again after construction changes only headers written afterwards, since
            // the settings line is produced when LogHeader or LogPredefinedHeader runs.
            this.MagCalibSpeed = 1;
            //// Default value assignment for IMU only
            this.MagAccAutoRecoverMode = 0;
        }

        /// <summary>
        /// Gets OrientationData
        /// </summary>
        public EulerData<float> OrientationData
        {
            // Exposes the same Euler object that GetOrientationData fills, so callers see the
            // values from the most recent LogData call on every path except the unknown-mode
            // default.
            get
            {
                // The "as" cast yields null instead of throwing when the wrapper has stored an
                // object that is not EulerData<float> in the field.
                return _eulerData as EulerData<float>;
            }
        }

        /// <summary>
        /// Gets QuaternionData
        /// </summary>
        public QuaternionData<float> QuaternionData
        {
            get
            {
                // Like OrientationData, this uses "as", so it returns null when the stored object
                // is not a QuaternionData<float>.
                return _quaterniondata as QuaternionData<float>;
            }
        }

        /// <summary>
        /// Gets Step Counter Data
        /// </summary>
        public BaseData<long> StepCounter
        {
            get
            {
                // Returns the live field, not a copy; a later LogData call can replace it through
                // the ref parameter, so callers holding the old reference will not see new values.
                return _stepCounter;
            }
        }

        /// <summary>
        /// Gets Step detection status
        /// </summary>
        public BaseData<short> StepDetectionStatus
        {
            get
            {
                // Filled by GetStepDetectionStatus during LogData; before the first call it is the
                // empty BaseData<short> created at field initialisation.
                return _stepDetectionStatus;
            }
        }

        /// <summary>
        /// Gets Significant Motion detection status
        /// </summary>
        public BaseData<short> SignificantMotionDetectionStatus
        {
            get
            {
                // Same lifetime as the other status fields: valid after a LogData call for any of
                // the known modes.
                return _significantMotionDetectionStatus;
            }
        }

        /// <summary>
        /// Gets or sets Library Call Rate
        /// </summary>
        public uint LibraryCallingRate { get; set; }        

		// DataLog - Csv predefined Filter Headers
        // Note: Watch out for the default value setting, as it will undo the value configured through GUI
        /// <summary>
        /// heading sensitivity
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public byte HeadingSensitivity { get; set; }

        /// <summary>
        /// orientation speed
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public byte OrientationSpeed { get; set; }

        /// <summary>
        /// magnetic filter
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public byte MagneticFilter { get; set; }

        /// <summary>
        /// magCalibAccSensitivity
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public byte MagCalibAccSensitivity { get; set; }

        /// <summary>
        /// magCalibSpeed
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public byte MagCalibSpeed { get; set; }

        /// <summary>
        /// magnetic accuracy recovery
        /// </summary>
        [System.ComponentModel.DefaultValue(0)]
        public byte MagAccAutoRecoverMode { get; set; }

        /// <summary>
        /// Creates Data Log file
        /// </summary>
        /// <param name="path">File path</param>
        /// <param name="fileMode">Specifies Write/Append</param>
        public void CreateDataLogFile(string path, byte fileMode)
        {
            // Any file already open is closed first, without the end-of-export footer, so a
            // replaced log file ends without the "# End" and "# Stop" lines.
            CloseDataLogFile();
            // Opening errors are caught here so the caller never sees an exception; failure is
            // signalled only by the handler staying null.
            try
            {
                ////Create Datalog & write the header information
                if (fileMode == (byte)WriteMode.Append)
                {
                    // Append extends an existing file or creates it, so several sessions can share
                    // one file; each session is set apart by the blank line and "# Start" block
                    // that LogHeader writes.
                    this._filehandler = new StreamWriter(File.Open(path, FileMode.Append, FileAccess.Write, FileShare.Read));
                }
                else
                {
                    // Every fileMode other than Append (1) lands here, including OverWrite (2) and
                    // any unlisted byte such as 0, and FileMode.Create truncates an existing file.
                    // FileShare.Read lets other programs read the log while it is being written.
                    this._filehandler = new StreamWriter(File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read));
                }

                // AutoFlush pushes each WriteLine to the file right away, so a row is on disk even
                // if the session is never closed properly.
                this._filehandler.AutoFlush = true;
            }
            catch (Exception err)
            {
                // The trace entry keeps the exception text, which the user dialog below leaves
                // out.
                BSTUtil.BSTTraceLog.WriteLineIf(BSTUtil.BSTTraceLog.Sm_TraceLevelSwitch.TraceInfo, "Exception on creating data log file \n" + err.Message);
                // Shows a modal dialog, so this method blocks until the user dismisses it when it
                // is called on the UI thread.
                MessageBox.Show("Could not create the file for data logging.Please try again.", "Development Desktop 2.1", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Leaving the handler null makes LogHeader return early and each Dump method skip
                // its write, so logging silently does nothing until a later create call succeeds.
                this._filehandler = null;
            }
        }

        
        /// <summary>
        /// Logs the header
        /// </summary>
        /// <param name="modeName">Sensor Mode</param>
        public void LogHeader(string modeName)
        {
            // Header writing is skipped when no file is open, which also leaves the start time and
            // row counter untouched.
            if (this._filehandler == null)
            {
                return;
            }

            // The leading blank line separates this session from earlier content when the file was
            // opened in Append mode.
            this._filehandler.WriteLine(" ");
            this._filehandler.WriteLine("# Start Development Desktop 2.1 Data Export");

            this._filehandler.WriteLine("# Mode: " + modeName);
            // The filter settings are written as one comment line; LogPredefinedHeader writes the
            // same line by itself.
            this._filehandler.WriteLine("# Predefined Filter Settings: " +
                                        "Heading Sensitivity : " + this.HeadingSensitivity.ToString() +
                                        " ;Orientation Correction Speed: " + this.OrientationSpeed.ToString() +
                                        " ;Magnetic Filter: " + this.MagneticFilter.ToString() +
                                        " ;Magnetic Calibration Accuracy Sensitivity: " + this.MagCalibAccSensitivity.ToString() +
                                        " ;Magnetic Calibration Speed: " + this.MagCalibSpeed.ToString() +
                                        " ;Magnetic Accuracy Auto Recovery mode: " + this.MagAccAutoRecoverMode.ToString());

            // This start time is the base for every row's time of day: each Dump method adds the
            // accumulated call-rate milliseconds to it.
            this._startTime = DateTime.Now;
            // InvariantCulture fixes month names and separators regardless of the machine's
            // locale, for example "Mar-05-2024 ; 14:02:07.1234567".
            string currentDate = this._startTime.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + this._startTime.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            this._filehandler.WriteLine("# Start: " + currentDate);            

            // The E-Compass test is a separate if, ahead of the if/else-if chain below; none of
            // the later names match "E-Compass", so each known mode still writes exactly one
            // column line and an unknown mode writes none.
            if (string.Compare(modeName, "E-Compass") == 0)
            {
                // Column order here must match the order of the Log... calls in DumpEcompassData:
                // raw, corrected, filtered, then orientation, rotation vectors, step data and the
                // two calibration accuracies.
                this._filehandler.WriteLine("# Date;" + DateTime.Now.ToString() +
                           ";RawAccX;RawAccY;RawAccZ;RawMagX;RawMagY;RawMagZ;CorAccX;CorAccY;CorAccZ;CorMagX(Soft iron);CorMagY(Soft iron);CorMagZ(Soft iron);CorMagX(Soft iron + Offset);CorMagY(Soft iron + Offset);CorMagZ(Soft iron + Offset)" +
                           ";FiltAccX;FiltAccY;FiltAccZ;FiltMagX;FiltMagY;FiltMagZ;QuatW;QuatX;QuatY;QuatZ;Heading;Pitch;Roll;GeoMagRotationW;GeoMagRotationX;GeoMagRotationY;GeoMagRotationZ;GameRotationW;GameRotationX;GameRotationY" +
                           ";GameRotationZ;StepCount;StepDetectionStatus;SignificantMotionDetectionStatus;AccCalibStatus;MagCalibStatus");
            }

            // The comparison is case-sensitive, so "m4g" writes no column line here, and the
            // switch in LogData would not match it either.
            if (string.Compare(modeName, "M4G") == 0)
            {
                // Same as E-Compass plus three corrected gyro columns after the filtered
                // magnetometer, matching DumpM4GData, which logs only corrected gyro.
                this._filehandler.WriteLine("# Date;" + DateTime.Now.ToString() +
                           ";RawAccX;RawAccY;RawAccZ;RawMagX;RawMagY;RawMagZ;CorAccX;CorAccY;CorAccZ;CorMagX(Soft iron);CorMagY(Soft iron);CorMagZ(Soft iron);CorMagX(Soft iron + Offset);CorMagY(Soft iron + Offset);CorMagZ(Soft iron + Offset)" +
                           ";FiltAccX;FiltAccY;FiltAccZ;FiltMagX;FiltMagY;FiltMagZ;CorGyroX;CorGyroY;CorGyroZ;QuatW;QuatX;QuatY;QuatZ;Heading;Pitch;Roll;GeoMagRotationW;GeoMagRotationX;GeoMagRotationY;GeoMagRotationZ;GameRotationW;GameRotationX;GameRotationY" +
                           ";GameRotationZ;StepCount;StepDetectionStatus;SignificantMotionDetectionStatus;AccCalibStatus;MagCalibStatus");
            }
            else if (string.Compare(modeName, "IMU") == 0)
            {
                // The IMU layout has no magnetometer columns and ends with gyro calibration
                // instead of magnetometer calibration, matching DumpIMUData.
                this._filehandler.WriteLine("# Date;" + System.DateTime.Now.ToString() +
               ";RawAccX;RawAccY;RawAccZ;RawGyroX;RawGyroY;RawGyroZ;CorAccX;CorAccY;CorAccZ;CorGyroX;CorGyroY;CorGyroZ;FiltAccX;FiltAccY;FiltAccZ" +
               ";FiltGyroX;FiltGyroY;FiltGyroZ;QuatW;QuatX;QuatY;QuatZ;Heading;Pitch;Roll;GeoMagRotationW;GeoMagRotationX;GeoMagRotationY;GeoMagRotationZ;GameRotationW;GameRotationX;GameRotationY" +
               ";GameRotationZ;StepCount;StepDetectionStatus;SignificantMotionDetectionStatus;AccCalibStatus;GyroCalibStatus");
            }
            else if (string.Compare(modeName, "Normal9-DoF") == 0 || string.Compare(modeName, "FMC9-DoF") == 0 || string.Compare(modeName, "NDoF GEORV") == 0 || string.Compare(modeName, "FMC9-DoF GEORV") == 0)
            {
                // This is the widest layout: raw, corrected and filtered for all three sensors,
                // then the fused outputs and three calibration accuracies, in the order
                // DumpNDOFData writes them.
                this._filehandler.WriteLine("# Date; " + System.DateTime.Now.ToString() +
                           ";RawAccX;RawAccY;RawAccZ;RawMagX;RawMagY;RawMagZ;RawGyroX;RawGyroY;RawGyroZ;CorAccX;CorAccY;CorAccZ;CorMagX(Soft iron);CorMagY(Soft iron);CorMagZ(Soft iron);CorMagX(Soft iron + Offset);CorMagY(Soft iron + Offset);CorMagZ(Soft iron + Offset);CorGyroX;CorGyroY;CorGyroZ" +
                           ";FiltAccX;FiltAccY;FiltAccZ;FiltMagX;FiltMagY;FiltMagZ;FiltGyroX;FiltGyroY;FiltGyroZ" +
                           ";QuatW;QuatX;QuatY;QuatZ;Heading;Pitch;Roll;GeoMagRotationW;GeoMagRotationX;GeoMagRotationY;GeoMagRotationZ;GameRotationW;GameRotationX;GameRotationY" +
                           ";GameRotationZ;StepCount;StepDetectionStatus;SignificantMotionDetectionStatus;AccCalibStatus;MagCalibStatus;GyroCalibStatus");
            }

            // Resetting the counter makes the first row after this header read one call interval
            // after the start time, for example 10 ms later when LibraryCallingRate is 10.
            this._incrementTimeCount = 0;
        }

        ///
        /// Logs the predefined header
        ///
        public void LogPredefinedHeader()
        {
            // record predefined filter parameters
            this._filehandler.WriteLine(" ");
            // This must be called only while a file is open, since the handler is used directly;
            // it writes the same settings line as LogHeader between two blank lines.
            this._filehandler.WriteLine("# Predefined Filter Settings: " +
                                        "Heading Sensitivity : " + this.HeadingSensitivity.ToString() +
                                        " ;Orientation Correction Speed: " + this.OrientationSpeed.ToString() +
                                        " ;Magnetic Filter: " + this.MagneticFilter.ToString() +
                                        " ;Magnetic Calibration Accuracy Sensitivity: " + this.MagCalibAccSensitivity.ToString() +
                                        " ;Magnetic Calibration Speed: " + this.MagCalibSpeed.ToString() +
                                        " ;Magnetic Accuracy Auto Recovery mode: " + this.MagAccAutoRecoverMode.ToString());
            // This does not change the start time or the row counter, so it can be inserted
            // mid-session without shifting the row timestamps.
            this._filehandler.WriteLine(" ");
        }

        ///
        /// Log the Mode data
        ///
        /// <param name="mode">Mode in string format</param>
        public void LogData(string mode)
        {
            // The switch compares strings exactly and ordinally, so the mode string must be
            // spelled the same as the one passed to LogHeader, or the rows will not line up with
            // the column names.
            switch (mode)
            {
                case "E-Compass":
                    // Each mode path fetches its data and writes one row; the fetched values also
                    // stay in the fields for the public properties.
                    this.LogECompassData();
                    break;
                case "M4G":
                    // M4G fetches accelerometer and magnetometer data but only the corrected
                    // gyroscope values.
                    LogM4GData();
                    break;
                case "IMU":
                    this.LogIMUData();
                    break;
                case "FMC9-DoF":
                case "Normal9-DoF":
                case "NDoF GEORV":
                case "FMC9-DoF GEORV":
                    // All four 9-DoF variants share one fetch-and-format path and one column
                    // layout.
                    this.LogNDOFData();
                    break;
                default:
                    // An unknown mode neither fetches nor writes anything, and it does not advance
                    // the row counter.
                    break;
            }
        }

        /// <summary>
        /// End data log Session
        /// </summary>
        public void EndDataLogSession()
        {
            // The stop time is taken before the null check, so it is computed even when no file is
            // open; it uses the same invariant format as the start line.
            string currentDateTime = DateTime.Now.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + DateTime.Now.ToString("HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

            // Calling this when no file is open does nothing, so repeated calls are harmless.
            if (_filehandler != null)
            {
                // The footer pairs with the "# Start" block written by LogHeader, so sessions
                // appended to one file can be told apart.
                this._filehandler.WriteLine("# End Development Desktop 2.1 Data Export");
                this._filehandler.WriteLine("# Stop: " + currentDateTime);

                // Note: Log record can remain in the buffer even flush may not emptied the buffer , (Saw on multi thread environment)
                Thread.Sleep(500);
                // Close flushes and releases the file; the FileShare.Read lock is dropped here.
                this._filehandler.Close();
                // Clearing the handler makes later Dump calls skip writing and lets
                // CreateDataLogFile start cleanly.
                this._filehandler = null;
            }
        }

        /// <summary>
        /// Closes the Data Logging file.
        /// </summary>
        private void CloseDataLogFile()
        {
            if (_filehandler != null)
            {
                // Closes without writing the footer; only EndDataLogSession writes the end lines.
                this._filehandler.Close();
                this._filehandler = null;
            }   
        }

        /// <summary>
        /// Call the required functions - GetAccelVirtualSensorData
        /// </summary>
        private void GetAccelVirtualSensorData()
        {
            // Each call passes the field by ref, so the wrapper may replace the object; the Log...
            // methods later cast these fields, so the wrapper must store Data<float> objects here.
            _managedApiWrapper.GetRawAccelDataInMs2(ref _rawAccelData);
            _managedApiWrapper.GetCorreAccelDataInMs2(ref _correctedAccelData);
            _managedApiWrapper.GetFilteredAccelDataInMs2(ref _filteredAccelData);
        }

        /// <summary>
        /// Call the required functions - GetMagVirtualSensorData
        /// </summary>
        private void GetMagVirtualSensorData()
        {
            // Fills raw, fully corrected, soft-iron corrected and filtered magnetometer fields;
            // LogCorrectedMag writes the soft-iron values before the fully corrected ones.
            _managedApiWrapper.GetRawMagDataInMTesla(ref _rawMagData);
            _managedApiWrapper.GetCorrectedMagDataInMTesla(ref _correctedMagData);////->M4g,Ecompass,9dof
            _managedApiWrapper.GetSoftIronCorrectedMagDataInMTesla(ref _softIronCorrectedMagData);////->M4g,Ecompass,9dof
            _managedApiWrapper.GetFilteredMagDataInMTesla(ref _filteredMagData);
        }

        /// <summary>
        /// Call the Required functions - GetGyroVirtualSensorData
        /// </summary>
        private void GetGyroVirtualSensorData()
        {            
            // Raw, corrected and filtered gyro are fetched together; the M4G path calls only the
            // corrected getter directly instead of this helper.
            _managedApiWrapper.GetRawGyroDataInDps(ref _rawGyroData);            
            _managedApiWrapper.GetCorrecGyroDataInDps(ref _correctedGyroData);
            _managedApiWrapper.GetFilteredGyroDataInDps(ref _filteredGyroData);
        }

        /// <summary>
        /// Call the required functions - GetOrientationQuaternionRotationData
        /// </summary>
        private void GetOrientationQuaternionRotationData()
        {
            // The quaternion and both rotation-vector fields are later cast to
            // QuaternionData<float>, and the Euler field to EulerData<float>, so the wrapper must
            // store those types.
            _managedApiWrapper.GetQuaternionData(ref _quaterniondata);
            _managedApiWrapper.GetOrientationData(ref _eulerData);
            _managedApiWrapper.GetGeoMagRotationData(ref _geomagRotationVectorData);
            _managedApiWrapper.GetGameRotationVector(ref _gameRotationVectorData);
        }

        /// <summary>
        /// Call the required functions - GetAndroidKitkatVirtualSensorsData
        /// </summary>
        private void GetAndroidKitkatVirtualSensorsData()
        {
            // These fields are read through an "as DataList" cast in LogAndroidKitkatData, so
            // other object types are tolerated and logged as 0.
            _managedApiWrapper.GetStepCounterData(ref _stepCounter);
            _managedApiWrapper.GetStepDetectionStatus(ref _stepDetectionStatus);
            _managedApiWrapper.GetSignificantMotionDetectionStatus(ref _significantMotionDetectionStatus);
        }

        /// <summary>
        /// Logs Raw data - Accelerometer
        /// </summary>        
        private void LogRawAccel()
        {
            // Each value is written with four decimals in invariant culture followed by " ; ", for
            // example 9.80665 gives "9.8066 ; " or "9.8067 ; " after rounding, whatever the
            // machine's locale.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawAccelData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawAccelData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawAccelData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs corrected data - Accelerometer
        /// </summary>
        private void LogCorrectedAccel()
        {
            // Same three-column pattern as the raw values, read from the corrected accelerometer
            // field.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedAccelData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedAccelData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedAccelData).DataZ) + _separator);
        }
      
        /// <summary>
        /// Logs Filtered data - Accelerometer
        /// </summary>
        private void LogFilteredAccel()
        {
            // The filtered accelerometer columns follow all corrected columns in every layout.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredAccelData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredAccelData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredAccelData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Raw data - Magnetometer
        /// </summary>
        private void LogRawMag()
        {
            // The magnetometer values are written with the same four-decimal format as the
            // accelerometer.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawMagData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawMagData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawMagData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs corrected data - Magnetometer
        /// </summary>
        private void LogCorrectedMag()
        {
            // The soft-iron-only values come first, matching the "(Soft iron)" header columns.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_softIronCorrectedMagData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_softIronCorrectedMagData).DataY) + _separator);////->M4g,Ecompass,9dof
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_softIronCorrectedMagData).DataZ) + _separator);////->M4g,Ecompass,9dof
            // The fully corrected values follow, matching the "(Soft iron + Offset)" header
            // columns, for six magnetometer columns in all.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedMagData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedMagData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedMagData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Filtered data - Magnetometer
        /// </summary>
        private void LogFilteredMag()
        {
            // These are the filtered magnetometer values fetched by GetMagVirtualSensorData.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredMagData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredMagData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredMagData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Raw Data - Gyroscope
        /// </summary>
        private void LogRawGyro()
        {
            // Used only by the IMU and 9-DoF rows, whose headers have raw gyro columns.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawGyroData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawGyroData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_rawGyroData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Corrected data - Gyroscope
        /// </summary>
        private void LogCorrectedGyro()
        {
            // Used by the M4G, IMU and 9-DoF rows; in M4G it is the only gyro data written.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedGyroData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedGyroData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_correctedGyroData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Filtered data - Gyroscope
        /// </summary>
        private void LogFilteredGyro()
        {
            // Used only by the IMU and 9-DoF rows.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredGyroData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredGyroData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((Data<float>)_filteredGyroData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Quaternion data
        /// </summary>
        private void LogQuaternionData()
        {
            // W comes first, then X, Y, Z, matching the QuatW..QuatZ header order.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_quaterniondata).DataW) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_quaterniondata).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_quaterniondata).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_quaterniondata).DataZ) + _separator);
        }

        /// <summary>
        /// LogsEuler data
        /// </summary>
        private void LogEulerData()
        {
            // Heading, Pitch, Roll order matches the header; the values are written as stored,
            // with no unit conversion.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((EulerData<float>)_eulerData).Heading) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((EulerData<float>)_eulerData).Pitch) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((EulerData<float>)_eulerData).Roll) + _separator);
        }

        /// <summary>
        /// Logs GeoMagnetic Rotation
        /// </summary>
        private void LogGeoMagRotationVector()
        {
            // Same W-first order as the quaternion, read from the geomagnetic rotation vector
            // field.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_geomagRotationVectorData).DataW) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_geomagRotationVectorData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_geomagRotationVectorData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_geomagRotationVectorData).DataZ) + _separator);
        }

        /// <summary>
        /// Logs Game Rotation Vector
        /// </summary>
        private void LogGameRotationVector()
        {
            // Same W-first order, read from the game rotation vector field.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_gameRotationVectorData).DataW) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_gameRotationVectorData).DataX) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_gameRotationVectorData).DataY) + _separator);
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, ((QuaternionData<float>)_gameRotationVectorData).DataZ) + _separator);
        }

        /// <summary>
        ///  LogAndroidKitkatData
        /// </summary>
        private void LogAndroidKitkatData()
        {
            // When the field does not hold a DataList<long>, the step count falls back to 0
            // instead of throwing.
            DataList<long> stepCounterList = _stepCounter as DataList<long>;
            ulong stepCount = 0;
            if (stepCounterList != null)
            {
                // Only the first list entry is logged. The long is cast to ulong, and
                // _decimalFormat then gives four decimals, so 42 steps is written as "42.0000".
                stepCount = (ulong)stepCounterList.GetData(0);
            }
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, stepCount) + _separator);

            // The same fallback applies: a status that is not a DataList<short> is logged as 0.
            DataList<short> stepDetectionList = _stepDetectionStatus as DataList<short>;
            short stepDetectionValue = 0;
            if (stepDetectionList != null)
            {
                stepDetectionValue = stepDetectionList.GetData(0);
            }
            // Status values also take the four-decimal format, so 1 is written "1.0000".
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, stepDetectionValue) + _separator);

            DataList<short> significantMotionList = _significantMotionDetectionStatus as DataList<short>;
            short significantMotionValue = 0;
            if (significantMotionList != null)
            {
                significantMotionValue = significantMotionList.GetData(0);
            }
            // The significant motion column still ends with a separator, because the calibration
            // columns follow.
            _datalogText.Append(string.Format(CultureInfo.InvariantCulture, _decimalFormat, significantMotionValue) + _separator);
        }

        ///
        /// Dumps the E-Compass data
        ///
        private void DumpEcompassData()
        {
            // The builder is shared by all Dump methods and cleared per row, so only one row is
            // built at a time.
            this._datalogText.Clear();
            // The counter grows by the call rate each row, so row n is stamped n times
            // LibraryCallingRate milliseconds after the start time; with a rate of 20 the third
            // row reads start + 60 ms.
            this._incrementTimeCount += LibraryCallingRate;
            this._presentDataTime = this._startTime.AddMilliseconds(this._incrementTimeCount);
            // The date part comes from the current clock, while the time part comes from the
            // computed time, so a session that crosses midnight can pair today's date with a
            // computed time of day that does not match it.
            this._datalogText.Append(DateTime.Now.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + this._presentDataTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " ; ");
            this.LogRawAccel();
            this.LogRawMag();
            this.LogCorrectedAccel();
            this.LogCorrectedMag();
            this.LogFilteredAccel();
            this.LogFilteredMag();
            this.LogQuaternionData();
            this.LogEulerData();
            this.LogGeoMagRotationVector();
            this.LogGameRotationVector();
            this.LogAndroidKitkatData();
            // The byte accuracy is joined to the separator before formatting; the string argument
            // ignores the "F0" format, so the column comes out as, for example, "3 ; ".
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._accelCalibAccuracy + _separator));
            // The final column has no trailing separator, so the row ends with the magnetometer
            // accuracy.
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._magCalibAccuracy));

            // When no file is open the row is still built and the counter still advances, but
            // nothing is written.
            if (this._filehandler != null)
            {
                this._filehandler.WriteLine(this._datalogText);
            }
        }

        /// <summary>
        /// Dumps the M4G data
        /// </summary>
        private void DumpM4GData()
        {
            // The row is built the same way as in DumpEcompassData, with corrected gyro columns
            // between filtered magnetometer and quaternion.
            this._datalogText.Clear();
            this._incrementTimeCount += LibraryCallingRate;
            this._presentDataTime = this._startTime.AddMilliseconds(this._incrementTimeCount);
            this._datalogText.Append(DateTime.Now.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + this._presentDataTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " ; ");
            this.LogRawAccel();
            this.LogRawMag();
            this.LogCorrectedAccel();
            this.LogCorrectedMag();
            this.LogFilteredAccel();
            this.LogFilteredMag();
            // Only corrected gyro is written, matching the single gyro fetch in LogM4GData.
            this.LogCorrectedGyro();
            this.LogQuaternionData();
            this.LogEulerData();
            this.LogGeoMagRotationVector();
            this.LogGameRotationVector();
            this.LogAndroidKitkatData();
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._accelCalibAccuracy + _separator));
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._magCalibAccuracy));

            if (this._filehandler != null)
            {
                this._filehandler.WriteLine(this._datalogText);
            }
        }

        /// <summary>
        /// Dumps the IMU data
        /// </summary>
        private void DumpIMUData()
        {
            // IMU rows carry no magnetometer columns, so the accuracy values that close the row
            // are accelerometer and gyro.
            this._datalogText.Clear();
            this._incrementTimeCount += LibraryCallingRate;
            this._presentDataTime = this._startTime.AddMilliseconds(this._incrementTimeCount);
            this._datalogText.Append(DateTime.Now.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + this._presentDataTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " ; ");
            this.LogRawAccel();
            this.LogRawGyro();
            this.LogCorrectedAccel();
            this.LogCorrectedGyro();
            this.LogFilteredAccel();
            this.LogFilteredGyro();
            this.LogQuaternionData();
            this.LogEulerData();
            this.LogGeoMagRotationVector();
            this.LogGameRotationVector();
            this.LogAndroidKitkatData();
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._accelCalibAccuracy + this._separator));
            // The gyroscope accuracy ends the row with no trailing separator.
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._gyroCalibAccuracy));

            if (this._filehandler != null)
            {
                this._filehandler.WriteLine(this._datalogText);
            }
        }

        /// <summary>
        /// Dumps the NDOF data
        /// </summary>
        private void DumpNDOFData()
        {
            // The 9-DoF row writes all three sensors in raw, corrected, filtered order before the
            // fused outputs.
            this._datalogText.Clear();
            this._incrementTimeCount += LibraryCallingRate;
            this._presentDataTime = this._startTime.AddMilliseconds(this._incrementTimeCount);
            this._datalogText.Append(DateTime.Now.ToString("MMM-dd-yyyy", CultureInfo.InvariantCulture) + " ; " + this._presentDataTime.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " ; ");
            this.LogRawAccel();
            this.LogRawMag();
            this.LogRawGyro();
            this.LogCorrectedAccel();
            this.LogCorrectedMag();
            this.LogCorrectedGyro();
            this.LogFilteredAccel();
            this.LogFilteredMag();
            this.LogFilteredGyro();
            this.LogQuaternionData();
            this.LogEulerData();
            this.LogGeoMagRotationVector();
            this.LogGameRotationVector();
            this.LogAndroidKitkatData();

            // Three accuracy columns follow; the first two carry a separator and the last ends the
            // row.
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._accelCalibAccuracy + _separator));
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._magCalibAccuracy + _separator));
            this._datalogText.Append(string.Format(CultureInfo.InvariantCulture, this._format, this._gyroCalibAccuracy));
            if (this._filehandler != null)
            {
                this._filehandler.WriteLine(this._datalogText);
            }
        }

        // Orientation Modes

        /// <summary>
        /// Logs the Ecompass data
        /// </summary>
        private void LogECompassData()
        {
            // The fetch order does not change the output; every field the Dump method formats is
            // refreshed first, so the row reflects a single pass.
            this.GetAccelVirtualSensorData();
            this.GetMagVirtualSensorData();
            this.GetOrientationQuaternionRotationData();
            this.GetAndroidKitkatVirtualSensorsData();
            // The accuracy bytes are stored in fields because the Dump methods read them rather
            // than taking parameters.
            this._accelCalibAccuracy = this._managedApiWrapper.GetAccelCalibrationAccuracy();
            this._magCalibAccuracy = this._managedApiWrapper.GetMagCalibrationAccuracy();
            this.DumpEcompassData();
        }

        /// <summary>
        /// Logs the M4G data
        /// </summary>
        private void LogM4GData()
        {
            // Gyro values for M4G come from a single direct call, so raw and filtered gyro fields
            // keep whatever an earlier mode left there.
            this.GetAccelVirtualSensorData();
            this.GetMagVirtualSensorData();
            this._managedApiWrapper.GetCorrecGyroDataInDps(ref _correctedGyroData);
            this.GetOrientationQuaternionRotationData();
            this.GetAndroidKitkatVirtualSensorsData();
            this._accelCalibAccuracy = this._managedApiWrapper.GetAccelCalibrationAccuracy();
            this._magCalibAccuracy = this._managedApiWrapper.GetMagCalibrationAccuracy();
            this.DumpM4GData();
        }

        /// <summary>
        /// Logs the IMU data
        /// </summary>
        private void LogIMUData()
        {
            // IMU does not refresh the magnetometer fields or the magnetometer accuracy, and
            // DumpIMUData does not write them.
            this.GetAccelVirtualSensorData();
            this.GetGyroVirtualSensorData();
            this.GetOrientationQuaternionRotationData();
            this.GetAndroidKitkatVirtualSensorsData();
            this._accelCalibAccuracy = this._managedApiWrapper.GetAccelCalibrationAccuracy();
            this._gyroCalibAccuracy = this._managedApiWrapper.GetGyroCalibrationAccuracy();
            this.DumpIMUData();
        }

        /// <summary>
        /// Logs the NDOF data
        /// </summary>
        private void LogNDOFData()
        {
            // The 9-DoF path refreshes every sensor group and all three accuracies before writing
            // the row.
            this.GetAccelVirtualSensorData();
            this.GetMagVirtualSensorData();
            this.GetGyroVirtualSensorData();
            this.GetOrientationQuaternionRotationData();
            this.GetAndroidKitkatVirtualSensorsData();            
            this._accelCalibAccuracy = this._managedApiWrapper.GetAccelCalibrationAccuracy();
            this._magCalibAccuracy = this._managedApiWrapper.GetMagCalibrationAccuracy();
            this._gyroCalibAccuracy = this._managedApiWrapper.GetGyroCalibrationAccuracy();
            // Dumping last ensures the row uses the values fetched just above.
            this.DumpNDOFData();            
        }	
    }
}
