/*
 * Stores driver settings as an XML file with a TMount root element and one child element per key.
 * Each property getter reads the file through Read and converts the text, falling back to a fixed
 * default when the key is missing or cannot be parsed. Each setter stores the value's string form
 * through Write, which loads, edits and saves the whole document. Only the path is held in memory,
 * so every property access goes to disk. A missing file is created with defaults before a write,
 * and some failures replace the file with those defaults.
 */
using System;
using System.IO;
using System.Xml;

namespace ASCOM.TMount
{
    internal class Config
    {
        /// <summary>
        /// The single settings file, TMount.xml, in the current user's roaming application-data
        /// folder; every Read and Write reopens this path.
        /// </summary>
        private string filePath_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TMount.xml");

        /// <summary>
        /// RA and Dec are kept as raw text, and a key that was never written reads back as an empty
        /// string.
        /// </summary>
        public string RA
        {
            get
            {
                return Read("RA") ?? "";
            }
            set
            {
                Write("RA", value.ToString());
            }
        }

        public string Dec
        {
            get
            {
                return Read("Dec") ?? "";
            }
            set
            {
                Write("Dec", value.ToString());
            }
        }

        /// <summary>
        /// A missing or unrecognised DefPark value reads as true; the setter stores
        /// bool.ToString(), giving "True" or "False", which ReadBool accepts exactly.
        /// </summary>
        public bool isDefPark
        {
            get
            {
                return ReadBool("DefPark", true);
            }
            set
            {
                Write("DefPark", value.ToString());
            }
        }

        public string ComPort
        {
            get
            {
                string text = Read("ComPort");
                // Only names from COM1 to COM255 are returned as stored. For example "COM3" parses
                // to 3 and is returned; "COM0" or "COM256" fail the range check and reach the
                // final COM1; an empty value fails StartsWith and also yields COM1.
                if (text.StartsWith("COM"))
                {
                    try
                    {
                        int num = int.Parse(text.Substring(3, text.Length - 3));
                        if (num >= 1 && num <= 255)
                        {
                            return text;
                        }
                    }
                    catch
                    {
                        // A "COM" prefix followed by a non-numeric suffix falls back to COM1 too.
                        return "COM1";
                    }
                }
                return "COM1";
            }
            set
            {
                // A null port name is stored as COM1, which matches the getter's fallback.
                if (value == null)
                {
                    value = "COM1";
                }
                Write("ComPort", value);
            }
        }

        public string WifiAddress
        {
            get
            {
                return Read("WifiAddress") ?? "";
            }
            set
            {
                Write("WifiAddress", value ?? "");
            }
        }

        public int MoveRate
        {
            get
            {
                string text = Read("MoveRate");
                // An empty or unparseable value leaves the default of 5, the same value
                // WriteDefaultXml writes.
                int result = 5;
                if (text != "")
                {
                    try
                    {
                        result = int.Parse(text);
                    }
                    catch { }
                }
                return result;
            }
            set
            {
                Write("MoveRate", value.ToString());
            }
        }

        public double GuidingRate
        {
            get
            {
                string text = Read("GuidingRate");
                // As with MoveRate, with a default of 0.5; double.Parse follows the current
                // culture, and text it cannot parse leaves the default.
                double result = 0.5;
                if (text != "")
                {
                    try
                    {
                        result = double.Parse(text);
                    }
                    catch { }
                }
                return result;
            }
            set
            {
                Write("GuidingRate", value.ToString());
            }
        }

        public double SiteElevation
        {
            get
            {
                string text = Read("SiteElevation");
                double result = 0.0;
                if (text != "")
                {
                    try
                    {
                        result = double.Parse(text);
                    }
                    catch { }
                }
                return result;
            }
            set
            {
                Write("SiteElevation", value.ToString());
            }
        }

        /// <summary>
        /// Only the exact strings "True" and "False" are parsed; any other text, including
        /// lower-case "true", returns bDefault.
        /// </summary>
        private bool ReadBool(string strKey, bool bDefault)
        {
            string text = Read(strKey);
            bool result = bDefault;
            if (text != "")
            {
                if (text == "True" || text == "False")
                {
                    result = bool.Parse(text);
                }
            }
            return result;
        }

        /// <summary>
        /// Loads the file anew, finds the TMount root and returns the inner text of the first
        /// direct child whose name equals strKey. A missing file, missing root or missing key
        /// returns an empty string rather than null.
        /// </summary>
        private string Read(string strKey)
        {
            try
            {
                if (!File.Exists(filePath_))
                {
                    return "";
                }
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(filePath_);
                XmlNode xmlNode = xmlDocument.SelectSingleNode("TMount");
                if (xmlNode == null)
                {
                    return "";
                }
                foreach (XmlElement childNode in xmlNode.ChildNodes)
                {
                    if (childNode.Name == strKey)
                    {
                        return childNode.InnerText;
                    }
                }
                return "";
            }
            catch (IOException)
            {
                // A file that cannot be read just now (held by a save) keeps its settings.
                return "";
            }
            catch
            {
                // Any other read or parse failure overwrites the whole file with defaults,
                // discarding every other saved setting.
                WriteDefaultXml();
                return "";
            }
        }

        /// <summary>
        /// Creates the defaults file first if needed, so the TMount root exists. It then sets the
        /// first child named strKey or appends a new element, and saves the whole document back
        /// with the other keys as loaded.
        /// </summary>
        private void Write(string strKey, string strValue)
        {
            try
            {
                if (!File.Exists(filePath_))
                {
                    WriteDefaultXml();
                }
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(filePath_);
                XmlNode parentNode = xmlDocument.SelectSingleNode("TMount");
                bool found = false;
                foreach (XmlElement item in parentNode.ChildNodes)
                {
                    if (item.Name == strKey)
                    {
                        item.InnerText = strValue;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    XmlElement xmlElement = xmlDocument.CreateElement(strKey);
                    xmlElement.InnerText = strValue;
                    parentNode.AppendChild(xmlElement);
                }
                // Any failure other than IOException while loading, editing or saving reaches the
                // catch below. That catch rewrites the defaults file, so both this value and every
                // other setting are lost.
                xmlDocument.Save(filePath_);
            }
            // A file held by another save keeps its settings; this value is not written then.
            catch (IOException) { }
            catch { WriteDefaultXml(); }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file with a fixed document holding only
        /// ComPort, MoveRate, GuidingRate and SiteElevation. RA, Dec, DefPark and WifiAddress are
        /// absent, so their getters return their own fallbacks until set.
        /// </summary>
        private void WriteDefaultXml()
        {
            string directoryName = new FileInfo(filePath_).DirectoryName;
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }
            StreamWriter streamWriter = new StreamWriter(filePath_);
            streamWriter.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<TMount>\n<ComPort>COM1</ComPort>\n<MoveRate>5</MoveRate>\n<GuidingRate>0.5</GuidingRate>\n<SiteElevation>0.0</SiteElevation>\n</TMount>");
            streamWriter.Close();
        }

        /// <summary>
        /// Rewrites the defaults when the raw text does not begin with this exact declaration or
        /// does not end with &lt;/TMount&gt;; a trailing newline after the root tag also counts as
        /// a mismatch.
        /// </summary>
        private void CheckXml()
        {
            StreamReader streamReader = new StreamReader(filePath_);
            string text = streamReader.ReadToEnd();
            streamReader.Close();
            if (!text.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>") || !text.EndsWith("</TMount>"))
            {
                WriteDefaultXml();
            }
        }
    }
}
