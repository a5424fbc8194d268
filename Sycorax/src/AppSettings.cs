/*
 * Keeps application settings as string values grouped into named sections, held in one static
 * SerializableStringDictionary and stored as an XML file. The typed getters read the string
 * through the two-key indexer and parse it, falling back to the caller's default when the value is
 * missing, empty or unparsable; the typed setters store the value's ToString text. Load(path) and
 * Save(path) store the file path in Path, so the parameterless Load and Save reuse it. The nested
 * dictionary class reads and writes its own XML: one element per section, holding one Entry child
 * per key with Key and Value attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO;


namespace Sycorax
{
    /// <summary>
    /// Xmlファイルの設定を扱うクラス
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// When a name is passed as a section, it becomes the XML element name written for that
        /// section; when it is passed as a key, it becomes the Key attribute of an Entry inside
        /// that section.
        /// </summary>
        public const string SectionApp = "App";
        public const string SectionDCM = "DICOM";
        public const string SectionPACS = "PACS";
        public const string KeyLanguage = "Language";
        public const string KeyGamma = "Gamma";
        public const string KeyDictionary = "Dictionary";
        public const string KeyAETitle = "AETitle";
        public const string KeyLocalPort = "LocalPort";
        public const string KeyPacsCriteria = "PacsCriteria";
        public const string KeyLocalCriteria = "LocalCriteria";
        public const string KeyMaxResult = "MaxResult";
        public const string KeyMaxPDU = "MaxPDU";
        public const string KeyShowStartUp = "ShowStartUp";
        public const string KeyAskNetworkSetting = "AskNetworkSetting";
        public const string KeyThumbnailColumsCount = "ThumbnailColumsCount";
        public const string KeyMouseLeftButton="MouseLeftButton";
        public const string KeyMouseRightButton = "MouseRightButton";
        public const string KeyMeasurementType = "Measurement";
        public const string KeyLoupeSize = "LoupeSize";
        public const string KeyLoupeMag = "LoupeMag";
        public const string KeyTransferFolder = "TransferFolder";
        public const string KeyLoacalDBFolder = "LocalDB";
        public const string KeySeriesTabContext = "SeriesTab";
        public const string KeyAnnotationSetting = "Annotation";

        /// <summary>
        /// File used by the parameterless Load and Save; the overloads that take a path overwrite
        /// it first.
        /// </summary>
        [XmlIgnore]
        public static string Path { get; set; }
        /// <summary>
        /// A successful Load replaces this object as a whole rather than filling it in.
        /// </summary>
        public static SerializableStringDictionary Settings { get; set; }
        /// <summary>
        /// True once any section exists, even an empty one: GetSectionValue and the one-key indexer
        /// add an empty section for a name they don't find, and a loaded file keeps its empty
        /// section elements.
        /// </summary>
        public static bool HaveValue
        {
            get
            {
                return !(Settings.SectionCount == 0);
            }
        }
        /// <summary>
        /// Gives Settings an empty dictionary before any Load, so reads made before loading, or
        /// when no file exists, return the caller's defaults.
        /// </summary>
        static AppSettings()
        {
            Settings = new SerializableStringDictionary();
        }

        /// <summary>
        /// 文字列値の読み取り
        /// </summary>
        /// <param name="section">設定セクション</param>
        /// <param name="key">設定キー</param>
        public static string GetStringValue(string section, string key, string defValue)
        {
            // The indexer returns null for a missing section or key, and both null and an empty
            // stored string fall back: after SetStringValue("App", "Language", ""), a read returns
            // defValue.
            var ret = Settings[section, key];
            return string.IsNullOrEmpty(ret) ? defValue : ret;
        }
        /// <summary>
        /// 文字列値の書き込み
        /// </summary>
        /// <param name="section">設定セクション</param>
        public static void SetStringValue(string section, string key, string value)
        {
            // Creates the section when it is missing and overwrites any existing value for the
            // key.
            Settings[section, key] = value;
        }
        /// <summary>
        /// 整数値の読み込み
        /// </summary>
        public static int GetIntegerValue(string section, string key, int defValue)
        {
            try
            {
                var ret = Settings[section, key];
                // int.Parse throws on bad or out-of-range text, and the catch turns that into the
                // default: a stored "12" gives 12, while "12.5", "abc" or "99999999999" give
                // defValue.
                return string.IsNullOrEmpty(ret) ? defValue : int.Parse(ret);
            }
            catch (Exception )
            {
                return defValue;
            }
        }
        /// <summary>
        /// 整数値の書き込み
        /// </summary>
        public static void SetIntegerValue(string section, string key, int value)
        {
            SetStringValue(section, key, value.ToString());
        }
        /// <summary>
        /// 小数の読み込み
        /// </summary>
        public static double GetDoubleValue(string section, string key, double defValue)
        {
            try
            {
                var ret = Settings[section, key];
                // double.Parse here and ToString in SetDoubleValue both use the current culture,
                // so text written and read under the same culture round-trips; text that fails to
                // parse yields defValue.
                return string.IsNullOrEmpty(ret) ? defValue : double.Parse(ret);
            }
            catch (Exception )
            {
                return defValue;
            }
        }
        /// <summary>
        /// 小数の書き込み
        /// </summary>
        public static void SetDoubleValue(string section, string key, double value)
        {
            SetStringValue(section, key, value.ToString());
        }
        /// <summary>
        /// true/falseの読み込み
        /// </summary>
        public static bool GetBooleanValue(string section, string key, bool defValue)
        {
            try
            {
                var ret = Settings[section, key];
                // bool.Parse accepts "True" or "False" in any letter case, which is what
                // SetBooleanValue writes; anything else, such as "1" or "yes", yields defValue.
                return string.IsNullOrEmpty(ret) ? defValue : bool.Parse(ret);
            }
            catch (Exception )
            {
                return defValue;
            }
        }
        /// <summary>
        /// true/falseの書き込み
        /// </summary>
        public static void SetBooleanValue(string section, string key, bool value)
        {
            SetStringValue(section, key, value.ToString());
        }
        /// <summary>
        /// 削除
        /// </summary>
        public static void Remove(string section, string key)
        {
            // Does nothing when the section or key is missing; removing the last key of a section
            // leaves the empty section behind.
            Settings.Remove(section, key);
        }
        public static KeyValuePair<string, string>[] GetSectionValue(string section)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // The one-key indexer adds an empty section when the name is missing, so asking for an
            // unknown section returns an empty array and leaves that section in Settings.
            var dic = Settings[section];
            foreach (KeyValuePair<string, string> element in dic)
            {
                list.Add(element);
            }
            // The array holds copies of the pairs, so changing it does not change the settings.
            return list.ToArray();
        }
        public static void Load(string path)
        {
            // Stores the path first, so a later parameterless Save writes back to the same file.
            Path = path;
            Load();
        }
        public static void Load()
        {
            // A missing file leaves Settings as it is.
            if (File.Exists(Path))
            {
                try
                {
                    XmlSerializer serializer =
                        new XmlSerializer(typeof(SerializableStringDictionary));
                    using (FileStream isolatedStream = new FileStream(Path, FileMode.Open))
                    {
                        var ret = serializer.Deserialize(isolatedStream) as SerializableStringDictionary;
                        if (ret != null)
                        {
                            // A null result, which `as` gives when the content isn't a
                            // SerializableStringDictionary, also keeps the current settings.
                            Settings = ret;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // A failure while opening or parsing writes the message to the console and
                    // deletes the file, so the next Load finds no file and Settings keeps its
                    // in-memory values; an exception from File.Delete itself is not caught here.
                    File.Delete(Path);
                }
            }
        }
        public static void Save(string path)
        {
            Path = path;
            Save();
        }
        public static void Save()
        {
            // Throws SettingException with GeneralException when no path has been set, either
            // through Path or through Load or Save with a path.
            if (string.IsNullOrEmpty(Path))
            {
                throw new SettingException(SettingException.ErrorCode.GeneralException, "Settig file path is empty");
            }
            // GetDirectoryName gives an empty string for a bare file name; the file then goes to
            // the current directory and no folder is created.
            var directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            XmlSerializer serializer =
                new XmlSerializer(typeof(SerializableStringDictionary));
            // FileMode.Create truncates an existing file, so the current Settings replace the
            // whole previous content.
            using (FileStream isolatedStream = new FileStream(Path, FileMode.Create))
            {
                serializer.Serialize(isolatedStream, Settings);
            }
        }
        /// <summary>
        /// 設定用にシリアライズ可能なDictionaryクラス
        /// </summary>
        /// <remarks>
        /// .net framework 2.0ではDictionaryのシリアライズに対応していないため自作した
        /// 
        /// Dictionaryのキー一覧はコードから操作するしか無いので
        /// 仕方がないがXmlの場合ウニになる
        /// <<セクション>>
        ///   <entry key="key1" value="value1" />
        ///   <entry key="key2" value="value2" />
        /// </<<セクション>>>>
        /// 
        /// </remarks>
        [Serializable]
        public class SerializableStringDictionary : IXmlSerializable
        {
            private const string SETTING_NAME = "Settings";
            private const string ENTRY_TAGNAME = "Entry";
            private const string TAG_NAME = "SerializableStringDictionary";
            /// <summary>
            /// The outer key is the section name and the inner key is the setting key; WriteXml
            /// writes section names as element names, so they must be valid XML names.
            /// </summary>
            private Dictionary<string, Dictionary<string, string>> dictionary = new Dictionary<string, Dictionary<string, string>>();
            public int SectionCount
            {
                get
                {
                    return dictionary.Keys.Count;
                }
            }
            /// <summary>
            /// Reading a section that doesn't exist adds an empty one and returns it, which is how
            /// setters and GetSectionValue obtain a section to fill.
            /// </summary>
            public Dictionary<string, string> this[string sec]
            {
                get
                {
                    Dictionary<string,string> section = null;
                    if(!dictionary.ContainsKey(sec))
                    {
                        section = new Dictionary<string, string>();
                        dictionary[sec] = section;
                    }
                    return dictionary[sec];
                }
                set
                {
                    dictionary[sec] = value;
                }
            }
            public string this[string sec, string key]
            {
                get
                {
                    // A read adds no empty section for a missing one.
                    Dictionary<string, string> section;
                    if(!dictionary.TryGetValue(sec, out section) || !section.ContainsKey(key))
                    {
                        return null;
                    }
                    return section[key];
                }
                set
                {
                    // The one-key getter already adds a missing section, so the section exists
                    // before the value is stored.
                    var section = this[sec];
                    if (section == null)
                    {
                        this[sec] = new Dictionary<string, string>();
                    }
                    this[sec][key] =  value;
                }
            }
            /// <summary>
            /// The ContainsKey check keeps Remove from adding an empty section through the one-key
            /// indexer.
            /// </summary>
            public void Remove(string section, string key)
            {
                if(!dictionary.ContainsKey(section))
                {
                    return;
                }
                var current = this[section];
                if (current.ContainsKey(key))
                {
                    current.Remove(key);
                }
            }
            /// <summary>
            /// Returning null from GetSchema is the usual form for IXmlSerializable.
            /// </summary>
            public System.Xml.Schema.XmlSchema GetSchema()
            {
                return null;
            }
            public void ReadXml(System.Xml.XmlReader reader)
            {
                // Clears first, so the XML read here replaces every section instead of merging
                // with existing ones.
                dictionary.Clear();
                // XmlSerializer calls this with the reader on the wrapper element, so the first
                // Read moves past it; each element reached here afterwards is taken as a section
                // name.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string section = reader.Name;
                        // Getting the section through the indexer creates it even when the element
                        // has no Entry children, so empty sections survive a load.
                        Dictionary<string, string> sec = this[section];
                        if(reader.ReadToDescendant(ENTRY_TAGNAME))
                        {
                             do
                            {
                                // The attribute names are case-sensitive and must be Key and
                                // Value, as WriteXml writes them; ReadContentAsString on an
                                // attribute returns its value, and a later Entry with the same Key
                                // overwrites an earlier one.
                                reader.MoveToAttribute("Key");
                                var key = reader.ReadContentAsString();
                                reader.MoveToAttribute("Value");
                                var value = reader.ReadContentAsString();
                                sec[key] = value;

                            } while (reader.ReadToNextSibling(ENTRY_TAGNAME));
                        }
                    }
                }
            }
            public void WriteXml(System.Xml.XmlWriter writer)
            {
                // Writes each section as an element named after it, with one Entry element per key
                // carrying Key and Value attributes, which is the layout ReadXml expects.
                foreach (var section in dictionary.Keys)
                {
                    writer.WriteStartElement(section);
                    var sec = dictionary[section];
                    foreach (KeyValuePair<string, string> p in sec)
                    {
                        writer.WriteStartElement(ENTRY_TAGNAME);
                        writer.WriteAttributeString("Key", p.Key);
                        writer.WriteAttributeString("Value", p.Value);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
            }
        }
        /// <summary>
        /// 例外
        /// </summary>
        public class SettingException : Exception
        {
            /// <summary>
            /// GeneralException is the only code; every constructor sets Error, and it can't be
            /// changed from outside the class.
            /// </summary>
            public enum ErrorCode
            {
                GeneralException,
            }
            public SettingException(ErrorCode error)
            {
                Error = error;
            }
            public SettingException(ErrorCode error, string message)
                : base(message)
            {
                Error = error;
            }
            public SettingException(ErrorCode error, string message, Exception inner)
                : base(message, inner)
            {
                Error = error;
            }
            public ErrorCode Error
            {
                get;
                private set;
            }
        }
    }
}
