/*
 * Connects a BMI accelerometer/gyroscope asic, with an optional magnetometer, to an algorithm
 * library through the board protocol. Initialize subscribes to protocol events and powers and
 * configures the sensor by shuttle ID. ConfigureAsic builds the asic objects and their streaming
 * decoders, and relies on Protocol_MemoryMapUpdate to fill register images while chip IDs are
 * polled. The shuttle ID "0x1B8" switches defaults, mode handling and streaming setup from the BSX
 * path to the IMU-fusion path. Once streaming is started, DataProcessing drains buffered samples,
 * decodes them, publishes raw accel, mag and gyro values and forwards them to the library. Dispose
 * removes the event handlers.
 */
#region using directives

using System;
using System.IO;
using System.Collections.Generic;
using BSTProtocol;
using BSTBoard;
using BSTAsics;
using BSTSensors;
using XMLConfigData;
using System.Threading;
using AlgoPluginInterface;
using BSTUtil;

#endregion

namespace AlgoPluginDataManager
{

    /// <summary>
    /// Holds one BMI asic and at most one separate mag asic, with a streaming decoder for each that
    /// is added to the shared active streaming list.
    /// </summary>
    public class BMISensorManager : SensorManagerBase
    {
        //BMI160 (Supported Asic) object
        private string _shuttleId = string.Empty;
        /// <summary>
        /// Created by InitializeBmiAsic; Protocol_MemoryMapUpdate, ModeSettings and DataProcessing
        /// use it without a null check.
        /// </summary>
        private BmiAsic _objBmi;
        /// <summary>
        /// Chooses whether mag data and mag rates go through the BMI asic (true) or through a
        /// separate mag asic (false).
        /// </summary>
        private bool _integratedMag = false;
        /// <summary>
        /// Passed to the BMI asic; DataProcessing negates integrated-mag Y and Z unless the asic
        /// reports an integrated mag that is not outside the sensor.
        /// </summary>
        private bool _isMagAsicOutsideSensor = false;

        /// <summary>
        /// Stays null when no mag asic is configured; most uses check for null first.
        /// </summary>
        private MagAsic _objMag;

        /// <summary>
        /// Decodes BMI samples and reports which data types arrived; its sampling rates are set in
        /// ModeSettings and the default-load methods.
        /// </summary>
        private  AlgoBmiStreaming _objBmiStreaming;
        /// <summary>
        /// Null unless a mag asic was created; SetMagConfig uses it without a check.
        /// </summary>
        private AlgoMagStreaming _objMagStreaming;
        /// <summary>
        /// Last mag mode written by SetMagMode or DefaultLoadSettingsforBSX.
        /// </summary>
        private byte _magMode;

        /// <summary>
        /// Filled by StreamingSettings and sent to the board before BSX-path streaming starts.
        /// </summary>
        private SSynchronousStreamingSetting _synchronousSettings;
        /// <summary>
        /// Copy of the first payload byte of any register packet that starts at address 5.
        /// </summary>
        private byte _comPageRegister;

        /// <summary>
        /// Target address for the next mag trim value; it advances by one per trim byte and this
        /// class never resets it, so a second trim packet continues after the first one.
        /// </summary>
        private byte _magTrimRegisterAddress=0x5D;
        /// <summary>
        /// Binary image streamed to the BMI by LoadRAMFiles.
        /// </summary>
        private string _ramFileName = String.Empty;

        /// <summary>
        /// The stored mag values start at zero, so DataProcessing publishes zeros until a reading
        /// arrives with all three axes nonzero.
        /// </summary>
        public BMISensorManager(IAlgoPluginLib algoLib, bool integratedMag = false, string fileName="",bool isMagAsicOutsideSensor=false)
        {
            // initialise algo library object

            AlgoPluginLibObj = algoLib;
            MagData.DataX = 0;
            MagData.DataY = 0;
            MagData.DataZ = 0;

            this._integratedMag = integratedMag;
            this._isMagAsicOutsideSensor = isMagAsicOutsideSensor;
            this._ramFileName = fileName;

        }

        /// <summary>
        /// Updates the ASIC register images from a received memory map
        /// </summary>
        /// <param name="memoryMap">Memory map packet</param>
        private void Protocol_MemoryMapUpdate(byte[] memoryMap)
        {
            // Packet layout as read here: byte 0 is the command, byte 1 the sensor ID, byte 2 the
            // first register address, and payload bytes start at index 6.
            byte feature = memoryMap[0];
            byte sensorId = memoryMap[1];
            byte registerAddress = memoryMap[2];

            // With TransmitCommand off, as in I2CPolling, the indexer assignments below fill the
            // local register image rather than writing to the device.
            _objBmi.TransmitCommand = false;
            if (_objMag != null)
            {
                _objMag.TransmitCommand = false;
            }

            // Only GET_COMMAND and GETREPLYSENSORRESULT packets carry register data. Other packets
            // just toggle TransmitCommand.
            if (feature == (byte)ECommand.GET_COMMAND || feature == (byte)ECommand.GETREPLYSENSORRESULT)
            {
                if (sensorId == _objBmi.SensorID)
                {
                    // Payload bytes map to consecutive registers. For example, a 10-byte packet
                    // starting at 0x0C stores its four payload bytes into 0x0C through 0x0F.
                    for (byte index = 6; index < memoryMap.Length; index++)
                    {
                        _objBmi[registerAddress] = memoryMap[index];

                        // memoryMap[2] is the start address of the packet, not of the current
                        // register. So these blocks run once per payload byte, and the com-page
                        // block always uses memoryMap[6], the first payload byte.
                        if (memoryMap[2] == 5)
                        {
                            _comPageRegister = memoryMap[6];
                            _objBmi.ComPageRegister = _comPageRegister;
                            // Releases any wait on the asic's _resetEvent once the com-page value
                            // has been stored.
                            _objBmi._resetEvent.Set();
                        }

                        if (memoryMap[2] == 4)
                        {
                            // For a packet starting at register 4 with three payload bytes, the
                            // trim values are assigned to 0x5D, 0x5E and 0x5F.
                            _objBmi.AssignMagTrimValues(_magTrimRegisterAddress, memoryMap[index]);
                            _magTrimRegisterAddress++;
                        }

                        registerAddress++;
                    }
                }
                else if (_objMag != null && sensorId == _objMag.SensorID)
                {
                    for (byte index = 6; index < memoryMap.Length; index++)
                    {
                        _objMag[registerAddress] = memoryMap[index];
                        registerAddress++;
                    }
                }
            }

            // Restores transmission so that later indexer writes and reads go to the device again.
            _objBmi.TransmitCommand = true;
            if (_objMag != null)
            {
                _objMag.TransmitCommand = true;
            }
        }

        /// <summary>
        /// Subscribed alongside the memory-map handler; control updates are ignored.
        /// </summary>
        private void Protocol_Controlsupdate(byte byFeature, ushort[] usValues)
        {
        }

        /// <summary>
        /// Initialize BMI sensor
        /// </summary>
        /// <param name="shuttleID"> Shuttle ID</param>
        /// <param name="libName"> Library Name </param>
        public override void Initialize(string shuttleID, string libName)
        {

            BSXLibrary = libName;
            I2CCommunicationSetup _objI2CCommunicationSetup = new I2CCommunicationSetup();

            // The handler must be attached before configuration, because I2CPolling waits for
            // chip-ID replies that only Protocol_MemoryMapUpdate stores.
            Protocol.MemoryMapUpdate += Protocol_MemoryMapUpdate;
            Protocol.Controlsupdate += Protocol_Controlsupdate;

            // For 0x38 and 0xD8 the sensor is configured while power is set off and is powered
            // afterwards. Any shuttle ID not listed skips both power setup and sensor
            // configuration.
            switch (shuttleID)
            {
                case "0x18":
                case "0x58":
                    SetBoardPowerDetails(true, true);
                    ConfigureSensor(shuttleID);
                    break;
                case "0x38":
                case "0xD8":
                    SetBoardPowerDetails(false, false);
                    ConfigureSensor(shuttleID);
                    SetBoardPowerDetails(true, true);
                    break;
                case "0x1B8":
                    SetBoardPowerDetails(true, true);
                    ConfigureSensor(shuttleID);
                    break;
            }

            // Keeps a copy of the decoders created during configuration; the BSX modes in
            // ModeSettings rebuild the active list from it.
            _objBSXStreaming.AddRange(_objActiveStreamingList);

            if (shuttleID != "0x1B8")
            {
                DefaultLoadSettingsforBSX();
            }
            else
            {
                 // _shuttleId is recorded only here, so for every other shuttle it stays empty and
                 // each later "0x1B8" check takes the BSX branch.
                 _shuttleId = shuttleID;

                 DefaultLoadSettingsForIMUFusion();
            }

            // Reads the whole mag register image once the mag asic exists.
            if (_objMag != null)
            {
                _objMag.ReadImage();
            }

        // Blocks for one second before Initialize returns.
        Thread.Sleep(1000);
        }

        /// <summary>
        /// Unsubscribe events
        /// </summary>
        public override void Dispose()
        {
            // Removes the handlers attached in Initialize so the protocol no longer calls into
            // this instance.
            Protocol.MemoryMapUpdate -= Protocol_MemoryMapUpdate;
            Protocol.Controlsupdate -= Protocol_Controlsupdate;
        }

        public override void ModeSettings(byte mode)
        {
            // ResetSensorSettings gets the previous mode, because _mode is replaced only
            // afterwards. The IMU-fusion shuttle skips the reset.
            if (_shuttleId != "0x1B8")
            {
                ResetSensorSettings(_mode);
            }
            _mode = mode;
            switch (mode)
            {
                // ACC mode uses 25 Hz accel. A separate mag takes the configured MagDataRate,
                // while an integrated mag is set to 25 Hz through the BMI.
                case (byte)ModeType.ACCMode:

                    _objBmi.SetAccelODR((byte)AccelOutputDataRateValues.Rate_25Hz);

                    if (!_integratedMag && _objMag != null)
                    {
                        _objMag.SetOutputDataRate(MagDataRate);
                    }
                    else if(_integratedMag)
                    {
                        _objBmi.SetMagODR((byte)MagnetOutputDataRateValues.Rate_25Hz);
                    }

                    break;

                // Same pattern as ACC mode, but at 50 Hz.
                case (byte)ModeType.GYROMode:

                    _objBmi.SetAccelODR((byte)AccelOutputDataRateValues.Rate_50Hz);

                    if (!_integratedMag && _objMag != null)
                    {
                        _objMag.SetOutputDataRate(MagDataRate);
                    }
                    else if (_integratedMag)
                    {
                        _objBmi.SetMagODR((byte)MagnetOutputDataRateValues.Rate_50Hz);
                    }

                    break;

                // Plain BSX restores the full decoder list and sets accel and gyro to 100 Hz; mag
                // rates are left unchanged.
                case (byte)ModeType.BSX:
                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);

                    _objBmi.SetAccelODR((byte)AccelOutputDataRateValues.Rate_100Hz);

                    _objBmi.SetGyroODR((byte)GyroOutputDataRateValues.Rate_100Hz);

                    break;

                case (byte)ModeType.BSX_MIDDLEMODE:
                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);

                    _objBmi.SetAccelODR((byte)AccelOutputDataRateValues.Rate_100Hz);

                    if (!_integratedMag && _objMag != null)
                    {
                        _objMag.SetOutputDataRate(MagDataRate);
                    }
                    else if (_integratedMag)
                    {
                        _objBmi.SetMagODR((byte)MagnetOutputDataRateValues.Rate_25Hz);
                    }

                    _objBmi.SetGyroODR((byte)GyroOutputDataRateValues.Rate_100Hz);

                    break;

                // These three modes share identical settings with BSX_MIDDLEMODE.
                case (byte)ModeType.BSX_CONSUMERMODE:
                case (byte)ModeType.BSX_PRECISEMODE:
                case (byte)ModeType.BSX_SUPERLOWPOWERMODE:

                    _objActiveStreamingList.Clear();
                    _objActiveStreamingList.AddRange(_objBSXStreaming);

                    _objBmi.SetAccelODR((byte)AccelOutputDataRateValues.Rate_100Hz);

                    if (!_integratedMag && _objMag != null)
                    {
                        _objMag.SetOutputDataRate(MagDataRate);
                    }
                    else if (_integratedMag)
                    {
                        _objBmi.SetMagODR((byte)MagnetOutputDataRateValues.Rate_25Hz);
                    }

                    _objBmi.SetGyroODR((byte)GyroOutputDataRateValues.Rate_100Hz);

                    break;
            }

            // Runs for every mode, including values the switch does not match. The decoders always
            // take the base-class sampling frequencies, whatever output data rate was written
            // above.
            _objBmiStreaming.AccelSamplingRate = AccelSamplingFreq;
            _objBmiStreaming.GyroSamplingRate = GyroSamplingFreq;

            // The mag rate goes to the separate mag decoder, or to the BMI decoder when the mag is
            // integrated.
            if (!_integratedMag && _objMagStreaming != null)
            {
                _objMagStreaming.SamplingRate = MagSamplingFreq;
            }
            else if (_integratedMag)
            {
                _objBmiStreaming.MagSamplingRate = MagSamplingFreq;
            }

        }

        /// <summary>
        ///  Starts/Stops AlgoStreaming
        /// </summary>
        /// <param name="start">bool</param>
        protected override void SetStreamingStatus(bool start, bool newSession = false)
        {
            if (start)
            {
                // Mag trim variables are set up in the BMI asic whenever any mag object exists,
                // including the integrated case.
                if(_objMag!=null)
                    _objBmi.InitMagTrimVariables();

                if (_shuttleId != "0x1B8")
                {
                    StreamingSettings();
                }
                else
                {
                    // On the IMU-fusion path, streaming is first set to SamplesTillReset on the
                    // target slot; chunk and interrupt settings follow before the start command
                    // below.
                    Protocol.Set.StartStopStreaming(EStreamingFeature.e_AlgoStreaming, ESamples.SamplesTillReset, (CommandHeaderType)CBoard.TargetSlot);
                    StreamingSettingsIMUFusion();

                    InterruptSettingsIMUFusion();
                    
                }
                // Both paths start continuous algo streaming only after their settings have been
                // sent.
                Protocol.Set.StartStopStreaming(EStreamingFeature.e_AlgoStreaming, ESamples.SamplesConAlgoStreaming, CommandHeaderType.SetConfigurationParams);

                // Trim variables are set up in the separate mag asic only after streaming has
                // started.
                if (_objMag!=null && !_integratedMag)
                {

                    _objMag.InitTrimVariables();
                }
            }
            else
            {
                // Stopping sends the SamplesTillReset value with the configuration header.
                Protocol.Set.StartStopStreaming(EStreamingFeature.e_AlgoStreaming, ESamples.SamplesTillReset, CommandHeaderType.SetConfigurationParams);
            }
        }

        /// <summary>
        /// Processes Algo Streaming Data 
        /// </summary>
        protected override void DataProcessing()
        {
            // Only samples whose byte 4 equals 0x8A are decoded; any other sample is consumed and
            // dropped.
            Int16 BMIStreamingDataSendOutside = 0x8A;
            int sampleCount = 0;
            // Captured once, so every sample is offered to the decoders that were active when the
            // call began.
            int streamCount = _objActiveStreamingList.Count;
            byte[] buffer = null;

            byte algoStatusByte = 0;

            // The value passed to CheckStatusByte depends on the shuttle path: 10 for BSX, 27 for
            // IMU fusion.
            if (_shuttleId != "0x1B8")
            {
                algoStatusByte = 10;
            }
            else
            {
                algoStatusByte = 27;
            }
            // Pauses for 1 ms on every call, even when no sample is buffered.
            System.Threading.Thread.Sleep(1);

            sampleCount = Protocol.ProtocolDecoder.StreamingData.M_GetBufferCountForDisp();
            if (sampleCount > 0)
            {

                // A null read leaves sampleCount unchanged, so the loop runs until the counted
                // number of non-null samples has been read. The publishing steps below run on
                // every pass, whether or not the read returned a sample.
                while (sampleCount != 0)
                {
                    buffer = Protocol.ProtocolDecoder.StreamingData.M_ReadOneSampleForDisplay();

                    if (buffer != null)
                    {
                        if (buffer[4] == BMIStreamingDataSendOutside)
                        {
                            _objBmiStreaming.CheckStatusByte(buffer, algoStatusByte);
                            // Each active decoder parses the same buffer and updates its asic's
                            // latest values.
                            for (byte streamIndex = 0; streamIndex < streamCount; streamIndex++)
                                _objActiveStreamingList[streamIndex].StreamingDataProcessing(buffer);
                        }

                        sampleCount--;
                    }

                    // Raw values are taken from the asic's latest decoded readings, not from the
                    // buffer directly.
                    Data<int> accelData = new Data<int>();
                    accelData.DataX = _objBmi.AccelXvalue;
                    accelData.DataY = _objBmi.AccelYvalue;
                    accelData.DataZ = _objBmi.AccelZvalue;
                    RawData.SetData(ACCEL, accelData);

                    // Mag data is published only when the MAGASIC bit was set in ConfigureAsic.
                    if ((SupportedAsics & (int)EAsics.MAGASIC) == (int)EAsics.MAGASIC)
                    {
                        if (!_integratedMag)
                        {
                            // A reading with any axis at zero keeps the previous MagData. For
                            // example, X=120, Y=0, Z=-40 leaves the last published values in
                            // place.
                            if (_objMag.Xvalue != 0 && _objMag.Yvalue != 0 && _objMag.Zvalue != 0)
                            {
                                
                                    try
                                    {
                                        MagData.DataX = _objMag.Xvalue;
                                        MagData.DataY = _objMag.Yvalue;
                                        MagData.DataZ = _objMag.Zvalue;
                                    }
                                    catch(OverflowException)
                                    {
                                        //Do nothing...
                                    }

                            }
                        }
                        else
                        {
                            if (_objBmi.MagXvalue != 0 && _objBmi.MagYvalue != 0 && _objBmi.MagZvalue != 0)
                            {
                                try
                                {
                                    MagData.DataX = _objBmi.MagXvalue;
                                    // Y and Z are negated unless the asic reports an integrated
                                    // mag that is not outside the sensor. For example, MagY=250 is
                                    // published as -250.
                                    if (this._objBmi.IntegratedMag && !this._objBmi.IsMagAsicOutSideSensor)
                                    {
                                        MagData.DataY = _objBmi.MagYvalue;
                                        MagData.DataZ = _objBmi.MagZvalue;
                                    }
                                    else
                                    {
                                        MagData.DataY = _objBmi.MagYvalue * (-1);
                                        MagData.DataZ = _objBmi.MagZvalue * (-1);
                                    }
                                }
                                catch(Exception)
                                {
                                    //Do Nothing...
                                }
                            }
                        }
                        // Publishes MagData even when it was not updated on this pass.
                        RawData.SetData(MAG, MagData);
                    }

                    Data<int> gyroData = new Data<int>();
                    gyroData.DataX = _objBmi.GyroXvalue;
                    gyroData.DataY = _objBmi.GyroYvalue;
                    gyroData.DataZ = _objBmi.GyroZvalue;
                    RawData.SetData(GYRO, gyroData);

                    // Decides whether this pass is forwarded to the library. Modes other than ACC,
                    // GYRO and BSX forward every pass.
                    switch (_mode)
                    {
                        case (byte)ModeType.ACCMode:
                        case (byte)ModeType.GYROMode:

                        // Skips forwarding only when gyro data is available and neither accel nor
                        // mag data is. For example, gyro=true, accel=false, mag=false is not
                        // forwarded.
                        if (!_objBmiStreaming.IsGyroDataAvailable || _objBmiStreaming.IsAccelDataAvailable || _objBmiStreaming.IsMagDataAvailable)
                            {
                                StreamingDataToLib();   
                            }

                            break;

                        case (byte)ModeType.BSX:

                            // Skips forwarding only when mag data is available and neither accel
                            // nor gyro data is.
                            if (!_objBmiStreaming.IsMagDataAvailable || _objBmiStreaming.IsAccelDataAvailable || _objBmiStreaming.IsGyroDataAvailable)
                            {
                                StreamingDataToLib();
                            }

                            break;

                        default:
                            StreamingDataToLib();
                            break;

                    }



                }
            }
        }

        /// <summary>
        /// Selects ASIC object according to the Supported Sensors in ASIC file
        /// </summary>
        /// <param name="asicName">Sensor Name</param>
        /// <param name="asicDetails">Sensor Config Details</param>
        protected override void ConfigureAsic(string asicName, AsicConfiguredData asicDetails)
        {
            //BMI sensor asic details
            switch(asicName)
            {
                case "BmiConfiguredData":
                    // With an integrated mag, a mag asic and decoder are created from the BMI asic
                    // name. That decoder is not added to the active streaming list.
                    if (_integratedMag)
                    {
                        SupportedAsics |= (int)EAsics.ACCELASIC | (int)EAsics.MAGASIC | (int)EAsics.GYROASIC;
                        _objMag = AsicFactory.GetMagAsic(asicName);
                        _objMagStreaming = new AlgoMagStreaming(_objMag);
                    }
                    else
                    {

                        SupportedAsics |= (int)EAsics.ACCELASIC | (int)EAsics.GYROASIC;
                    }
                    // Resolutions are stored before InitializeBmiAsic, which copies them into the
                    // new asic.
                    BmiConfiguredData asicObj = (BmiConfiguredData)asicDetails;

                    this.AccelAsicResolution = asicObj.AccelerometerResolution;
                    this.GyroAsicResolution = asicObj.GyroscopeResolution;


                    // I2C details select I2C at the configured load address. Without them the BMI
                    // uses SPI, with the board sensor ID forced to 0 and the asic SensorID set to
                    // 1.
                    if (asicObj.objI2CDetails != null)
                    {

                        InitializeBmiAsic(asicObj.Name, _sensorId, asicObj.objI2CDetails.LoadAddress);
                    }
                    else
                    {
                        _sensorId = 0;
                        InitializeBmiAsic(asicObj.Name, _sensorId, string.Empty);
                        _objBmi.AnalogSwitchState = EONOFF.ON; //close asw switch for selectable
                        _objBmi.SensorID = 1;

                        // The chip select is taken from the first SPI configuration's first
                        // chip-select entry.
                        _objBmi.ChipSelect = PopulateChipSelect(asicDetails.SPIConfigList[0].ChipSelect[0].PinType, asicDetails.SPIConfigList[0].ChipSelect[0].MultiIOPinNo);
                    }
                    // Only the I2C polling path can return -1; the other setup path always returns
                    // 0.
                    if (InitCommunication(asicDetails, _objBmi)== -1)
                    {
                        throw new Exception("Could not configure sensor communication. Please validate the configuration settings");
                    }

                    // Runs for the asic configured with sensor ID 0, which always includes the SPI
                    // case.
                    if (_sensorId == 0 )
                    {
                        Protocol.Set.MultiIOConfiguration(0x0200, 0x0200, 0x00, (CommandHeaderType)CBoard.TargetSlot);

                        _objBmi.ReadBytes(0x00, 0x03, 0x00, 1);
                        _objBmi.TransmitCommand = true;
                        
                    }
                    // InitCommunication runs before this increment, so it sees the ID the current
                    // asic was given.
                    _sensorId++;
                    break;
                // The mag branch requires I2C details and reads their load address.
                case "MagConfiguredData":
                    SupportedAsics |= (int)EAsics.MAGASIC;

                    MagConfiguredData asicObjMag = (MagConfiguredData)asicDetails;
                    this.InitializeMagAsic(asicDetails.Name, _sensorId, asicDetails.objI2CDetails.LoadAddress);
                    // Applies the remapped bit mask from the configuration before communication is
                    // set up.
                    _objMag.RemapBitMask(asicObjMag.RemappedBitMask);
                    if (InitCommunication(asicDetails, _objMag) == -1)
                    {
                        throw new Exception("Could not configure sensor communciation. Please validate the configuration settings");
                    }
                    _sensorId++;
                    break;

                // Any asic type other than the BMI or mag configuration aborts configuration.
                default:
                    throw new Exception("Invalid AlgoConfig file");

            }


        }

        /// <summary>
        /// intializes communication with device
        /// </summary>
        /// <param name="asicData">ASIC Configuration Data</param>
        /// <param name="objAsic">ASIC Details</param>
        /// <returns>result</returns>
        protected override int InitCommunication(AsicConfiguredData asicData, Asic objAsic)
        {
            int result = 0;
            // A detected form factor polls I2C addresses. Otherwise the board interface is set up
            // according to the current sensor ID, and any ID other than 0 or 1 does nothing.
            if (objAlgoConfigData.FormFactorDetected)
            {
                result = I2CPolling(asicData, objAsic);
               
            }
            else
            {
                //Configure I2C Communication only for first time
                if (_sensorId == 1)
                {
                    // I2C setup runs when the asic being configured has sensor ID 1.
                    I2CCommunicationSetup _objI2CCommunicationSetup = new I2CCommunicationSetup(_objAsicConfiguredDataList, "0");
                    _objI2CCommunicationSetup.Initialise(false, false);

                    // With an integrated mag, multi-IO pins 6 and 7 are configured and their
                    // analog switches are closed.
                    if (_integratedMag)
                    {
                        CSensorGeneralSettings.SetMultiIOConfig(MultioIOMASKS.MultiIO_6, 0, 0);
                        CSensorGeneralSettings.SetAsw(EONOFF.ON, AswMultiIO.MuliIO_6);

                        CSensorGeneralSettings.SetMultiIOConfig(MultioIOMASKS.MultiIO_7, 0, 0);
                        CSensorGeneralSettings.SetAsw(EONOFF.ON, AswMultiIO.MuliIO_7);
                    }
                    Thread.Sleep(100);
                }
                else if (_sensorId == 0) // when there is change in sensor id in Algo file then do configuration for BMI by SPI
                {
                    // Sensor ID 0 gets SPI setup followed by a 500 ms pause.
                    SPICommunicationSetup _objSPICommunicationSetup = new SPICommunicationSetup(_objAsicConfiguredDataList, "6", "8", "3");
                    _objSPICommunicationSetup.Initialise(false, false);
                    Thread.Sleep(500);
                }
            }

            return result;
        }

        /// <summary>
        /// Polls the configured I2C addresses until one answers with the expected chip ID.
        /// </summary>
        /// <param name="objAsicConfigData">ASIC data holding the candidate addresses and the chip-ID register.</param>
        /// <param name="objAsic">Asic that is pointed at each address.</param>
        /// <returns>0 when an address answers with the chip ID, -1 when none does.</returns>
        protected override int I2CPolling(AsicConfiguredData objAsicConfigData, Asic objAsic)
        {
            byte chipIDLocation = objAsicConfigData.ChipIDInfo.Location;
            foreach (I2CAddressConfig objI2CAddressConfig in objAsicConfigData.objI2CDetails.I2CAddressConfigCollection)
            {
                // The address string is parsed as hexadecimal. For example, "69" becomes 0x69
                // (105).
                objAsic.I2CAddress = Convert.ToUInt16(Convert.ToByte(objI2CAddressConfig.I2CAddress, 16));
                objAsic.SelectedSensorInterface = ESensorInterface.I2C;
                // The image is cleared first, so only a reply from this address can fill it.
                objAsic.TransmitCommand = false;
                objAsic[chipIDLocation] = 0;
                objAsic.TransmitCommand = true;
                // The magnetometer has to be powered before its chip ID can be read.
                if (objAsicConfigData.GetType().Name == "MagConfiguredData")
                {
                    objAsic.Write(objAsicConfigData.PowerControl.Location, objAsicConfigData.PowerControl.RegisterValue);
                    Thread.Sleep(500);
                }
                objAsic.Read(chipIDLocation);
                // Protocol_MemoryMapUpdate writes the reply into the image; it is awaited up to 500 ms.
                for (int wait = 0; wait < 50 && objAsic[chipIDLocation] != objAsicConfigData.ChipIDInfo.RegisterValue; wait++)
                {
                    Thread.Sleep(10);
                }
                // A match records the answering address as the load address in the configuration.
                // An empty address list, or no match, falls through to -1.
                if (objAsic[chipIDLocation] == objAsicConfigData.ChipIDInfo.RegisterValue)
                {
                    objAsicConfigData.objI2CDetails.LoadAddress = objI2CAddressConfig.I2CAddress;
                    return 0;
                }
            }
            return -1;
        }

        protected override void SetMagConfig(int mode)
        {
            // The rate is applied even when the mode is left unchanged.
            _objMagStreaming.SamplingRate = MagSamplingFreq;
            // Negative modes keep the current mag mode.
            if (mode > -1)
            {
                SetMagMode(mode);
            }
        }

        protected override void SetAccelConfig(int bandwidth, int range, int mode)
        {
        }

        #region Load RAM Configuration
        public void LoadRAMFiles()
        {
            // The RAM upload is framed by register writes: 0x7C and 0x59 before the data, and 0x59
            // again afterwards.
            _objBmi.Write(0x7C, 2);
            this._objBmi.Write(0x59, 0);

            using (BinaryReader objBinaryReader = new BinaryReader(File.Open(_ramFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                int r = 0;

                ushort chunkSize = 32;

                // Sends exactly 8192 bytes as 256 chunks of 32. A shorter file still runs all 256
                // iterations, with ReadBytes returning fewer or no bytes.
                while (r < 8192)
                {
                    byte[] tempBuf = objBinaryReader.ReadBytes(chunkSize);

                    // The chunk offset is split into two address bytes. For r=32:
                    // MSB=(32&0x1FE0)>>5=1 and LSB=(32&0x1E)>>1=0. For r=64: MSB=2. Because r is
                    // always a multiple of 32, LSB is always 0.
                    byte MSB = Convert.ToByte((r & 0x1FE0) >> 5);
                    byte LSB = Convert.ToByte((r & 0x001E) >> 1);

                    // The address is written before each chunk, so every chunk lands at its own
                    // offset.
                    _objBmi.Write(0x5B, LSB);
                    _objBmi.Write(0x5C, MSB);

                    _objBmi.WriteBytes(0x5E, tempBuf, 0x01, 0x00);

                    r += chunkSize;
                }
            }
            // Written only after all chunks are sent, followed by a 500 ms wait.
            _objBmi.Write(0x59, 1);
            System.Threading.Thread.Sleep(1);
            System.Threading.Thread.CurrentThread.Join(500);
        }
        #endregion

        private ESensorInterfaceCS PopulateChipSelect(string pintype, byte pinno)
        {
            EChipSelect objChipSelect;

            // For a pin type containing "multi" (any case), the pin number is appended to build
            // the enum name, such as "MultiIO" with 6 giving "MultiIO6". Otherwise the lowercased
            // pin type is parsed. Enum.Parse throws if no EChipSelect member matches.
            if (pintype.ToLower().Contains("multi"))
            {
                string chipSelectSearchString = pintype + Convert.ToString(pinno);

                objChipSelect = (EChipSelect)(Enum.Parse(typeof(EChipSelect), chipSelectSearchString));
            }
            else
            {
                objChipSelect = (EChipSelect)(Enum.Parse(typeof(EChipSelect), pintype.ToLower()));
            }
            // The chip-select enum value is carried over numerically into ESensorInterfaceCS.
            return (ESensorInterfaceCS)Convert.ToByte(objChipSelect);
        
        }

        private void DefaultLoadSettingsforBSX()
        {
            // The waits between writes pace the commands; the image read comes after the power
            // modes are set and before range and bandwidth are set.
            if (_objBmi != null)
            {
                _objBmi.AccelMode = 0x01;
                Thread.CurrentThread.Join(50);
                _objBmi.GyroMode = 0x01;
                Thread.CurrentThread.Join(50);

                _objBmi.ReadImage();
                Thread.CurrentThread.Join(250);

                _objBmi.AccelRange = 0x03;
                Thread.CurrentThread.Join(50);
                _objBmi.SetAccelBandwidth(0x02);
                Thread.CurrentThread.Join(50);

                _objBmi.SetGyroBandwidth(0x02);

                // 100 Hz matches the accel and gyro output data rate that the BSX modes set.
                _objBmiStreaming.AccelSamplingRate = 100.0;
                _objBmiStreaming.GyroSamplingRate = 100.0;
                if(_integratedMag)
                {
                    _objBmi.InitializeMag();
                }
            }
            // A separate mag starts in forced mode, and _magMode records it.
            if (_objMag != null && !_integratedMag)
            {
                _objMag.SetSensorMode(MagAsic.SensorMode.ForceMode);
                _magMode = (byte)MagAsic.SensorMode.ForceMode;
                Thread.Sleep(50);
            }

            // Interrupt setting for BSX
            InterruptSetting();


        }

        /// <summary>
        /// Default load settings when IMU library selected
        /// </summary>
        private void DefaultLoadSettingsForIMUFusion()
        {
            if (_objBmi != null)
            {
                // The reads below go out in pieces with pauses while Protocol_MemoryMapUpdate
                // fills the image. Taking the second argument as a length, 0x27+0x2D=0x54,
                // 0x54+0x0A=0x5E and 0x5F+0x21=0x80, so together with the single reads of 0x26 and
                // 0x5E the pieces cover registers 0x00 through 0x7F.
                _objBmi.Write(0x7D, 0x06);

                _objBmi.ReadBytes(0x00, 0x26, 0, 1);
                Thread.CurrentThread.Join(100);

                _objBmi.Read(0x26);
                Thread.CurrentThread.Join(100);

                _objBmi.ReadBytes(0x27, 0x2D, 0, 1);
                Thread.CurrentThread.Join(200);

                _objBmi.ReadBytes(0x54, 0x0A, 0, 1);
                Thread.CurrentThread.Join(200);

                _objBmi.Read(0x5E);
                Thread.CurrentThread.Join(100);

                _objBmi.ReadBytes(0x5F, 0x21, 0, 1);

                Thread.CurrentThread.Join(1000);

                // Ranges and the 0x40/0x42 writes follow the image read, each separated by a 200
                // ms pause.
                _objBmi.AccelRange = 0x02;
                Thread.CurrentThread.Join(200);

                _objBmi.GyroRange = 0x00;
                Thread.CurrentThread.Join(200);

                _objBmi.Write(0x40, 0xA8);

                Thread.CurrentThread.Join(200);

                _objBmi.Write(0x42, 0xA8);

                Thread.CurrentThread.Join(200);

                // Decoder rates are fixed at 100 Hz for IMU fusion; ModeSettings later overwrites
                // them.
                _objBmiStreaming.AccelSamplingRate = 100.0;
                _objBmiStreaming.GyroSamplingRate = 100.0;
            }

        }

        private void InitializeBmiAsic(string asicName, byte sensorId, string i2cAddress)
        {
            // The asic's interface is chosen by whether an I2C address string was given: a
            // non-empty hex string selects I2C and an empty one selects SPI.
            _objBmi = AsicFactory.GetBmiAsic(asicName);

            _objBmi.SensorID = sensorId;
            _objBmi.IntegratedMag = _integratedMag;
            _objBmi.IsMagAsicOutSideSensor = _isMagAsicOutsideSensor;
            if (i2cAddress != string.Empty)
            {
                _objBmi.SelectedSensorInterface = ESensorInterface.I2C;
                _objBmi.I2CAddress = Convert.ToUInt16(Convert.ToByte(i2cAddress, 16));
            }
            else
                _objBmi.SelectedSensorInterface = ESensorInterface.SPI;

            _objBmi.AccelResolution = (byte)(this.AccelAsicResolution);
            _objBmi.GyroResolution = (byte)(this.GyroAsicResolution);

            // The BMI decoder is added to the active list at configuration time, so it comes
            // before a mag decoder added later.
            _objBmiStreaming = new AlgoBmiStreaming(_objBmi,_integratedMag);
            _objActiveStreamingList.Add(_objBmiStreaming);
        }

        private void InitializeMagAsic(string asicName, byte sensorId, string i2cAddress)
        {
            // A separate mag asic is always on I2C, at the hexadecimal address from its
            // configuration.
            _objMag = AsicFactory.GetMagAsic(asicName);

            _objMag.SensorID = sensorId;
            _objMag.SelectedSensorInterface = ESensorInterface.I2C;
            _objMag.I2CAddress = Convert.ToUInt16(Convert.ToByte(i2cAddress, 16));

            _objMagStreaming = new AlgoMagStreaming(_objMag);

            _objActiveStreamingList.Add(_objMagStreaming);
        }

        private void ResetSensorSettings(byte previousMode)
        {
            // Defaults are only restored when the previous mode was ACCMode. Other modes leave the
            // sensors as they are.
            if (previousMode == (byte)ModeType.ACCMode)
            {
                if (_objBmi != null)
                    if (_objBmi.AccelMode != 1)
                    {
                        _objBmi.AccelMode = 1;
                        _objBmi.AccelRange = 3;
                    }
                if (_objMag != null)
                {
                    // A nonzero power mode is moved to Misc before the operational mode is
                    // checked.
                    if (_objMag.GetMagPowerMode() != 0)
                        _objMag.SetSensorMode(MagAsic.SensorMode.Misc);
                    if (_objMag.OpMode != MagAsic.OperationalMode.Regular)
                    {
                        _objMag.SetOperationalMode(MagAsic.OperationalMode.Regular);

                        //mag require 50 mssec time to convert from normal to suspend mode
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        }

        /// <summary>
        /// Mode numbers accepted by SetMagConfig and SetMagMode.
        /// </summary>
        public enum MagModeValue : int
        {
            Suspend = 0,
            ForceMode = 1,
            LowPower = 2,
            Regular = 3,
            EnhancedRegular = 4,
            HighAccuracy = 5
        }
        private void SetMagMode(int mode)
        {
            // Stored before the switch, so an unmatched value is still recorded even though
            // nothing is sent.
            _magMode = (byte)mode;
            switch ((MagModeValue)mode)
            {
                case MagModeValue.Suspend:
                    _objMag.SetSensorMode(MagAsic.SensorMode.Suspend);
                    break;
                case MagModeValue.ForceMode:
                    _objMag.SetSensorMode(MagAsic.SensorMode.ForceMode);
                    break;
                // Modes 2 to 5 first set the sensor mode to Misc, then select the operational
                // mode.
                case MagModeValue.LowPower:
                    _objMag.SetSensorMode(MagAsic.SensorMode.Misc);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.Low_Power);
                    break;
                case MagModeValue.Regular:
                    _objMag.SetSensorMode(MagAsic.SensorMode.Misc);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.Regular);
                    break;
                case MagModeValue.EnhancedRegular:
                    _objMag.SetSensorMode(MagAsic.SensorMode.Misc);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.Enhanced_Regular);
                    break;
                case MagModeValue.HighAccuracy:
                    _objMag.SetSensorMode(MagAsic.SensorMode.Misc);
                    _objMag.SetOperationalMode(MagAsic.OperationalMode.High_Accuracy);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Writes the BSX interrupt registers 0x53, 0x51 and 0x56, pausing 50 ms after the last
        /// two.
        /// </summary>
        private void InterruptSetting()
        {
            //General2 interrupt setting              
            _objBmi.Write(0x53, 0xAA);
            //INT Output Enable
            _objBmi.Write(0x51, 0x10);
            System.Threading.Thread.CurrentThread.Join(50);
            _objBmi.Write(0x56, 0x08);
            System.Threading.Thread.CurrentThread.Join(50);
        }

        /// <summary>
        /// Writes the IMU-fusion interrupt registers 0x53 and 0x58, then waits 500 ms.
        /// </summary>
        private void InterruptSettingsIMUFusion()
        {
            //General2 interrupt setting              
            _objBmi.Write(0x53, 0x0A);
             _objBmi.Write(0x58, 0x04);
            System.Threading.Thread.CurrentThread.Join(500);
        }
        private void StreamingSettings()
        {

            // An integrated mag uses board sensor ID 5; otherwise 4.
            if (_integratedMag)
            {
                _synchronousSettings.SensorID = 5;
            }
            else
            {
                _synchronousSettings.SensorID = 04;//rather than mode hard corded sensor id is  04 for ACC or GYro Algo
            }
            _synchronousSettings.TimeStamp = TimeStampRequirement.TimeStampEnable;

            _synchronousSettings.SensorInterface = ESensorAndChipSelect.I2CSelect;
            _synchronousSettings.DataReadyLine = MultiIO.MultiIO_7;
            // The board reads the sensor over I2C at 0x68, triggered by the data-ready line on
            // multi-IO 7.
            _synchronousSettings.DeviceAddress = 0x68;

            if (_integratedMag)
            {
                // Taking DataCount as a byte count, 0x04+20 and 0x0C+12 both end at 0x17, so the
                // integrated case only extends the window down by eight registers.
                _synchronousSettings.StreamDetails.DataRegisterAddress = 0x04;
            }
            else
            {
                _synchronousSettings.StreamDetails.DataRegisterAddress = 0x0c;
            }

            if (_integratedMag)
            {
                _synchronousSettings.StreamDetails.DataCount = 20;
            }
            else
            {
                _synchronousSettings.StreamDetails.DataCount = 12;
            }

            // One status byte at 0x1B is read with each sample.
            _synchronousSettings.StreamDetails.StatusRegisterAddress = 0x1b;

            _synchronousSettings.StreamDetails.StatusRegisterCount = 1;
            _synchronousSettings.StreamDetails.NoofInterrupts = 0;

            Protocol.Set.SynchronousStreamingSettingsforBMI(_synchronousSettings, CommandHeaderType.SetConfigurationParams, 0xffff);
        }

        private void StreamingSettingsIMUFusion()
        {

            

            // Sets up interrupt-driven reads of two register chunks on multi-IO 6, without
            // timestamps.
            SSynchronousChunkDataStreamingSetting datasetting = new SSynchronousChunkDataStreamingSetting();
            datasetting.ChunkMode = ReadingChunkMode.InterruptDriven;
            datasetting.SensorID = 0x01;

            datasetting.SensorInterface = ESensorInterfaceCS.SensorInterface_1;
            datasetting.TimeStamp = TimeStampRequirement.TimeStampDisable;
            datasetting.StreamDetails = new List<ChunkDataSettingdetails>();

            ChunkDataSettingdetails firstChunk,secondChunk; firstChunk = new ChunkDataSettingdetails(); secondChunk = new ChunkDataSettingdetails();
            firstChunk.DataRegisterStartAddress = 0x0C;

            secondChunk.DataRegisterStartAddress = 0x1D;
            // SPI reads one more register per chunk than I2C: 16 and 2 versus 15 and 1. I2C also
            // sets the device address.
            if (_objBmi.SelectedSensorInterface == ESensorInterface.SPI)
            {
                datasetting.SensorInterface = ESensorInterfaceCS.SensorInterface_1;
                firstChunk.NoofDataRegisters = 16;
                secondChunk.NoofDataRegisters = 2;
            }
            else
            {
                datasetting.SensorInterface = ESensorInterfaceCS.I2CSelect;
                datasetting.DeviceAddress = CAALX31.DeviceAddress;
                firstChunk.NoofDataRegisters = 15;
                secondChunk.NoofDataRegisters = 1;
            }
            datasetting.StreamDetails.Add(firstChunk);
            datasetting.StreamDetails.Add(secondChunk);


            datasetting.DataReadyLine = MultiIO.MultiIO_6;
            datasetting.NumberofChunkstoRead = 0x02;
            datasetting.TimeOut = 0xF0F0;
            datasetting.NoofInterrupts = 0x00;
            datasetting.DelayToObtainSensorData = 0x00;

           // Sends the chunk settings to the target slot.
           Protocol.Set.SynchronousChunkDataStreamingSettings(datasetting, (CommandHeaderType)CBoard.TargetSlot, 0x0000, 0x00, false);
        }

        /// <summary>
        /// Builds a single-chunk configuration on multi-IO 7 with board sensor ID 2, starting at
        /// register 0x1C.
        /// </summary>
        private void StreamingSettingsIMUFusion1()
        {
            SSynchronousChunkDataStreamingSetting datasetting = new SSynchronousChunkDataStreamingSetting();

            datasetting.ChunkMode = ReadingChunkMode.InterruptDriven;
            datasetting.SensorID = 0x02;

            datasetting.SensorInterface = ESensorInterfaceCS.SensorInterface_1;
            datasetting.TimeStamp = TimeStampRequirement.TimeStampDisable;
            datasetting.StreamDetails = new List<ChunkDataSettingdetails>();

            ChunkDataSettingdetails chunk; chunk = new ChunkDataSettingdetails();
            chunk.DataRegisterStartAddress = 0x1C;

            // The register count is set only for SPI, and there it is 2.
            if (_objBmi.SelectedSensorInterface == ESensorInterface.SPI)
            {

                datasetting.SensorInterface = ESensorInterfaceCS.SensorInterface_1;
                chunk.NoofDataRegisters = 2;
            }
            datasetting.StreamDetails.Add(chunk);


            datasetting.DataReadyLine = MultiIO.MultiIO_7;

            datasetting.NumberofChunkstoRead = 0x01;

            datasetting.TimeOut = 0xF0F0;

            datasetting.NoofInterrupts = 0x00;
            datasetting.DelayToObtainSensorData = 0x00;

            Protocol.Set.SynchronousChunkDataStreamingSettings(datasetting, (CommandHeaderType)CBoard.TargetSlot, 0x0000, 0x00, false);
        }

    }
}
