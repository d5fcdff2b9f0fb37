using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using System.Windows.Forms;
using XMLConfigData;
using XMLConfigLib;
using AlgoPluginInterface.PluginUtil;
using BSTAsics;
using BSTBoard;
using BSTSensors;
using BSTUtil;

namespace AlgoPluginDataManager
{
    /// <summary>
    /// Adds board power, shuttle configuration lookup and per-ASIC setup on top of DataManager.
    /// </summary>
    public abstract class SensorManagerBase : DataManager
    {
        #region Declarations

        /// <summary>
        /// Stores the object of ASIC data.
        /// </summary>
        protected List<AsicConfiguredData> _objAsicConfiguredDataList;

        /// <summary>
        /// Stores the algoconfig data from the Algoconfig xml.
        /// </summary>
        protected ReadAlgoPluginConfig objAlgoConfigData;

        /// <summary>
        /// Stores the mode value.
        /// </summary>
        protected byte _mode;

        /// <summary>
        /// Stores the value of specifications of Asic
        /// </summary>
        protected byte _sensorId = 1;

        /// <summary>
        /// Stores the List of Asics which are Active.
        /// </summary>
        protected List<Streaming> _objActiveStreamingList = new List<Streaming>();

        /// <summary>
        /// Stores the List of Asics which are streaming.
        /// </summary>
        protected List<Streaming> _objBSXStreaming = new List<Streaming>();
        #endregion Declarations

               
        protected abstract void ConfigureAsic(string asicName, AsicConfiguredData asicDetails);

        public override event SupportedAsicIdentified SupportedAsicUpdatedEvent;

        #region Protected Methods
        /// <summary>
        /// Sets the Board power values
        /// </summary>
        /// <param name="vddState">True for On false for off.</param>
        /// <param name="vddioState">True for On false for off.</param>
        protected void SetBoardPowerDetails(bool vddState, bool vddioState)
        {
            // The limits are set before the voltages, so 2800 (VDD) and 1800 (VDDIO) fall inside
            // the 1200 to 3600 window.
            CBoard.VDDIOMaxValue = 3600;
            CBoard.VDDIOMinValue = 1200;
            CBoard.VDDMaxValue = 3600;
            CBoard.VDDMinValue = 1200;
            CBoard.SetVDDVDDIO(vddState, 2800, vddioState, 1800);
            // Waits one second after switching power so the sensors have settled before any
            // register access.
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Prepare the asic and fill the data specific to the asic with the value returned by the service.
        /// </summary>
        /// <param name="shuttleID">SID of selected shuttle.</param>
        protected void ConfigureSensor(string shuttleID)
        {
            // Throws if the configuration cannot be decrypted, the shuttle ID is absent, or the
            // shuttle has no sensorconfiguration element.
            XElement config = ReadConfigurationDetails(shuttleID);

            this.objAlgoConfigData = new ReadAlgoPluginConfig(config);
            this._objAsicConfiguredDataList = objAlgoConfigData.GetAsicConfiguredDataList();

            this.AccelConfigValues = this.objAlgoConfigData.AccelAsicValues;
            this.MagConfigValues = this.objAlgoConfigData.MagAsicValues;
            this.GyroConfigValues = this.objAlgoConfigData.GyroAsicValues;

            // The shuttle ID is parsed as hexadecimal and then truncated to a byte. For example,
            // "1A" gives 26, while an ID above FF loses its high bits.
            int id = Convert.ToInt32(shuttleID, 16);

            // The library's default configuration is set before any ASIC is configured, so
            // per-ASIC setup builds on it.
            this.AlgoPluginLibObj.InitDefaultConfig(
                this.objAlgoConfigData.AccelHWID,
                this.objAlgoConfigData.MagHWID,
                (byte)id);

            foreach (AsicConfiguredData asicDetails in this._objAsicConfiguredDataList)
            {
                // The runtime type name, not a stored field, selects which ASIC the derived class
                // configures.
                Type objASICDataType = asicDetails.GetType();
                this.ConfigureAsic(objASICDataType.Name, asicDetails);
            }

            // Raised once all ASICs are configured. With no subscriber the event is null and this
            // call throws.
            this.SupportedAsicUpdatedEvent();
        }

        /// <summary>
        /// I2C Communication with device
        /// </summary>
        /// <param name="objAsicConfigData">ASIC data to retrieve hwid and communication setup.</param>
        /// <param name="objAsic">Holds Asic member functions.</param>
        /// <returns></returns>
        protected abstract int I2CPolling(AsicConfiguredData objAsicConfigData, Asic objAsic);
        #endregion

        #region Private Methods
        /// <summary>
        /// Read the configuration details from Algoconfig.
        /// </summary>
        /// <param name="shuttleID">SID of selected shuttle</param>
        /// <returns>Configuration details.</returns>
        private XElement ReadConfigurationDetails(string shuttleID)
        {
            XDocument config;
            if (!Utility.DecryptFileAsXDocument(AlgoConfigFile, out config))
            {
                throw new Exception("Invalid AlgoConfig file");
            }
            // A shuttle element without an id attribute makes Attribute return null, and reading
            // Value then throws during the query.
            var sensor = config.Descendants("sensorshuttle").Where(
                               con => con.Attribute("id").Value == shuttleID);

            if (sensor.Count() == 0)
            {
                throw new Exception("Invalid AlgoConfig file");
            }

            // If several entries share the ID, only the first is used.
            XElement sensorConfig = sensor.ElementAt(0).Element("sensorconfiguration");

            if (sensorConfig == null)
            {
                throw new Exception("Algo plug-in feature is not supported for the given SID: " + shuttleID);
            }

            return sensorConfig;
        }

        /// <summary>
        /// Configures the Device with provided registers and verifies the same.
        /// </summary>
        /// <param name="asicData">ASIC data to retrieve hwid and communication setup.</param>
        /// <param name="objAsic">Holds Asic member functions for receiving acceleration.</param>
        /// <returns></returns>
        protected virtual int InitCommunication(AsicConfiguredData asicData, Asic objAsic)
        {
            int returnValue = 0;
            // On a detected form factor each ASIC is polled over I2C. Otherwise only sensor ID 1
            // runs the generic I2C setup, and other IDs do nothing and return 0.
            if(objAlgoConfigData.FormFactorDetected)
            {
                returnValue = I2CPolling(asicData, objAsic);
            }
            else if (_sensorId == 1)
            {
                I2CCommunicationSetup setup =
                    new I2CCommunicationSetup(_objAsicConfiguredDataList, "0");
                setup.Initialise(false, false);
                // Short pause so the I2C setup takes effect before the next ASIC is accessed.
                System.Threading.Thread.Sleep(100);
            }
            return returnValue;
        }
        #endregion
    }
}
