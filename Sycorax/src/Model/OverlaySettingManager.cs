/*
 * Keeps, per imaging type, which details are drawn in the four image corners, and reads and writes
 * them as XML. Each OverlaySetting holds twenty OverlayItem slots, five per corner. Each item
 * names a DICOM element or a special display such as frame number, WL/WW or zoom. Font size and
 * colour are static, so every manager shares them, and they are written as root attributes. Load
 * goes through XmlSerializer, which builds a fresh manager through ReadXml. Load then adopts that
 * dictionary, and falls back to LoadDefault when the file is absent or yields no types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Sycorax.Common;
using Themisto.Data;

namespace Sycorax.Model {
    /// <summary>
    /// オーバーレイ設定情報を保持する
    /// 今は画像の種類ごとに定義
    /// </summary>
    public class OverlaySettingManager : IXmlSerializable {
        /// <summary>
        /// ファイル名
        /// </summary>
        public const string SettingFileName = "overlay.xml";
        /// <summary>
        /// フォントサイズ
        /// </summary>
        public static double FontSize = 16.0;
        /// <summary>
        /// フォント色（文字）
        /// </summary>
        public static string FontColor {
            get
                {
                return _FontColor;
                }
            set
                {
                // The brush is rebuilt on every assignment, so FontBrush always matches the last
                // colour set.
                _FontColor     = value;
                _FontBrush     = Util.CreateSolidColorBrush( value );
                }
            }
        static string _FontColor = "White";
        /// <summary>
        /// フォント色（実際の描画に使われるもの
        /// </summary>
        public static Brush FontBrush
            {
            get
                {
                return _FontBrush;
                }
            }
        /// <summary>
        /// Made from the initial "White" value, and again whenever FontColor is assigned.
        /// </summary>
        static Brush _FontBrush = Util.CreateSolidColorBrush( _FontColor );
        /// <summary>
        /// 設定情報 キーはModality
        /// </summary>
        public Dictionary<string, OverlaySetting> Settings { get; private set; }
        /// <summary>
        /// 対応しているイメージの種類
        /// </summary>
        public string[] Modalities
        {
            // Returns a snapshot array of the current keys; later changes to Settings do not alter
            // it.
            get { return Settings.Keys.ToArray(); }
        } 
        /// <summary>
        /// 存在しないModalityにアクセスしたらnullを返すインデックサ
        /// </summary>
        public OverlaySetting this[string name]
        {
            get
                { 
                // An unknown type gives null rather than KeyNotFoundException, and
                // GetDefalutSetting relies on this.
                if( !Settings.ContainsKey( name ) )
                    {
                    return null;
                    }
                return Settings[name];
                }
        }
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public OverlaySettingManager( )
            {
            Settings  = new Dictionary<string, OverlaySetting>( );
            }
        /// <summary>
        /// コピーコンストラクタ
        /// </summary>
        /// <param name="src"></param>
        public OverlaySettingManager( OverlaySettingManager src )
            {
            // Deep copy: each OverlaySetting is new, and so is each OverlayItem through
            // OverlaySetting's own copy constructor. Editing the copy leaves src untouched. The
            // static font values are not copied because all instances share them.
            Settings = new Dictionary<string, OverlaySetting>();
            foreach( KeyValuePair<string, OverlaySetting> pair in src.Settings )
                {
                Settings[pair.Key] = new OverlaySetting( pair.Value );
                }
            }
        /// <summary>
        /// 存在しないModlalityが渡された時に使うためのデフォルト
        /// "Other"の定義を返す
        /// </summary>
        /// <returns>"Other"の定義がなければnewしたもの</returns>
        public OverlaySetting GetDefalutSetting()
            {
            // Returns the stored "Other" entry itself, so changes to it change the manager. The
            // fallback new OverlaySetting is not added to Settings.
            OverlaySetting setting = this["Other"];
            if( setting == null )
                {
                setting = new OverlaySetting();
                }
            return setting;
            }

        /// <summary>
        /// These are the keys LoadDefault creates. Including "Other" lets GetDefalutSetting find a
        /// stored entry once defaults are loaded.
        /// </summary>
        static string[] modalities = { "AS", "BI", "CD", "CP", "CR", "CS", "CT", "DD", "DG", "DM", "DR", "DS", "EC", "ECG", "ES", "FA", "FS",  "LP", "LS",
                                       "MA", "MG", "MR", "MS", "NM", "OT", "PT", "RF", "RG", "SC", "ST", "TG", "US", "VF", "XA", "XC","Other" };

        /// <summary>
        /// デフォルト値取得
        /// 設定ファイルが無い時はデフォルトが使われる
        /// </summary>
        public void LoadDefault()
            {
            // Every listed type first gets the constructor's base layout: patient and study items
            // top left, and frame number, WL/WW and zoom bottom right.
            Settings.Clear();
            foreach( var modality in modalities )
                {
                var setting = new OverlaySetting();
                Settings[modality] = setting;
                }
            // 既知の画像タイプは最初から表示項目を定義してやる MRとCTはどちらも同じ項目を表示させる
            OverlayItem[] settingInfos;
            var list = new List<OverlaySetting>();
            list.Add( Settings["CT"] );
            list.Add( Settings["MR"] );
            foreach( OverlaySetting it in list )
                {
                // RightTop returns a new array, but its elements are the same OverlayItem objects
                // held in Items, so these assignments change the stored setting directly.
                settingInfos = it.RightTop;
                settingInfos[0].Type        = OverlayItem.ItemType.Element;
                settingInfos[0].GroupNumber = 0x0008;
                settingInfos[0].ElementNumber = 0x0080; // Institution Name 
                settingInfos[1].Type        = OverlayItem.ItemType.Element;
                settingInfos[1].GroupNumber = 0x0008;
                settingInfos[1].ElementNumber = 0x0070; // Manufactures
                settingInfos[2].Type        = OverlayItem.ItemType.Element;
                settingInfos[2].GroupNumber = 0x0008;
                settingInfos[2].ElementNumber = 0x1090; // Model name
                settingInfos[3].Type        = OverlayItem.ItemType.Element;
                settingInfos[3].GroupNumber = 0x0008;
                settingInfos[3].ElementNumber = 0x0090; // Phisician Name
                }
                // LeftBottom maps to Items[5] through Items[9]; settingInfos[2] here is Items[7].
                // CT and MR share slot 0, with the same element and suffix mm, and differ from
                // slot 1 on.
                settingInfos = Settings["CT"].LeftBottom;
                settingInfos[0].Type          = OverlayItem.ItemType.Element;
                settingInfos[0].GroupNumber   = 0x0018;
                settingInfos[0].ElementNumber = 0x0050;
                settingInfos[0].Suffix        = "mm";
                settingInfos[1].Type          = OverlayItem.ItemType.Element;
                settingInfos[1].GroupNumber   = 0x0018;
                settingInfos[1].ElementNumber = 0x0060;
                settingInfos[1].Suffix        = "kVp";
                settingInfos[2].Type          = OverlayItem.ItemType.Element;
                settingInfos[2].GroupNumber   = 0x0018;
                settingInfos[2].ElementNumber = 0x1151;
                settingInfos[2].Suffix        = "mA";
                settingInfos = Settings["MR"].LeftBottom;
                settingInfos[0].Type          = OverlayItem.ItemType.Element;
                settingInfos[0].GroupNumber   = 0x0018;
                settingInfos[0].ElementNumber = 0x0050;
                settingInfos[0].Suffix        = "mm";
                settingInfos[1].Type          = OverlayItem.ItemType.Element;
                settingInfos[1].GroupNumber   = 0x0018;
                settingInfos[1].ElementNumber = 0x0023;
                // Prefix and Suffix are stored and written to XML as given; MR slot 1 keeps the
                // empty strings from the OverlayItem constructor.
                settingInfos[2].Type          = OverlayItem.ItemType.Element;
                settingInfos[2].Prefix        = "TE:";
                settingInfos[2].GroupNumber   = 0x0018;
                settingInfos[2].ElementNumber = 0x0081;
                settingInfos[2].Suffix        = "ms";
                settingInfos[3].Type = OverlayItem.ItemType.Element;
                settingInfos[3].Prefix = "ETL:";
                settingInfos[3].GroupNumber = 0x0018;
                settingInfos[3].ElementNumber = 0x0091;
                settingInfos[3].Suffix = "k-space";
            }
        /// <summary>
        /// 指定したファイルから読み込み
        /// </summary>
        /// <param name="path">ファイルパス</param>
        public void Load(string path)
            {
            // A missing file is not an error: defaults are loaded and the static font values stay
            // as they were.
            if( File.Exists( path ) )
                {
                try
                    {
                    // Deserialize creates a new manager and calls its ReadXml, which also
                    // overwrites the static FontSize and FontColor as a side effect.
                    XmlSerializer serializer = new XmlSerializer( typeof( OverlaySettingManager ) );
                    using( FileStream stream = new FileStream( path, FileMode.Open ) )
                        {
                        OverlaySettingManager temp = serializer.Deserialize(stream) as OverlaySettingManager;
                        // Takes over the dictionary built by the temporary instance rather than
                        // copying it.
                        Settings = temp.Settings;
                        }
                    // 設定が空だったらデフォルトを設定してやる
                    if( !Settings.Any() )
                        {
                        LoadDefault();
                        }
                    }
                catch( Exception exception )
                    {
                    // The message goes to the console and the same exception is rethrown, so
                    // callers still see failures such as the ones ReadXml throws for bad Modality
                    // elements.
                    Console.WriteLine( exception.Message );
                    throw;
                    }
                }
            else
                {
                LoadDefault();
                }
            }

        /// <summary>
        /// Writes this manager through WriteXml. The whole target folder chain is created first
        /// (a bare file name goes to the current folder), and FileMode.Create replaces any existing
        /// file. A failure is rethrown.
        /// </summary>
        public void Save(string path)
            {
            try
                {
                if( string.IsNullOrEmpty( path ) )
                    {
                    throw new Exception("Settig file path is empty");
                    }
                // 対象ディレクトリが無い場合は作成する
                string folder = Path.GetDirectoryName(path);
                if( !string.IsNullOrEmpty( folder ) && !Directory.Exists( folder ) )
                    {
                    Directory.CreateDirectory( folder );
                    }
                XmlSerializer serializer = new XmlSerializer(typeof(OverlaySettingManager));
                using( FileStream stream = new FileStream( path, FileMode.Create ) )
                    {
                    serializer.Serialize( stream, this );
                    }
                }
            catch( Exception )
                {
                // Rethrown, so the caller sees that nothing was written.
                throw;
                }
            }

        #region IXmlSerializable メンバ
        /// <summary>
        /// IXmlSerializable expects null here when no schema is provided.
        /// </summary>
        public XmlSchema GetSchema() {
            return null;
        }
        /// <summary>
        /// Expects the reader on the root element: font attributes come from it, and each child
        /// Modality element becomes one entry. OverlaySetting(reader) consumes that element's
        /// Overlay children, so the loop meets only Modality elements. Any other element name, a
        /// missing or empty Type, or a repeated Type throws.
        /// </summary>
        public void ReadXml( XmlReader reader ) {
            Settings.Clear();
            reader.ReadAttributeValue();
            // 以前の設定ファイルに入ってないとき用にデフォルトを初期値をインスタンスの値で埋めておく
            double tryFontSize = FontSize;
            if( double.TryParse( reader.GetAttribute( "FontSize" ), out tryFontSize ) )
                {
                FontSize = tryFontSize;
                }
            // Assigned as read, which also rebuilds FontBrush from that string; a file without it
            // keeps the current colour.
            FontColor      = reader.GetAttribute( "FontColor" ) ?? FontColor;

            while( reader.Read() ) {
                if( reader.NodeType == XmlNodeType.Element ) {
                    if( reader.Name != "Modality" ) {
                        throw new Exception( "Invalid Overlay item" );
                    }
                    reader.ReadAttributeValue( );
                    string modality = reader.GetAttribute( "Type" );
                    if( string.IsNullOrEmpty( modality ) ) {
                        throw new Exception( "Invalid Modality Type" );
                        }
                    if( Settings.ContainsKey( modality ) ) {
                        throw new Exception( "Invalid Modality Type(Duplicate)" );
                        }
                    Settings[modality] = new OverlaySetting( reader );
                    }
                }
            }

        /// <summary>
        /// Writes the font attributes on the element XmlSerializer has opened. It then writes one
        /// Modality element per entry, carrying its Type key and that setting's Overlay children.
        /// Entries come in dictionary enumeration order. This is the layout ReadXml reads back.
        /// </summary>
        public void WriteXml( XmlWriter writer ) {
            writer.WriteAttributeString( "FontSize",  FontSize.ToString() );
            writer.WriteAttributeString( "FontColor", FontColor );
            foreach( KeyValuePair<string, OverlaySetting> pair in Settings ) {
                writer.WriteStartElement( "Modality" );
                writer.WriteAttributeString( "Type", pair.Key );
                pair.Value.WriteXml( writer );
                writer.WriteEndElement( );
                }

            }
    #endregion
        #region nested
        /// <summary>
        /// One overlay slot. GroupNumber and ElementNumber name a DICOM element and are used in
        /// ToString only when Type is Element.
        /// </summary>
        public class OverlayItem
            {
            public enum ItemType
                {
                None,       // 何も表示しない
                Element,    // ダイコムの属性値
                WLWW,       // Window Level/WidthをOverlay表示させる
                FrameNo,
                Zoom,
                }
            public string Prefix { get; set; }
            public string Suffix { get; set; }
            public ItemType Type { get; set; }
            public ushort GroupNumber { get; set; }
            public ushort ElementNumber { get; set; }
            /// <summary>
            /// A blank slot: type None, empty affixes, and zero group and element.
            /// </summary>
            public OverlayItem()
                {
                Type           = ItemType.None;
                Prefix         = string.Empty;
                Suffix         = string.Empty;
                }
            public OverlayItem(OverlayItem src)
                {
                Type        = src.Type;
                Prefix      = src.Prefix;
                Suffix      = src.Suffix;
                GroupNumber = src.GroupNumber;
                ElementNumber = src.ElementNumber;
                }
            public OverlayItem(ItemType type)
                {
                Type   = type;
                Prefix = string.Empty;
                Suffix = string.Empty;
                }
            /// <summary>
            /// Reads one Overlay element's attributes. Type must be an ItemType name, and Group and
            /// Element must be decimal numbers, matching WriteXml; for example group 0x0018 is
            /// stored as "24" and element 0x1151 as "4433". A missing Type, Group or Element
            /// attribute makes the parse throw, while a missing Prefix or Suffix leaves null.
            /// </summary>
            public OverlayItem( XmlReader reader)
                {
                reader.ReadAttributeValue( );
                Type   = (ItemType)Enum.Parse(typeof(ItemType), reader.GetAttribute("Type"));
                Prefix = reader.GetAttribute("Prefix");
                Suffix = reader.GetAttribute( "Suffix" );
                GroupNumber  = ushort.Parse( reader.GetAttribute( "Group" ) );
                ElementNumber= ushort.Parse( reader.GetAttribute( "Element" ) );
                }
            /// <summary>
            /// Numbers go out in decimal through ToString, which is why the reader parses them with
            /// plain ushort.Parse.
            /// </summary>
            public void WriteXml( XmlWriter writer )
                {
                writer.WriteStartElement("Overlay");
                writer.WriteAttributeString( "Type",    Type.ToString() );
                writer.WriteAttributeString( "Prefix",  Prefix );
                writer.WriteAttributeString( "Group",   GroupNumber.ToString() );
                writer.WriteAttributeString( "Element", ElementNumber.ToString() );
                writer.WriteAttributeString( "Suffix",  Suffix );
                writer.WriteEndElement();
                }
            /// <summary>
            /// Returns a short label: a fixed name for each special type, and for Element the
            /// dictionary description of the tag.
            /// </summary>
            public override string ToString()
                {
                switch( Type )
                    {
                    case ItemType.None:
                            {
                                return "None";
                            }
                    case ItemType.Element:
                            {
                                Themisto.Data.DcmDictionary.Tag tag = Themisto.Data.DcmDictionary.Instance().Find(GroupNumber, ElementNumber);
                                if( tag == null )
                                    {
                                    // An unknown tag falls back to zero-padded hex, so group
                                    // 0x0018 and element 0x0050 give "0018,0050".
                                    return string.Format("{0},{1}", GroupNumber.ToString("X4"), ElementNumber.ToString("X4"));
                                    }
                                return tag.Description;
                            }
                    case ItemType.FrameNo:
                            {
                                return "FrameNo";
                            }
                    case ItemType.WLWW:
                            {
                                return "WL/WW";
                            }
                    case ItemType.Zoom:
                            {
                                return"Zoom";
                            }
                    // Only values outside the declared enum reach here, and they yield null.
                    default:
                            break;
                    }
                return null;
                }
            }

        /// <summary>
        /// Twenty slots in one list, split into corners by the static start indices: 0-4 top left,
        /// 5-9 bottom left, 10-14 top right and 15-19 bottom right. Enumeration and WriteXml walk
        /// the slots in index order. So list position is what keeps an item in its corner across a
        /// save and load.
        /// </summary>
        public class OverlaySetting : System.Collections.IEnumerable
            {
            internal List<OverlayItem> Items = new List<OverlayItem>();
            public static int MaxItems = 20;
            public static int LeftTopIndex = 0;
            public static int LeftBottomIndex = 5;
            public static int RightTopIndex = 10;
            public static int RightBottomIndex = 15;
            // 各プロパティの長さの定義は「5」で決め打ちでやりたかったけど、上が「LeftTopIndex～LeftBottomIndex-1」っていうのが短くてづらい・・・
            public OverlaySetting()
                {
                // All MaxItems slots are filled with blank items first, so every index exists
                // before the defaults below are assigned.
                for( int i = 0 ; i < MaxItems ; i++ )
                    {
                    Items.Add( new OverlayItem() );
                    }
                Items[LeftTopIndex].Type          = OverlayItem.ItemType.Element; 
                Items[LeftTopIndex].GroupNumber   = 0x0010;  // Patient Name
                Items[LeftTopIndex].ElementNumber = 0x0010;
                Items[LeftTopIndex + 1].Type          = OverlayItem.ItemType.Element; 
                Items[LeftTopIndex + 1].GroupNumber   = 0x0010;
                Items[LeftTopIndex + 1].ElementNumber = 0x0020;  // Patient ID
                Items[LeftTopIndex + 2].Type          = OverlayItem.ItemType.Element;
                Items[LeftTopIndex + 2].GroupNumber   = 0x0008;
                Items[LeftTopIndex + 2].ElementNumber = 0x0020; // Study Date
                Items[LeftTopIndex + 3].Type          = OverlayItem.ItemType.Element;
                Items[LeftTopIndex + 3].GroupNumber   = 0x0008;
                Items[LeftTopIndex + 3].ElementNumber = 0x0030;     // Study Time

                Items[RightBottomIndex].Type = OverlayItem.ItemType.FrameNo;
                Items[RightBottomIndex + 1].Type = OverlayItem.ItemType.WLWW;
                Items[RightBottomIndex + 2].Type = OverlayItem.ItemType.Zoom;
                }
            /// <summary>
            /// Copies each item; the count follows the source.
            /// </summary>
            public OverlaySetting( OverlaySetting src )
                {
                foreach( OverlayItem source in src.Items )
                    {
                    Items.Add( new OverlayItem( source ) );
                    }
                }
            /// <summary>
            /// Reads the Overlay children of the current element in document order. The item count
            /// equals the number of Overlay elements, while the corner properties and the indexer
            /// assume at least MaxItems entries.
            /// </summary>
            public OverlaySetting( XmlReader reader )
                {
                if( reader.ReadToDescendant( "Overlay" ) )
                    {
                    do
                        {
                        Items.Add( new OverlayItem( reader ) );

                        } while( reader.ReadToNextSibling( "Overlay" ) );
                    }
                }


            public System.Collections.IEnumerator GetEnumerator() {
                foreach( var item in Items )
                    {
                    yield return item;
                    }
                }

            public void WriteXml( XmlWriter writer )
                {
                foreach( OverlayItem it in Items )
                    {
                    it.WriteXml( writer );
                    }
                }
            void WriteSettingElement( XmlWriter writer, string name, OverlayItem [] settings )
                {
                writer.WriteStartElement( "Position" );
                writer.WriteAttributeString( "value", name );
                foreach( OverlayItem it in settings )
                    {
                    it.WriteXml( writer );
                    }
                writer.WriteEndElement();
                }
            /// <summary>
            /// Each corner getter returns a new array over the shared OverlayItem objects. Editing
            /// an element changes the setting, while replacing an array entry does not.
            /// </summary>
            public OverlayItem[] LeftTop
            {
                get
                    {
                    List<OverlayItem> items = new List<OverlayItem>();
                    for( int i = LeftTopIndex; i < LeftBottomIndex; i++ )
                        {
                        items.Add(Items[i]);
                        }
                    return items.ToArray();
                    }
            }
             public OverlayItem[] LeftBottom
            {
                get
                    {
                    List<OverlayItem> items = new List<OverlayItem>();
                    for( int i = LeftBottomIndex; i < RightTopIndex; i++ )
                        {
                        items.Add(Items[i]);
                        }
                    return items.ToArray();
                    }
            }
              public OverlayItem[] RightTop
            {
                get
                    {
                    List<OverlayItem> items = new List<OverlayItem>();
                    for(int i=RightTopIndex; i < RightBottomIndex; i++)
                        {
                        items.Add(Items[i]);
                        }
                    return items.ToArray();
                    }
            }
              public OverlayItem[] RightBottom
            {
                get
                    {
                    List<OverlayItem> items = new List<OverlayItem>();
                    for( int i = RightBottomIndex ; i < MaxItems ; i++ )
                        {
                        items.Add( Items[i] );
                        }
                    return items.ToArray();
                    }
            }
            /// <summary>
            /// Positional access over all slots, from 0 to Items.Count - 1.
            /// </summary>
            public OverlayItem this[int pos]
            {
                get { return Items[pos]; }
            }
            /// <summary>
            /// 設定に記述されている Overlayで特殊な項目（Element ダイコム属性値では無いもの)のインデックスの配列
            /// </summary>
            public int[] DisplayTypeOveryalIndex
                {
                // Collects the slots whose type is neither None nor Element, which are FrameNo,
                // WLWW and Zoom. For a default-constructed setting this gives [15, 16, 17].
                get
                    {
                    var index = new List<int>();
                    int count = Items.Count;
                    for( int i = 0 ; i < count; i++ )
                        {
                        if( Items[i].Type != OverlayItem.ItemType.None && Items[i].Type != OverlayItem.ItemType.Element )
                            {
                            index.Add( i );
                            }
                        }
                    return index.ToArray();
                    }
                }
            }
        }
    #endregion
    }
