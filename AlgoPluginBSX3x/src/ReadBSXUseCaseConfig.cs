/*
 * Loads a use-case XML file and turns each of seven fixed mode entries into a byte array. The
 * constructor reads and parses the file. Then, for each name in the mode list, it takes the first
 * BSXModes element whose name attribute matches and converts its comma-separated text to bytes.
 * Results go into a public dictionary keyed by mode name, filled once during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace AlgoPluginBSX3x
{
    public class ReadBSXUseCaseConfig
    {
        private XDocument _objUseCaseConfig = null;
        private string _xmlFilePath = "BSXUseCaseConfig.xml";
        public Dictionary<string, byte[]> _configValuesforModes = new Dictionary<string, byte[]>();
        /// <summary>
        /// These names must match the XML name attributes exactly, since lookup uses case-sensitive
        /// string equality.
        /// </summary>
        private List<string> _bsxModes = new List<string>
        {
            "E-Compass",
            "M4G",
            "IMU",
            "Normal9-DoF",
            "FMC9-DoF",
            "NDoF GEORV",
            "FMC9-DoF GEORV"
        };

        /// <summary>
        /// A missing file, an absent mode or a bad number throws here, so no instance is produced.
        /// </summary>
        public ReadBSXUseCaseConfig(string fileName)
        {
            _xmlFilePath = fileName;
            _objUseCaseConfig = ReadXmlFileAsXDocument();
            ReadBsxModeConfigValues();
        }

        private XDocument ReadXmlFileAsXDocument()
        {
            XDocument xmlDoc;
            StreamReader streamReader = new StreamReader(_xmlFilePath);
            string xmlAsString = streamReader.ReadToEnd();
            streamReader.Close();
            TextReader txtReader = new StringReader(xmlAsString);
            // With DTDs prohibited, a file containing a DOCTYPE makes Load throw XmlException.
            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (XmlReader xmlReader = XmlReader.Create(txtReader, readerSettings))
            {
                xmlDoc = XDocument.Load(xmlReader);
            }
            return xmlDoc;
        }
        private void ReadBsxModeConfigValues()
        {
            var document = _objUseCaseConfig.Elements();
            XElement modeElement;
            foreach (var mode in _bsxModes)
            {
                // ElementAt(0) throws if no BSXModes element carries this name, and later matches
                // are ignored.
                modeElement = GetConfigElements(mode, document).ElementAt(0);
                GetConfigModeValues(mode, modeElement);
            }
        }
        private IEnumerable<XElement> GetConfigElements(string modeName, IEnumerable<XElement> configElement)
        {
           // A BSXModes element without a name attribute makes this scan throw
           // NullReferenceException.
           return configElement.Descendants("BSXModes").Where(modeElement =>
                    modeElement.Attribute("name").Value == modeName);
        }

        private void GetConfigModeValues(string modeName, XElement modeElement)
        {
            string stringConfigArray = string.Empty;
            stringConfigArray = modeElement.Value.Trim('\n');
            stringConfigArray = modeElement.Value.Trim();
            _configValuesforModes.Add(modeName, ConvertStringToByteArray(stringConfigArray, ','));
        }
        public byte[] ConvertStringToByteArray(string valueFromXml, char delimiter)
        {
            valueFromXml = valueFromXml.Trim();
            string[] stringSplitArray = valueFromXml.Split(delimiter);
            byte[] byteArray = new byte[stringSplitArray.Length];
            for (int index = 0; index < stringSplitArray.Length; index++)
            {
                // Convert.ToByte accepts surrounding spaces, so "10, 20,255" yields {10,20,255}.
                // An empty item or a value above 255 throws.
                byteArray[index] = Convert.ToByte(stringSplitArray[index]);
            }
            return byteArray;
        }
    }
}
