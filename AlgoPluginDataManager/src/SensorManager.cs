/*
 * Drives accelerometer, magnetometer and gyroscope ASICs on a board through the BSTProtocol layer
 * and feeds their samples to an algorithm plugin. Initialize attaches the protocol's memory-map
 * and controls handlers, runs the base ConfigureSensor, keeps a copy of the streams built so far
 * and loads default settings. ConfigureAsic builds each ASIC object and its stream, and I2CPolling
 * finds the ASIC's bus address. ModeSettings then chooses which streams are active. Starting a
 * stream lays out each sensor's bytes and rates, and DataProcessing drains buffered packets, lets
 * each stream decode its bytes and publishes X/Y/Z values to RawData. Protocol_MemoryMapUpdate
 * mirrors register replies into the ASIC objects and completes address polls through shared flags
 * and an event.
 */
using BSTAsics;
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BSTSensors;
using XMLConfigLib;
using BSTProtocol;
using XMLConfigData;
using BSTUtil;
using AlgoPluginInterface;

namespace AlgoPluginDataManager
{
    public class SensorManager : SensorManagerBase
    {
        /// <summary>
        /// Magnetometer modes in the order of the integer passed to SetMagMode: 0 is Suspend and 5
        /// is HighAccuracy. An integer outside 0 to 5 matches no member.
        /// </summary>
        public enum MagModeValue
        {
            Suspend,
            ForceMode,
            LowPower,
            Regular,
            EnhancedRegular,
            HighAccuracy
        }

        #region control features
        // Features and values of the board's controls updates, as Protocol_Controlsupdate switches on them
        private const byte SENSOR_VDD_CONTROL = 1, SENSOR_IO_DIR = 2, SENSOR_IO_PIN = 3, SPI_MODE = 4, SPI_LENGTH = 5,
            SPI_SPEED = 6, I2C_SPEED = 7, HOST_INTERFACE_CONFIG = 8;
        /// <summary>
        /// Line numbers 1 to 9 in a VDD, IO-direction or IO-pin update map to the zero-based
        /// MultiIO0 to MultiIO8 flags, so VDD3 sets AswMultiIO2.
        /// </summary>
        private const ushort VDD1 = 1, VDD2 = 2, VDD3 = 3, VDD4 = 4, VDD5 = 5, VDD6 = 6, VDD7 = 7, VDD8 = 8, VDD9 = 9;
        private const ushort INT_1 = 1, INT_2 = 2, INT_3 = 3, INT_4 = 4, INT_5 = 5, INT_6 = 6, INT_7 = 7, INT_8 = 8, INT_9 = 9;
        #endregion

        #region private variables
        /// <summary>
        /// One object per ASIC kind. Each is replaced every time ConfigureAsic handles that kind,
        /// and it is null if the configuration never named that kind. The null checks further down
        /// depend on this.
        /// </summary>
        private AccelAsic _objAccel;
        private MagAsic _objMag;
        private GyroAsic _objGyro;
        /// <summary>
        /// Stream objects that wrap the ASICs above. The Initialize*Asic methods add them to the
        /// base class's active stream list in configuration order, and that order sets their packet
        /// positions in StreamingSettings.
        /// </summary>
        private AlgoAccelStreaming _objAccelStreaming;
        private AlgoMagStreaming _objMagStreaming;
        private AlgoGyroStreaming _objGyroStreaming;
        /// <summary>
        /// Chip ID that I2CPolling expects at the current candidate address.
        /// Protocol_MemoryMapUpdate compares it with the first payload byte of a reply.
        /// </summary>
        private byte _validChipID;
        /// <summary>
        /// I2CPolling resets this event before each chip-ID read and waits on it.
        /// Protocol_MemoryMapUpdate sets it once a reply matches _validChipID.
        /// </summary>
        private ManualResetEvent _waitingForI2CPollingResponse = new ManualResetEvent(false);
        /// <summary>
        /// Set by I2CPolling for each candidate address. Protocol_MemoryMapUpdate clears it only
        /// when the chip ID matches, so replies are checked against the chip ID only while it is
        /// true.
        /// </summary>
        private bool _isPollingInitiated = false;
        private bool _validI2CAddressFound = false;
        /// <summary>
        /// Mode value handed to every stream's DefaultStreamingSettings and SendStreamingSettings.
        /// SetMagMode and DefaultLoadSettingsforBSX write it.
        /// </summary>
        private byte _magMode = 0;

        #endregion

        /// <summary>
        /// Keeps the plugin library and zeroes MagData. DataProcessing publishes these zeros for
        /// the magnetometer until it reads a sample whose three axes are all non-zero.
        /// </summary>
        public SensorManager(IAlgoPluginLib algoLib)
        {
            this.AlgoPluginLibObj = algoLib;

            this.MagData.DataX = 0;
            this.MagData.DataY = 0;
            this.MagData.DataZ = 0;
        }

        #region Initialize the asic for each sensor
        /// <summary>
        /// Initializing accelerometer asic
        /// </summary>
        /// <param name="asicName"></param>
        /// <param name="sensorId"></param>
        /// <param name="i2cAddress"></param>
        /// <param name="resolution"></param>
        private void InitializeAccelAsic(string asicName, byte sensorId, string i2cAddress, int resolution)
        {
            // Resolves the concrete ASIC by name through the factory. The address is parsed as a
            // hexadecimal string, so "18" becomes byte 0x18. Convert.ToByte throws on text that is
            // not hexadecimal or on a value above FF.
            _objAccel = AsicFactory.GetAccelAsic(asicName);
            _objAccel.SensorID = sensorId;
            _objAccel.SelectedSensorInterface = ESensorInterface.I2C;
            _objAccel.I2CAddress = Convert.ToByte(i2cAddress, 16);
            // A resolution of 0 leaves the ASIC's own default resolution in place.
            if (resolution != 0)
            {
                _objAccel.Resolution = (byte)resolution;

            }
            // The stream wraps this ASIC. The stream is appended to the active list, so calling
            // this twice leaves both streams in the list.
            _objAccelStreaming = new AlgoAccelStreaming(_objAccel);
            _objActiveStreamingList.Add(_objAccelStreaming);

        }
        /// <summary>
        /// Initializing magnetometer asic
        /// </summary>
        /// <param name="asicName"></param>
        /// <param name="sensorId"></param>
        /// <param name="i2cAddress"></param>
        private void InitializeMagAsic(string asicName, byte sensorId, string i2cAddress)
        {
            // Same steps as the accelerometer setup but with no resolution. The stream goes to the
            // end of the active list.
            _objMag = AsicFactory.GetMagAsic(asicName);
            _objMag.SensorID = sensorId;
            _objMag.SelectedSensorInterface = ESensorInterface.I2C;
            _objMag.I2CAddress = Convert.ToByte(i2cAddress, 16);
            _objMagStreaming = new AlgoMagStreaming(_objMag);
            _objActiveStreamingList.Add(_objMagStreaming);
        }
        /// <summary>
        /// Initializing gyro asic
        /// </summary>
        /// <param name="asicName"></param>
        /// <param name="sensorId"></param>
        /// <param name="i2cAddress"></param>
        /// <param name="resolution"></param>
        private void InitializeGyroAsic(string asicName, byte sensorId, string i2cAddress, int resolution)
        {
            // Same as the accelerometer setup. A resolution of 0 keeps the ASIC default, and the
            // new stream is appended to the active list.
            _objGyro = AsicFactory.GetGyroAsic(asicName);
            _objGyro.SensorID = sensorId;
            _objGyro.SelectedSensorInterface = ESensorInterface.I2C;
            _objGyro.I2CAddress = Convert.ToByte(i2cAddress, 16);
            if (resolution != 0)
            {
                _objGyro.Resolution = (byte)resolution;

            }
            _objGyroStreaming = new AlgoGyroStreaming(_objGyro);
            _objActiveStreamingList.Add(_objGyroStreaming);
        }
        #endregion

        /// <summary>
        /// Initialize and configure the scenario for BSX streaming
        /// </summary>
        /// <param name="shuttleID"></param>
        /// <param name="libName"></param>
        public override void Initialize(string shuttleID, string libName)
        {
            // The order matters here. Board power is set and both protocol handlers are attached
            // before ConfigureSensor. I2CPolling can only finish when Protocol_MemoryMapUpdate
            // sets its event, so that handler must be in place before any poll runs.
            BSXLibrary = libName;

            I2CCommunicationSetup oi2c = new I2CCommunicationSetup();
            SetBoardPowerDetails(true, true);
            Protocol.MemoryMapUpdate += new Protocol.ProtocolDecoder.UpdateMemoryMap(Protocol_MemoryMapUpdate);
            Protocol.Controlsupdate += new Protocol.ProtocolDecoder.UpdateControls(Protocol_Controlsupdate);
            ConfigureSensor(shuttleID);
            // Copies the streams that exist after configuration into the BSX list. ModeSettings
            // modes 2 to 6 rebuild the active list from this copy, which brings back a gyro stream
            // that modes 0 and 1 removed.
            _objBSXStreaming.AddRange(_objActiveStreamingList);
            // Runs last because it writes default modes and sampling rates to the ASIC and stream
            // objects that ConfigureSensor created.
            DefaultLoadSettingsforBSX();

        }

        /// <summary>
        /// Detaches both handlers from the static Protocol events. Without this the events keep
        /// this instance reachable and its handlers keep firing on later replies.
        /// </summary>
        public override void Dispose()
        {
            BSTProtocol.Protocol.MemoryMapUpdate -= Protocol_MemoryMapUpdate;
            BSTProtocol.Protocol.Controlsupdate -= Protocol_Controlsupdate;
        }
       
        
        /// <summary>
        /// Single Sensor: Mode 0; Multi Sensor : Mode 1
        /// BSX/Nineaxes : Mode 2/3; BSX streaming for Multiple Sensor /SIAX over BSX Streaming for Single Sensor: Mode 4/5
        /// SIAX over BSX Streaming for Multiple Sensor: Mode: 6
        /// </summary>
        /// <param name="mode"></param>
        public override void ModeSettings(byte mode)
        {
            // Receives the old mode before _mode is overwritten. ResetSensorSettings acts only
            // when that old mode was 0. For example, going from 0 to 3 first puts the
            // accelerometer back to normal mode and 2G and the magnetometer back to normal mode
            // with regular operation.
            ResetSensorSettings(_mode);
            _mode = mode;
            switch (mode)
            {
                // Modes 0 and 1 keep the accelerometer and magnetometer streams and take the gyro
                // stream out of the active list. The gyro ASIC is not reconfigured.
                case 0:
                    _objAccel.SetBandwidth(AccelBandwidth);
                    _objMag.SetOutputDataRate(MagDataRate);

                    if (_objGyroStreaming != null)
                    {
                        _objActiveStreamingList.Remove(_objGyroStreaming);
                    }
                    break;

                case 1:
                    _objAccel.SetBandwidth(AccelBandwidth);
                    _objMag.SetOutputDataRate(MagDataRate);

                    if (_objGyroStreaming != null)
                    {
                        _objActiveStreamingList.Remove(_objGyroStreaming);
                    }
                    break;
                // Mode 2 restores the full stream list but updates only accelerometer and gyro
                // bandwidths. The magnetometer data rate is left as it was.
                case 2:
                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);

                    _objAccel.SetBandwidth(AccelBandwidth);
                    _objGyro.SetBandwidth(GyroBandwidth);
                    break;
                case 3:
                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);
                    _objAccel.SetBandwidth(AccelBandwidth);
                    _objMag.SetOutputDataRate(MagDataRate);
                    _objGyro.SetBandwidth(GyroBandwidth);
                    break;
                // Modes 4 to 6 do the same work as mode 3.
                case 4:
                case 5:
                case 6:
                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);
                    _objAccel.SetBandwidth(AccelBandwidth);
                    _objMag.SetOutputDataRate(MagDataRate);
                    _objGyro.SetBandwidth(GyroBandwidth);
                    break;

            }

            // Runs for every mode value, including values no case matches. Those values leave the
            // list and bandwidths alone but still copy the current base frequencies into the
            // streams.
            SetSamplingRate();

        }
        #region configure the mode and set bandwidth
        /// <summary>
        /// A value of -1 in any argument means that setting is left unchanged. The stream's
        /// sampling rate is always refreshed from AccelSamplingFreq.
        /// </summary>
        protected override void SetAccelConfig(int bandwidth, int range, int mode)
        {

            _objAccelStreaming.SamplingRate = AccelSamplingFreq;
            if (mode > -1)
            {
                _objAccel.SetMode((byte)mode);
            }
            if (bandwidth > -1)
            {
                _objAccel.SetBandwidth((AccelAsic.BW)bandwidth);
            }
            if (range > -1)
            {
                // Range is given in g. For example, 8 selects RANGE_SET_8G. Any value other than
                // 2, 4, 8 or 16, including 3, falls back to the 2G default, and SetRange is still
                // called.
                AccelAsic.Range accelrange = AccelAsic.Range.RANGE_SET_2G;
                switch (range)
                {
                    case 2:
                        accelrange = AccelAsic.Range.RANGE_SET_2G;
                        break;

                    case 4:
                        accelrange = AccelAsic.Range.RANGE_SET_4G;
                        break;

                    case 8:
                        accelrange = AccelAsic.Range.RANGE_SET_8G;
                        break;

                    case 16:
                        accelrange = AccelAsic.Range.RANGE_SET_16G;
                        break;

                    case 3:
                        break;
                }
                _objAccel.SetRange(accelrange);
            }
        }

        /// <summary>
        /// The stream rate always follows MagSamplingFreq. A mode of -1 skips the change of
        /// magnetometer mode.
        /// </summary>
        protected override void SetMagConfig(int mode)
        {
            _objMagStreaming.SamplingRate = MagSamplingFreq;
           
            if (mode > -1)
            {
                SetMagMode(mode);
            }
        }

     
        /// <summary>
        /// Set the magnetometer mode
        /// </summary>
        /// <param name="mode"></param>
        private void SetMagMode(int mode)
        {
            // _magMode records the raw integer even when it matches no case. An out-of-range value
            // therefore still reaches the streams later while the ASIC is left unchanged.
            _magMode = (byte)mode;
            switch ((MagModeValue)mode)
            {
                case MagModeValue.Suspend:
                    _objMag.SetSensorMode(MagAsic.SensorMode.SUSPEND);
                    break;
                case MagModeValue.ForceMode:
                    _objMag.SetSensorMode(MagAsic.SensorMode.FORCE);
                    break;
                // The four powered modes share NORMAL sensor mode and differ only in operational
                // mode. The sensor mode is written before the operational mode in each case.
                case MagModeValue.LowPower:
                    _objMag.SetSensorMode(MagAsic.SensorMode.NORMAL);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.LP);
                    break;
                case MagModeValue.Regular:
                    _objMag.SetSensorMode(MagAsic.SensorMode.NORMAL);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.REGULAR);
                    break;
                case MagModeValue.EnhancedRegular:
                    _objMag.SetSensorMode(MagAsic.SensorMode.NORMAL);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.ENHREG);
                    break;
                case MagModeValue.HighAccuracy:
                    _objMag.SetSensorMode(MagAsic.SensorMode.NORMAL);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.HA);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Set the library mode for BSX
        /// </summary>
        /// <param name="accelOpMode"></param>
        /// <returns></returns>
        public override int SetLibraryMode(int accelOpMode)
        {
            // The result comes from two checks: whether the accelerometer is in NORMAL_MODE and
            // whether the magnetometer reports SLEEP. Accel off with mag asleep gives SLEEP, accel
            // off with mag awake gives MAGONLY, accel on with mag awake gives COMPASS, and accel
            // on with mag asleep gives ACCONLY. The accelOpMode argument plays no part in the
            // choice.
            int libMode = 0;
            if (_objAccel.AccelMode != AccelAsic.BasicAccelModes.NORMAL_MODE && _objMag.GetMagPowerMode() == MagAsic.SensorMode.SLEEP)
            {
                libMode = (int)BsxWorkingModeValues.SLEEP;
            }
            else if (_objAccel.AccelMode != AccelAsic.BasicAccelModes.NORMAL_MODE && _objMag.GetMagPowerMode() != MagAsic.SensorMode.SLEEP)
            {
                libMode = (int)BsxWorkingModeValues.MAGONLY;
            }
            else if (_objAccel.AccelMode == AccelAsic.BasicAccelModes.NORMAL_MODE && _objMag.GetMagPowerMode() != MagAsic.SensorMode.SLEEP)
            {
                libMode = (int)BsxWorkingModeValues.COMPASS;
            }
            else if (_objAccel.AccelMode == AccelAsic.BasicAccelModes.NORMAL_MODE && _objMag.GetMagPowerMode() == MagAsic.SensorMode.SLEEP)
            {
                libMode = (int)BsxWorkingModeValues.ACCONLY;
            }
            return libMode;
        }
        #endregion

        #region streaming data conversion

        /// <summary>
        /// Convert the streaming packet to a readable raw data
        /// </summary>
        protected override void DataProcessing()
        {
            // The stream count is read once per call. Streams added to or removed from the active
            // list during the loop are not seen until the next call.
            int dataCountForDisp;
            int totalNumberOfStreamingSensors = _objActiveStreamingList.Count;


            byte[] packetData = null;

            System.Threading.Thread.Sleep(1);

            // Number of samples waiting in the protocol decoder's display buffer. A count of 0
            // returns without publishing anything.
            dataCountForDisp = Protocol.ProtocolDecoder.StreamingData.M_GetBufferCountForDisp();
            if (dataCountForDisp > 0)
            {
                while (dataCountForDisp != 0)
                {
                    packetData = Protocol.ProtocolDecoder.StreamingData.M_ReadOneSampleForDisplay();
                    if (packetData != null)
                    {
                        // Only packets whose byte at index 4 equals 134 are handed to the streams.
                        // Each stream reads its own bytes from its StartingPosition and updates
                        // its ASIC's X/Y/Z values.
                        if (packetData[4] == 134)
                        {
                            for (byte i = 0; i < totalNumberOfStreamingSensors; i++)
                            {
                                _objActiveStreamingList[i].StreamingDataProcessing(packetData);
                            }
                        }
                        dataCountForDisp--;
                    }

                    // The accelerometer values are published for every sample read, whatever the
                    // packet type, using whatever the ASIC object last decoded.
                    AlgoPluginInterface.Data<int> accelData = new AlgoPluginInterface.Data<int>();

                    accelData.DataX = _objAccel.Xvalue;
                    accelData.DataY = _objAccel.Yvalue;
                    accelData.DataZ = _objAccel.Zvalue;

                    RawData.SetData(ACCEL, accelData);
                    // SupportedAsics is the bit set that ConfigureAsic builds. The magnetometer
                    // and gyro values are published only if their bit was set during
                    // configuration.
                    if ((SupportedAsics & (byte)AsicList.Magnetometer) == (byte)AsicList.Magnetometer)
                    {
                      
                        // A sample is copied into MagData only when all three axes are non-zero.
                        // Otherwise, and when the copy raises OverflowException, the previous
                        // MagData is published again.
                        if (_objMag.Xvalue != 0 && _objMag.Yvalue != 0 && _objMag.Zvalue != 0)
                        {
                            try
                            {
                                this.MagData.DataX = _objMag.Xvalue;
                                this.MagData.DataY = _objMag.Yvalue;
                                this.MagData.DataZ = _objMag.Zvalue;
                            }
                            catch (System.OverflowException)
                            {
                            }

                        }
                        RawData.SetData(MAG, this.MagData);
                    }


                    if ((SupportedAsics & (byte)AsicList.Gyroscope) == (byte)AsicList.Gyroscope)
                    {
                        AlgoPluginInterface.Data<int> gyroData = new AlgoPluginInterface.Data<int>();

                        gyroData.DataX = _objGyro.Xvalue;
                        gyroData.DataY = _objGyro.Yvalue;
                        gyroData.DataZ = _objGyro.Zvalue;
                        RawData.SetData(GYRO, gyroData);
                    }

                    // Hands the values just stored in RawData to the plugin library, once for each
                    // sample read.
                    StreamingDataToLib();
                }
            }
        }
        #endregion

        protected override void SetStreamingStatus(bool start, bool newSession = false)
        {
            if (start)
            {
                // The layout and rates are sent before the start command so the firmware streams
                // in the expected format. The magnetometer trim variables are initialised after
                // the start command.
                StreamingSettings();
                Protocol.Set.StartStopStreaming(EStreamingFeature.StreamingDataForAllEnabledSensors, ESamples.Continuous, CommandHeaderType.Normal);
                if (_objMag != null)
                {
                    _objMag.InitTrimVariables();
                }

            }
            else
            {
                // Stopping sends only the OFF command. Stream settings and the active list are
                // kept for the next start.
                Protocol.Set.StartStopStreaming(EStreamingFeature.StreamingDataForAllEnabledSensors, ESamples.OFF, CommandHeaderType.Normal);
            }
        }

        #region Configuration
        /// <summary>
        /// asicName selects the configuration type, and asicDetails is cast to that type. A
        /// mismatched object throws InvalidCastException, and an unknown name throws before
        /// _sensorId is advanced.
        /// </summary>
        protected override void ConfigureAsic(string asicName, AsicConfiguredData asicDetails)
        {
            switch (asicName)
            {

                case "AccelConfiguredData":
                    // Records the ASIC in SupportedAsics so DataProcessing knows which sensors to
                    // publish.
                    SupportedAsics |= (byte)AsicList.Accel;
                    AccelConfiguredData objAccelData = (AccelConfiguredData)asicDetails;
                    AccelAsicResolution = objAccelData.Resolution; //for library for bsx only to inform the resolution. Otherwise not used anywhere

                    // The ASIC starts at LoadAddress, which a successful I2CPolling call
                    // overwrites with the address that answered. The bit remap is applied before
                    // communication is set up.
                    InitializeAccelAsic(objAccelData.Name, _sensorId, objAccelData.objI2CDetails.LoadAddress, objAccelData.Resolution);
                    _objAccel.RemapBitMask(objAccelData.RemappedBitMask);

                    // A return of -1 from InitCommunication aborts configuration with an
                    // exception. Streams already added for earlier ASICs stay in the active list.
                    if (InitCommunication(asicDetails, _objAccel) == -1)
                    {
                        throw new Exception("Could not configure sensor communciation. Please validate the configuration settings");
                    }
                    break;
                case "MagConfiguredData":
                    SupportedAsics |= (byte)AsicList.Magnetometer;
                    MagConfiguredData objMagData = (MagConfiguredData)asicDetails;

                    // The ASIC name is read from asicDetails, which is the same object as
                    // objMagData.
                    InitializeMagAsic(asicDetails.Name, _sensorId, asicDetails.objI2CDetails.LoadAddress);
                    _objMag.RemapBitMask(objMagData.RemappedBitMask);

                    if (InitCommunication(asicDetails, _objMag) == -1)
                    {
                        throw new Exception("Could not configure sensor communciation. Please validate the configuration settings");
                    }
                    break;
                case "GyroConfiguredData":
                    SupportedAsics |= (byte)AsicList.Gyroscope;
                    GyroConfiguredData objGyroData = (GyroConfiguredData)asicDetails;
                    GyroAsicResolution = objGyroData.Resolution; //for library for bsx only to inform the resolution. Otherwise not used anywhere

                    InitializeGyroAsic(objGyroData.Name, _sensorId, objGyroData.objI2CDetails.LoadAddress, objGyroData.Resolution);
                    _objGyro.RemapBitMask(objGyroData.RemappedBitMask);

                    if (InitCommunication(asicDetails, _objGyro) == -1)
                    {
                        throw new Exception("Could not configure sensor communciation. Please validate the configuration settings");
                    }
                    break;
                default:
                    throw new Exception("Invalid AlgoConfig file");
            }
            // Each configured ASIC gets the next sensor ID in turn. Protocol_MemoryMapUpdate uses
            // this ID to route replies by bus number, so the IDs must stay distinct.
            _sensorId++;
        }



        /// <summary>
        /// I2C Address polling routine.
        /// Polling Method
        /// PowerUp the sensor if needed
        /// Read the register
        /// Check whether the returned register is same as ChipID register
        /// </summary>
        /// <param name="objAsicConfigData"></param>
        /// <param name="objAsic"></param>
        /// <returns></returns>
        protected override int I2CPolling(AsicConfiguredData objAsicConfigData, Asic objAsic)
        {
            // Candidate addresses are tried in table order, and the first one whose chip-ID reply
            // matches wins. An empty table returns -1. Each failed address costs up to 500 ms, or
            // 1 s for a magnetometer because of the power-up wait, so three failing magnetometer
            // addresses take about 3 s.
            int polledTableCount = objAsicConfigData.objI2CDetails.I2CAddressConfigCollection.Count;
            for (int addressCounter = 0; addressCounter < polledTableCount; addressCounter++)
            {
                I2CAddressConfig objI2CAddressConfig = objAsicConfigData.objI2CDetails.I2CAddressConfigCollection[addressCounter];

                objAsic.I2CAddress = Convert.ToByte(objI2CAddressConfig.I2CAddress, 16);
                objAsic.SelectedSensorInterface = ESensorInterface.I2C;
                // The ASIC is pointed at the candidate address, the shared flags and event are
                // reset, and the expected chip ID is stored. All of this happens before the read,
                // so a fast reply finds the state ready.
                _isPollingInitiated = true;
                _validI2CAddressFound = false;
                _waitingForI2CPollingResponse.Reset();
                _validChipID = objAsicConfigData.ChipIDInfo.RegisterValue;

                // The exact runtime type name is compared, so a subclass of MagConfiguredData does
                // not match here. For a magnetometer the power-control register is written and the
                // code waits 500 ms so the chip can answer the chip-ID read.
                if (objAsicConfigData.GetType().Name == "MagConfiguredData")
                {
                    byte powerControlLocation = objAsicConfigData.PowerControl.Location;
                    byte powerControlValue = objAsicConfigData.PowerControl.RegisterValue;

                    objAsic.Write(powerControlLocation, powerControlValue);
                    Thread.Sleep(500);

                }



                byte chipIDLocationValue = objAsicConfigData.ChipIDInfo.Location;
                // The read's reply arrives through Protocol_MemoryMapUpdate, which sets the event
                // and the found flag when the first payload byte equals _validChipID.
                objAsic.Read(chipIDLocationValue);

                // The wait times out after 500 ms, and the found flag then decides success. A
                // match that arrives later than the timeout can still set the flag before the next
                // address is tried.
                _waitingForI2CPollingResponse.WaitOne(500);
                if (_validI2CAddressFound == true)
                {
                    BSTUtil.BSTTraceLog.WriteLine("I2C Address Polling: " + objI2CAddressConfig.I2CAddress + " is a valid address for " + objAsicConfigData.GetType().Name);
                    // The address that answered is written back into the configuration.
                    // ConfigureAsic and later runs read it from LoadAddress.
                    objAsicConfigData.objI2CDetails.LoadAddress = objI2CAddressConfig.I2CAddress;
                    break;
                }
                else
                {
                    BSTUtil.BSTTraceLog.WriteLine("I2C Address Polling: " + objI2CAddressConfig.I2CAddress + " is not a valid address for " + objAsicConfigData.GetType().Name);
                }

            }
            if (_validI2CAddressFound == false)
            {
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Copies the base class's sampling frequencies into the stream objects. The accelerometer
        /// stream is set unconditionally, so an accelerometer must have been configured. The
        /// magnetometer and gyro streams are set only if they exist.
        /// </summary>
        private void SetSamplingRate()
        {
            _objAccelStreaming.SamplingRate = AccelSamplingFreq;

            if (_objMagStreaming != null)
            {
                _objMagStreaming.SamplingRate = MagSamplingFreq;
            }
            if (_objGyroStreaming != null)
            {
                _objGyroStreaming.SamplingRate = GyroSamplingFreq;
            }
        }

        /// <summary>
        /// Default Settings for the BSX algorithm
        /// Load the default sensor settings for BSX
        /// Enable all the sensors
        /// Set the default sampling time for all the sensors
        /// </summary>
        private void DefaultLoadSettingsforBSX()
        {
            // Each ASIC that exists gets a fixed default: accelerometer at normal mode, 2G and
            // 1000 Hz, magnetometer in FORCE mode, and gyro at mode 0 and 230 Hz. There is a 50 ms
            // pause after each ASIC.
            if (_objAccel != null)
            {
                _objAccel.SetMode((byte)AccelAsic.BasicAccelModes.NORMAL_MODE);
                _objAccel.SetRange(AccelAsic.Range.RANGE_SET_2G);
                _objAccel.SetBandwidth(AccelAsic.BW.BW_SET_1000HZ);
                _objAccel.GRange = 2;
                Thread.Sleep(50);
            }

            if (_objMag != null)
            {
                _objMag.SetSensorMode(MagAsic.SensorMode.FORCE);
                // The FORCE sensor-mode value is stored in _magMode so the streams receive a mode
                // when StreamingSettings next runs.
                _magMode = (byte)MagAsic.SensorMode.FORCE;
                Thread.Sleep(50);
            }

            if (_objGyro != null)
            {
                _objGyro.SetMode(0);
                _objGyro.SetBandwidth(GyroAsic.BW.BW_SET_230HZ);
                Thread.Sleep(50);

            }

            // Default stream rates are 100 for the accelerometer, 10 for the magnetometer and 100
            // for the gyro. These are later turned into sampling times for CalculateGCD.
            _objAccelStreaming.SamplingRate = 100;
            if (_objMagStreaming != null)
            {
                _objMagStreaming.SamplingRate = 10;
            }
            if (_objGyroStreaming != null)
            {
                _objGyroStreaming.SamplingRate = 100;
            }

            Thread.Sleep(50);

        }

        /// <summary>
        /// Send the sensor settings to the firmware
        /// </summary>
        private void StreamingSettings()
        {
            // Runs in three passes, and the order matters. The first pass fills each stream's byte
            // count and sampling time. The second chains the packet positions. The third sends the
            // general timing and then each stream's own settings.
            for (byte i = 0; i < _objActiveStreamingList.Count; i++)
            {
                _objActiveStreamingList[i].DefaultStreamingSettings(_magMode);
            }
            // The first stream's bytes start at index 5. As an example, a first stream of 6 bytes
            // puts the second at 11. The list must not be empty, or indexing [0] throws.
            _objActiveStreamingList[0].StartingPosition = 5;
            for (byte i = 1; i < _objActiveStreamingList.Count; i++)
            {
                // The positions are computed after DefaultStreamingSettings because that call
                // fills NumberOfBytes. The byte cast wraps if the total exceeds 255.
                _objActiveStreamingList[i].StartingPosition = (byte)(_objActiveStreamingList[i - 1].NumberOfBytes + _objActiveStreamingList[i - 1].StartingPosition);
            }

            // The shared base period must reach the firmware before the per-sensor settings that
            // follow.
            CalculateGCD();
            for (byte i = 0; i < _objActiveStreamingList.Count; i++)
            {
                _objActiveStreamingList[i].SendStreamingSettings(_magMode);
            }
        }
        /// <summary>
        /// Calculate the GCD of the sampling times to fix the max sampling time
        /// </summary>
        /// <returns></returns>
        protected void CalculateGCD()
        {
            // The firmware gets one base period: the GCD of the active streams' sampling times,
            // which are in milliseconds on a 0.25 grid. Counts other than two or three use only
            // the first stream's time, and an empty list throws.
            double lGCD = 0;
            ushort lSamplingTimeToFW=0;
            if (_objActiveStreamingList.Count == 3)
            {
                // Streaming.CalculateGCD runs Euclid's algorithm with the floating-point
                // remainder. Sampling times of 10, 100 and 10 reduce to 10.
                lGCD = Streaming.CalculateGCD(_objActiveStreamingList[0].SamplingTime, Streaming.CalculateGCD(_objActiveStreamingList[1].SamplingTime, _objActiveStreamingList[2].SamplingTime));
            }
            else if (_objActiveStreamingList.Count == 2)
            {
                lGCD = Streaming.CalculateGCD(_objActiveStreamingList[0].SamplingTime, _objActiveStreamingList[1].SamplingTime);
            }
            else
            {
                lGCD = _objActiveStreamingList[0].SamplingTime;
            }

            // A GCD below 1 is multiplied by 1000 and sent with the Nano unit, so 0.25 is sent as
            // 250. Otherwise the value is truncated to a whole number and sent with the Micro
            // unit, so 10 is sent as 10. A value above 65535 wraps in the ushort cast.
            if (lGCD < 1)
            {
                lSamplingTimeToFW = (ushort)(lGCD * 1000);
                Protocol.Set.GeneralStreamingSettings((byte)_objActiveStreamingList.Count, (byte)BSTProtocol.ESensorGeneralSettingsMode.SettingForSingleAndMultiSensorMode, lSamplingTimeToFW, ESamplingTimeUnit.Nano, CommandHeaderType.Normal);
            }
            else
            {
                lSamplingTimeToFW = (ushort)lGCD;
                Protocol.Set.GeneralStreamingSettings((byte)_objActiveStreamingList.Count, (byte)BSTProtocol.ESensorGeneralSettingsMode.SettingForSingleAndMultiSensorMode, lSamplingTimeToFW, ESamplingTimeUnit.Micro, CommandHeaderType.Normal);
            }
        }

        /// <summary>
        /// Puts the ASICs back to a known state only when leaving mode 0. It checks the current
        /// mode before writing and pauses 50 ms after a range or operational-mode write.
        /// </summary>
        private void ResetSensorSettings(byte previousMode)
        {
            if (previousMode == 0)
            {
                if (_objAccel != null)
                {
                    if (_objAccel.AccelMode != AccelAsic.BasicAccelModes.NORMAL_MODE)
                    {
                        _objAccel.SetMode((byte)AccelAsic.BasicAccelModes.NORMAL_MODE);
                    }
                    
                    // A range of RANGE_SET_2G from GetRangeSelected is left alone, and only other
                    // values are rewritten to 2G. GRange is still forced to 2.
                    if (_objAccel.GetRangeSelected() != (byte)AccelAsic.Range.RANGE_SET_2G)
                    {
                        _objAccel.SetRange(AccelAsic.Range.RANGE_SET_2G);
                        Thread.Sleep(50);
                    }
                    _objAccel.GRange = 2;


                }
                // The magnetometer is returned to NORMAL power mode and to REGULAR operation. This
                // matches the Regular entry of MagModeValue, although _magMode is not updated
                // here.
                if (_objMag != null)
                {
                    if (_objMag.GetMagPowerMode() != MagAsic.SensorMode.NORMAL)
                    {
                        _objMag.SetSensorMode(MagAsic.SensorMode.NORMAL);
                    }

                    if (_objMag.OpMode != MagAsic.OperationalMode.REGULAR)
                    {
                        _objMag.SetOperationalMode(MagAsic.OperationalMode.REGULAR);
                        Thread.Sleep(50);
                    }


                }
            }
        }
        #endregion

        #region memory map data received
        /// <summary>
        /// When a memory map data is received the memorymap array is updated
        /// </summary>
        /// <param name="memoryMap"></param>
        private void Protocol_MemoryMapUpdate(byte[] memoryMap)
        {
            // The reply layout is byte 0 for the command, byte 1 for the bus number that matches a
            // SensorID, byte 2 for the first register, and payload from byte 6 onward. Bytes 3 to
            // 5 are read but not used.
            ECommand lCommand = (ECommand)(memoryMap[0]);
            byte asicBusNumber = memoryMap[1];
            byte memoryMapLocation = memoryMap[2];
            byte memoryMapDataLength = memoryMap[3];
            byte primaryInterface = memoryMap[4];
            byte primaryInterfaceActive = memoryMap[5];
            // Every existing ASIC has TransmitCommand cleared while the register mirror is written
            // and set again afterwards, whichever branch ran.
            _objAccel.TransmitCommand = false;
            if (_objMag != null)
                _objMag.TransmitCommand = false;
            if (_objGyro != null)
                _objGyro.TransmitCommand = false;

            switch (lCommand)
            {
                case ECommand.GET_COMMAND:
                case ECommand.GETREPLYSENSORRESULT:
                    if (asicBusNumber == _objAccel.SensorID)
                    {

                        // Payload bytes go into consecutive registers starting at
                        // memoryMapLocation. A reply at register 4 with 3 payload bytes fills
                        // registers 4, 5 and 6. The byte counter wraps after 255.
                        for (byte i = 6; i < memoryMap.Length; i++)
                        {
                            _objAccel[memoryMapLocation] = memoryMap[i];
                            memoryMapLocation++;
                        }
                    }
                    else if (_objMag != null && asicBusNumber == _objMag.SensorID)
                    {
                        for (byte i = 6; i < memoryMap.Length; i++)
                        {
                            _objMag[memoryMapLocation] = memoryMap[i];
                            memoryMapLocation++;
                        }
                    }
                    else if (_objGyro != null && asicBusNumber == _objGyro.SensorID)
                    {
                        for (byte i = 6; i < memoryMap.Length; i++)
                        {
                            _objGyro[memoryMapLocation] = memoryMap[i];
                            memoryMapLocation++;
                        }
                    }

                    break;
                default:
                    break;
            }

            _objAccel.TransmitCommand = true;
            if (_objMag != null)
                _objMag.TransmitCommand = true;
            if (_objGyro != null)
                _objGyro.TransmitCommand = true;

            // The address poll is checked after the mirror update, whatever the command or bus
            // number. Any reply with at least one payload byte equal to the expected chip ID
            // completes the poll and clears the polling flag.
            if (_isPollingInitiated == true)
            {
                if (memoryMap.Length >= 7)
                {
                    if (memoryMap[6] == _validChipID)
                    {
                        _validI2CAddressFound = true;
                        _isPollingInitiated = false;
                        _waitingForI2CPollingResponse.Set();
                    }
                }
            }
        }

        /// <summary>
        /// When a controls data is received from firmware (control data can have settings for SPI Mode, SPI Length, SPI Speed, I2C Speed, sensor axis remapping(X,Y,Z),Analog value of the active sensor)
        /// </summary>
        /// <param name="byFeature"></param>
        /// <param name="usValues"></param>
        private void Protocol_Controlsupdate(byte byFeature, ushort[] usValues)
        {
            // usValues[1] selects a line or setting. For the VDD and IO features, usValues[0] is
            // the on/off value, and any non-zero value becomes true. Feature values not listed
            // here are ignored.
            switch (byFeature)
            {
                case SENSOR_VDD_CONTROL:
                    // Line numbers 1 to 9 select AswMultiIO0 to AswMultiIO8. Any other number is
                    // ignored.
                    switch (usValues[1])
                    {
                        case VDD1:
                            CSensorGeneralSettings.oAsw.AswMultiIO0 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD2:
                            CSensorGeneralSettings.oAsw.AswMultiIO1 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD3:
                            CSensorGeneralSettings.oAsw.AswMultiIO2 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD4:
                            CSensorGeneralSettings.oAsw.AswMultiIO3 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD5:
                            CSensorGeneralSettings.oAsw.AswMultiIO4 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD6:
                            CSensorGeneralSettings.oAsw.AswMultiIO5 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD7:
                            CSensorGeneralSettings.oAsw.AswMultiIO6 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD8:
                            CSensorGeneralSettings.oAsw.AswMultiIO7 = Convert.ToBoolean(usValues[0]);
                            break;
                        case VDD9:
                            CSensorGeneralSettings.oAsw.AswMultiIO8 = Convert.ToBoolean(usValues[0]);
                            break;
                        default:
                            break;
                    }
                    break;
                case SENSOR_IO_DIR:
                    switch (usValues[1])
                    {
                        case INT_1:
                            CSensorGeneralSettings.oIODir.MultiIO0 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_2:
                            CSensorGeneralSettings.oIODir.MultiIO1 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_3:
                            CSensorGeneralSettings.oIODir.MultiIO2 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_4:
                            CSensorGeneralSettings.oIODir.MultiIO3 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_5:
                            CSensorGeneralSettings.oIODir.MultiIO4 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_6:
                            CSensorGeneralSettings.oIODir.MultiIO5 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_7:
                            CSensorGeneralSettings.oIODir.MultiIO6 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_8:
                            CSensorGeneralSettings.oIODir.MultiIO7 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_9:
                            CSensorGeneralSettings.oIODir.MultiIO8 = Convert.ToBoolean(usValues[0]);
                            break;
                        default:
                            break;
                    }
                    break;
                case SENSOR_IO_PIN:
                    switch (usValues[1])
                    {
                        case INT_1:
                            CSensorGeneralSettings.oIOPin.MultiIO0 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_2:
                            CSensorGeneralSettings.oIOPin.MultiIO1 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_3:
                            CSensorGeneralSettings.oIOPin.MultiIO2 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_4:
                            CSensorGeneralSettings.oIOPin.MultiIO3 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_5:
                            CSensorGeneralSettings.oIOPin.MultiIO4 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_6:
                            CSensorGeneralSettings.oIOPin.MultiIO5 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_7:
                            CSensorGeneralSettings.oIOPin.MultiIO6 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_8:
                            CSensorGeneralSettings.oIOPin.MultiIO7 = Convert.ToBoolean(usValues[0]);
                            break;
                        case INT_9:
                            CSensorGeneralSettings.oIOPin.MultiIO8 = Convert.ToBoolean(usValues[0]);
                            break;
                        default:
                            break;
                    }
                    break;
                // The single-setting features take their value from usValues[1] and cast it
                // straight into the interface enum, with no range check.
                case SPI_MODE:
                    CInterfaceSelection.SPIMODE = (ESPIMode)usValues[1];
                    break;
                case SPI_LENGTH:
                    CInterfaceSelection.SPILength = (ESPILength)usValues[1];
                    break;
                case SPI_SPEED:
                    CInterfaceSelection.SPISPEED = (ESPISpeed)usValues[1];
                    break;
                case I2C_SPEED:
                    CInterfaceSelection.I2CSPEED = (EI2CSpeed)usValues[1];
                    break;
                // Sets SPI mode, length and speed from indexes 1 to 3 together. The I2C speed is
                // left unchanged.
                case HOST_INTERFACE_CONFIG:
                    CInterfaceSelection.SPIMODE = (ESPIMode)usValues[1];
                    CInterfaceSelection.SPILength = (ESPILength)usValues[2];
                    CInterfaceSelection.SPISPEED = (ESPISpeed)usValues[3];
                    break;
                // Feature 32 reads indexes 1 to 4, so the array must hold at least five values or
                // an IndexOutOfRangeException is thrown.
                case 32:
                    CSensorGeneralSettings.AX = usValues[1];
                    CSensorGeneralSettings.AY = usValues[2];
                    CSensorGeneralSettings.AZ = usValues[3];
                    CSensorGeneralSettings.AMUX = usValues[4];
                    break;
            }
        }

        #endregion
    }
}
