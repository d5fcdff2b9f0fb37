// Stand-in for the host application's plug-in interface (AlgoPluginInterface.PluginUtil), which is
// not in the repo and can't be had here. The host's file decryption is not rebuilt: the named file
// is read as plain XML.
namespace AlgoPluginInterface.PluginUtil
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>
    /// Helpers for configuration files.
    /// </summary>
    public static class Utility
    {
        #region Public Functions

        /// <summary>
        /// Loads the named file as plain XML. Returns false, with doc null, when the file is
        /// missing or is not XML.
        /// </summary>
        public static bool DecryptFileAsXDocument(this string fileName, out XDocument doc)
        {
            doc = null;
            try
            {
                doc = XDocument.Load(fileName);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns comma-separated decimal bytes, for example "1, 2,255", into a byte array. Items
        /// are trimmed and empty items are skipped.
        /// </summary>
        public static byte[] ConvertStringToByteArray(this string s)
        {
            List<byte> bytes = new List<byte>();
            foreach (string item in s.Split(','))
            {
                string value = item.Trim();
                if (value.Length > 0)
                {
                    bytes.Add(Convert.ToByte(value));
                }
            }

            return bytes.ToArray();
        }

        #endregion Public Functions
    }
}
