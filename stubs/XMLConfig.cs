// Stand-in for the configuration readers (XMLConfigLib and XMLConfigData), which can't be had here:
// ReadAlgoPluginConfig reads one <sensorconfiguration> element of AlgoConfig.xml into the objects that
// SensorManager and BMISensorManager configure from. The element and attribute names are this
// stand-in's own:
//   <sensorconfiguration formfactordetected="true|false" accelhwid="FA" maghwid="32"
//                        accelvalues="1,12,0,0" magvalues="..." gyrovalues="...">
//     <accel|mag|gyro|bmi name="..." resolution="12" remap="0"
//                         accelresolution="16" gyroresolution="16">
//       <i2c loadaddress="18"> <address>18</address> <address>19</address> </i2c>
//       <chipid location="00" value="FA"/>
//       <powercontrol location="4B" value="01"/>
//       <spi> <chipselect pintype="CS" pinno="0"/> </spi>
//     </accel|mag|gyro|bmi>
//   </sensorconfiguration>
// Addresses, hwids, registers, values and remap are hex text; resolutions and pinno are decimal; the
// value lists are comma-separated decimal bytes. A missing list is null, a missing hex byte is 0.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AlgoPluginInterface.PluginUtil;
using XMLConfigData;

namespace XMLConfigData
{
    /// <summary>
    /// One asic of a shuttle. The runtime type name (AccelConfiguredData, MagConfiguredData,
    /// GyroConfiguredData, BmiConfiguredData) tells the managers which asic it is.
    /// </summary>
    public class AsicConfiguredData
    {
        /// <summary>
        /// Gets or sets the asic name handed to the asic factory.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the I2C details; null for an asic reached over SPI only.
        /// </summary>
        public I2CDetails objI2CDetails { get; set; }

        /// <summary>
        /// Gets or sets the chip-ID register and the value it must read.
        /// </summary>
        public RegisterSetting ChipIDInfo { get; set; }

        /// <summary>
        /// Gets or sets the register written to power the asic up before its chip ID is read.
        /// </summary>
        public RegisterSetting PowerControl { get; set; }

        /// <summary>
        /// Gets or sets the SPI configurations; empty for an asic without SPI.
        /// </summary>
        public List<SPIConfig> SPIConfigList { get; set; }
    }

    /// <summary>
    /// A separate accelerometer chip.
    /// </summary>
    public class AccelConfiguredData : AsicConfiguredData
    {
        public int Resolution { get; set; }
        public byte RemappedBitMask { get; set; }
    }

    /// <summary>
    /// A separate magnetometer chip.
    /// </summary>
    public class MagConfiguredData : AsicConfiguredData
    {
        public byte RemappedBitMask { get; set; }
    }

    /// <summary>
    /// A separate gyroscope chip.
    /// </summary>
    public class GyroConfiguredData : AsicConfiguredData
    {
        public int Resolution { get; set; }
        public byte RemappedBitMask { get; set; }
    }

    /// <summary>
    /// A BMI chip holding accelerometer and gyroscope.
    /// </summary>
    public class BmiConfiguredData : AsicConfiguredData
    {
        public int AccelerometerResolution { get; set; }
        public int GyroscopeResolution { get; set; }
    }

    /// <summary>
    /// The I2C address in use and the candidate addresses polled when the form factor is detected.
    /// </summary>
    public class I2CDetails
    {
        /// <summary>
        /// Gets or sets the address in use, as hex text without "0x".
        /// </summary>
        public string LoadAddress { get; set; }

        public List<I2CAddressConfig> I2CAddressConfigCollection { get; set; }
    }

    /// <summary>
    /// One candidate I2C address.
    /// </summary>
    public class I2CAddressConfig
    {
        /// <summary>
        /// Gets or sets the address as hex text without "0x", for example "18".
        /// </summary>
        public string I2CAddress { get; set; }
    }

    /// <summary>
    /// A register location and a value (written, or expected on read).
    /// </summary>
    public class RegisterSetting
    {
        public byte Location { get; set; }
        public byte RegisterValue { get; set; }
    }

    /// <summary>
    /// One SPI configuration with its chip-select lines.
    /// </summary>
    public class SPIConfig
    {
        public List<ChipSelectConfig> ChipSelect { get; set; }
    }

    /// <summary>
    /// A chip-select line: its pin type name and, for multi-IO pins, the pin number.
    /// </summary>
    public class ChipSelectConfig
    {
        public string PinType { get; set; }
        public byte MultiIOPinNo { get; set; }
    }
}

namespace XMLConfigLib
{
    /// <summary>
    /// Reads one sensorconfiguration element of AlgoConfig.xml.
    /// </summary>
    public class ReadAlgoPluginConfig
    {
        #region Declarations
        private readonly List<AsicConfiguredData> _asicList = new List<AsicConfiguredData>();
        #endregion Declarations

        #region Constructor
        /// <summary>
        /// Reads the shuttle's settings and its asics, in the order they appear.
        /// </summary>
        /// <param name="sensorConfiguration">The sensorconfiguration element of one shuttle.</param>
        public ReadAlgoPluginConfig(XElement sensorConfiguration)
        {
            FormFactorDetected = (bool)sensorConfiguration.Attribute("formfactordetected");
            AccelHWID = HexByte(sensorConfiguration, "accelhwid");
            MagHWID = HexByte(sensorConfiguration, "maghwid");
            AccelAsicValues = ByteList(sensorConfiguration, "accelvalues");
            MagAsicValues = ByteList(sensorConfiguration, "magvalues");
            GyroAsicValues = ByteList(sensorConfiguration, "gyrovalues");

            foreach (XElement asic in sensorConfiguration.Elements())
            {
                AsicConfiguredData data = CreateAsic(asic);
                data.Name = (string)asic.Attribute("name");
                data.ChipIDInfo = ReadRegister(asic.Element("chipid"));
                data.PowerControl = ReadRegister(asic.Element("powercontrol"));

                XElement i2c = asic.Element("i2c");
                if (i2c != null)
                {
                    data.objI2CDetails = new I2CDetails
                    {
                        LoadAddress = (string)i2c.Attribute("loadaddress"),
                        I2CAddressConfigCollection = i2c.Elements("address")
                            .Select(a => new I2CAddressConfig { I2CAddress = a.Value.Trim() }).ToList()
                    };
                }

                data.SPIConfigList = asic.Elements("spi").Select(spi => new SPIConfig
                {
                    ChipSelect = spi.Elements("chipselect").Select(cs => new ChipSelectConfig
                    {
                        PinType = (string)cs.Attribute("pintype"),
                        MultiIOPinNo = (byte)((int?)cs.Attribute("pinno") ?? 0)
                    }).ToList()
                }).ToList();

                _asicList.Add(data);
            }
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Gets whether the board's form factor is detected, so each asic's address is polled.
        /// </summary>
        public bool FormFactorDetected { get; private set; }

        public byte AccelHWID { get; private set; }
        public byte MagHWID { get; private set; }

        /// <summary>
        /// Gets the accelerometer config bytes for the fusion library, or null if none are given.
        /// </summary>
        public byte[] AccelAsicValues { get; private set; }
        public byte[] MagAsicValues { get; private set; }
        public byte[] GyroAsicValues { get; private set; }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Returns the asics of the shuttle in configuration order.
        /// </summary>
        public List<AsicConfiguredData> GetAsicConfiguredDataList()
        {
            return _asicList;
        }
        #endregion Public Methods

        #region Private Methods
        private static AsicConfiguredData CreateAsic(XElement asic)
        {
            switch (asic.Name.LocalName)
            {
                case "accel":
                    return new AccelConfiguredData
                    {
                        Resolution = (int)asic.Attribute("resolution"),
                        RemappedBitMask = HexByte(asic, "remap")
                    };
                case "mag":
                    return new MagConfiguredData { RemappedBitMask = HexByte(asic, "remap") };
                case "gyro":
                    return new GyroConfiguredData
                    {
                        Resolution = (int)asic.Attribute("resolution"),
                        RemappedBitMask = HexByte(asic, "remap")
                    };
                case "bmi":
                    return new BmiConfiguredData
                    {
                        AccelerometerResolution = (int)asic.Attribute("accelresolution"),
                        GyroscopeResolution = (int)asic.Attribute("gyroresolution")
                    };
                default:
                    throw new Exception("Unknown asic element in sensorconfiguration: " + asic.Name.LocalName);
            }
        }

        private static RegisterSetting ReadRegister(XElement register)
        {
            if (register == null)
            {
                return null;
            }
            return new RegisterSetting
            {
                Location = HexByte(register, "location"),
                RegisterValue = HexByte(register, "value")
            };
        }

        private static byte HexByte(XElement element, string attributeName)
        {
            XAttribute attribute = element.Attribute(attributeName);
            return attribute == null ? (byte)0 : Convert.ToByte(attribute.Value, 16);
        }

        private static byte[] ByteList(XElement element, string attributeName)
        {
            XAttribute attribute = element.Attribute(attributeName);
            return attribute == null ? null : attribute.Value.ConvertStringToByteArray();
        }
        #endregion Private Methods
    }
}
