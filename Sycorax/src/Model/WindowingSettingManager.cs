/*
 * Keeps a set of WL/WW presets keyed by name and stores them as XML. WLWWSetting holds one preset,
 * built from numbers, a "Name,WL,WW" string or an XmlElement. Add stores it under its Name and
 * replaces any entry with that name. Load goes through XmlSerializer, which creates a fresh
 * manager and calls ReadXml, and then takes over that manager's dictionary; Save serializes
 * through WriteXml. A missing file yields the built-in presets instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Sycorax.Common;

namespace Sycorax.Model
{
	/// <summary>
	/// WL, WW管理クラス
	/// </summary>
	public class WindowingSettingManager : IEnumerable, IXmlSerializable
	{
		public enum ErrorCode
		{
			NoError,
			InvalidCharactor,
			DuplicateName
		}


		/// <summary>
		/// WL, WW情報セット
		/// </summary>
		public class WLWWSetting
		{
			public string Name { get; set; }
			public int WL { get; set; }
			public int WW { get; set; }

			public bool IsUserSetting { get; set; }
			public bool IsDefault { get; set; }
			
			/// <summary>
			/// Round-trips a comma-separated triple: "Air,0,500" sets Name "Air", WL 0 and WW 500
			/// and clears both flags. A value without exactly three parts throws ArgumentException,
			/// and a non-numeric WL or WW makes int.Parse throw.
			/// </summary>
			public string SettingValue {
				get { return string.Format("{0},{1},{2}", Name, WL, WW); }
				set {
					var values = value.Split(',');
					if (values.Length != 3) { throw new ArgumentException("item lenght not equel 3"); }
					Name = values[0];
					WL = int.Parse(values[1]);
					WW = int.Parse(values[2]);
					IsUserSetting = false;
					IsDefault = false;
				}
			}

			/// <summary>
			/// Creates the entry named from LocalResource.Resource.Default, with int.MinValue in WL
			/// and WW and IsDefault true.
			/// </summary>
			public WLWWSetting()
			{
				Name = LocalResource.Resource.Default;
				WL = int.MinValue;
				WW = int.MinValue;
				IsUserSetting = false;
				IsDefault = true;
			}


			/// <summary>
			/// The casts truncate toward zero, so 35.7 gives 35 and -600.9 gives -600; Name is not
			/// set, and the entry is flagged as a user setting.
			/// </summary>
			public WLWWSetting(double wl, double ww)
			{
				WL = (int)wl;
				WW = (int)ww;
				IsUserSetting = true;
				IsDefault = false;
			}


			public WLWWSetting(string name, int wl, int ww)
			{
				Name = name;
				WL = wl;
				WW = ww;
				IsUserSetting = false;
				IsDefault = false;
			}


			public WLWWSetting(WLWWSetting src)
			{
				Name = src.Name;
				WL = src.WL;
				WW = src.WW;
				IsUserSetting = src.IsUserSetting;
				IsDefault = src.IsDefault;
			}


			/// <summary>
			/// コンバーターパラメータ作成用
			/// </summary>
			/// <param name="value"></param>
			public WLWWSetting(string value)
			{
				SettingValue = value;
			}


			public WLWWSetting(XmlElement element)
			{
				Load(element);
			}



			/// <summary>
			/// Writes a Windowing element holding only WW, WL and IsDefault; Name and IsUserSetting
			/// are left out, and Load reads back the same three values.
			/// </summary>
			public void Save(XmlWriter writer)
			{
				writer.WriteStartElement("Windowing");
				writer.WriteElementString("WW", WW.ToString());
				writer.WriteElementString("WL", WL.ToString());
				writer.WriteElementString("IsDefault", IsDefault.ToString());
				writer.WriteEndElement();

			}


			public void Load(XmlElement element)
			{
				// The current values serve as the defaults, so a missing or unparsable child
				// leaves that field unchanged.
				WL = XmlUtil.GetIntValue(element, "WL", WL);
				WW = XmlUtil.GetIntValue(element, "WW", WW);
				IsDefault = XmlUtil.GetBooleanValue(element, "IsDefault", IsDefault);
			}

			/// <summary>
			/// 名称を除いて比較
			/// </summary>
			/// <param name="dst"></param>
			/// <returns></returns>
			public bool Equal(WLWWSetting dst)
			{
				// Unlike IsSameSettingValue, this does not compare IsUserSetting.
				if (IsDefault != dst.IsDefault) { return false; }
				if (WL != dst.WL) { return false; }
				if (WW != dst.WW) { return false; }
				return true;
			}


			public override string ToString()
			{
				return Name;
			}

			/// <summary>
			/// 名称以外が、同じならtrue
			/// </summary>
			/// <param name="v1"></param>
			/// <param name="v2"></param>
			/// <returns></returns>
			public static bool IsSameSettingValue(WLWWSetting v1, WLWWSetting v2)
			{
				// Two nulls count as equal and exactly one null as different, so the later checks
				// run only when both are non-null.
				if ((v1 == null) ^ (v2 == null)) { return false; }
				if (v1 == null) { return true; }
				if (v1.IsDefault != v2.IsDefault) { return false; }
				if (v1.IsUserSetting != v2.IsUserSetting) { return false; }
				if (v1.WL != v2.WL) { return false; }
				if (v1.WW != v2.WW) { return false; }
				return true;
			}
		}

		//-------------------------------------------------------------------
		private const string Version = "1.0";

		/// <summary>
		/// 設定数
		/// </summary>
		public int SettingCount { get { return dic.Count; } }

		public WLWWSetting[] Settings {
			get {
				var list = new List<WLWWSetting>();
				foreach (WLWWSetting setting in this) {
					list.Add(setting);
				}
				return list.ToArray();
			}
		}



		private Dictionary<string, WLWWSetting> dic = new Dictionary<string, WLWWSetting>();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public WindowingSettingManager() { }

		/// <summary>
		/// コピーコンストラクタ
		/// </summary>
		/// <param name="src"></param>
		public WindowingSettingManager(WindowingSettingManager src)
		{
			// Each setting is cloned, so edits made on this copy do not reach the source's
			// settings.
			foreach (WLWWSetting setting in src)
			{
				var copy = new WLWWSetting(setting);
				dic[copy.Name] = copy;
			}
		}

		public ErrorCode CheckSettingName(string name)
		{
			// The duplicate check runs first, so an existing name reports DuplicateName even if it
			// also contains a comma. Commas are rejected because SettingValue splits on them, and
			// a name holding one would not parse back.
			if (dic.ContainsKey(name)) { return ErrorCode.DuplicateName; }
			if (name.Contains(',')) { return ErrorCode.InvalidCharactor; }
			return ErrorCode.NoError;
		}

		/// <summary>
		/// WL, WW情報追加
		/// </summary>
		/// <param name="setting"></param>
		public void Add(WLWWSetting setting)
		{
			dic[setting.Name] = setting;
		}


		/// <summary>
		/// WL, WW情報削除
		/// </summary>
		/// <param name="name"></param>
		public void Remove(string name)
		{
			dic.Remove(name);
		}


		/// <summary>
		/// 全てのWL, WW情報削除
		/// </summary>
		public void Clear()
		{
			dic.Clear();
		}


		/// <summary>
		/// 読み込み
		/// </summary>
		/// <param name="path"></param>
		public void Load(string path)
		{
			if (!File.Exists(path))
			{
				// Adds the built-in presets to whatever is already stored; the dictionary is not
				// cleared first.
				LoadDefault(this);
				return;
			}

			try
			{
				var ser = new XmlSerializer(typeof(WindowingSettingManager));
				// DTD processing is prohibited and no resolver is set, so the file cannot pull in
				// external entities.
				var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				using (var stm = new FileStream(path, FileMode.Open))
				using (var xmlReader = XmlReader.Create(stm, readerSettings))
				{
					var wsm = ser.Deserialize(xmlReader) as WindowingSettingManager;
					// Deserialize builds a new manager through ReadXml; only its dictionary is
					// taken over, and it replaces the current entries.
					dic = wsm.dic;
				}

			}
			catch (Exception ex)
			{
				// The message is printed and the exception rethrown, so the current dictionary
				// stays unchanged.
				Console.WriteLine(ex.Message);
				throw;
			}
		}


		/// <summary>
		/// 書き出し
		/// </summary>
		/// <param name="path"></param>
		public void Save(string path)
		{
			try
			{
				if (string.IsNullOrEmpty(path))
				{
					throw new Exception("Settig file path is empty");
				}

				// ディレクトリがない場合作成
				string dirPath = Path.GetDirectoryName(path);
				if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
				{
					Directory.CreateDirectory(dirPath);
				}

				var ser = new XmlSerializer(typeof(WindowingSettingManager));
				using (var stm = new FileStream(path, FileMode.Create))
				{
					ser.Serialize(stm, this);
				}
			}
			catch (Exception ex)
			{
				// Rethrown, so the caller sees that nothing was written.
				throw;
			}
		}


		public System.Collections.IEnumerator GetEnumerator()
		{
			foreach (var kv in dic)
			{
				yield return kv.Value;
			}
		}


		//-------------------------------------------------------------------



		/// <summary>
		/// デフォルトの設定
		/// </summary>
		/// <param name="dst"></param>
		public static void LoadDefault(WindowingSettingManager dst)
		{
			dst.Add(new WLWWSetting("Brain(wide)", 35, 150));
			dst.Add(new WLWWSetting("Brain(narrow)", 35, 60));
			dst.Add(new WLWWSetting("Lung(wide)", -600, 1500));
			dst.Add(new WLWWSetting("Lung(narrow)", -700, 1000));
			dst.Add(new WLWWSetting("Soft tissue(wide)", 35, 350));
			dst.Add(new WLWWSetting("Soft tissue(narrow)", 0, 250));
			dst.Add(new WLWWSetting("Bone(wide)", 500, 2500));
			dst.Add(new WLWWSetting("Bone(narrow)", 350, 1500));
			dst.Add(new WLWWSetting("Air", 0, 500));
		}



		public XmlSchema GetSchema() { return null; }


		public void ReadXml(XmlReader reader)
		{
			dic.Clear();

			// ファイルバージョン取得
			reader.ReadAttributeValue(); // ドキュメント先頭なら読み飛ばす
			// The root element's Version attribute must equal the constant exactly; a missing
			// attribute also throws.
			if (reader.GetAttribute("Version") != Version)
			{
				throw new Exception("Invalid Windowing setting file version");
			}

			while (reader.Read())
			{
				if (reader.NodeType != XmlNodeType.Element) { continue; }
				// Every element after the root must be a Setting element; any other element name
				// aborts the whole read.
				if (reader.Name != "Setting")
				{
					throw new Exception("Invalid Windowing setting file");
				}

				// WL, WW
				reader.ReadAttributeValue();
				var name = reader.GetAttribute("Name");

				int wl;
				if (!XmlUtil.TryGetIntAttributeValue(reader, "WL", out wl))
				{
					throw new Exception("Invalid Windowing setting value (WL)");
				}

				int ww;
				if (!XmlUtil.TryGetIntAttributeValue(reader, "WW", out ww))
				{
					throw new Exception("Invalid Windowing setting value (WW)");
				}

				// A repeated name keeps its last occurrence. The file holds only Name, WL and WW,
				// so each loaded setting has IsUserSetting and IsDefault false.
				dic[name] = new WLWWSetting(name, wl, ww);
			}
		}


		public void WriteXml(XmlWriter writer)
		{
			// Writes the Version attribute onto the root element the serializer opened, then one
			// attribute-only Setting element per entry, which is the shape ReadXml expects.
			writer.WriteAttributeString("Version", Version);
			foreach (var kv in dic)
			{
				writer.WriteStartElement("Setting");
				writer.WriteAttributeString("Name", kv.Value.Name);
				writer.WriteAttributeString("WL", kv.Value.WL.ToString());
				writer.WriteAttributeString("WW", kv.Value.WW.ToString());
				writer.WriteEndElement();
			}
		}
	}
}
