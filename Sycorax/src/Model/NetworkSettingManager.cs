/*
 * Holds network settings, the local AE title and port plus a list of remote servers, and loads and
 * saves them in the PACS section of AppSettings. Each server is stored as one comma-joined string
 * under a key from PACS00 to PACS09. ServerInfo builds that string with SettingValue and parses it
 * back in its string constructor. The copy constructor creates new ServerInfo objects, so editing
 * entries in a copy leaves the source entries unchanged.
 */
namespace Sycorax.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Themisto.Data;

    /// <summary>
    /// ネットワーク設定
    /// </summary>
    public class NetworkSettingManager : System.Collections.IEnumerable
    {
        /// <summary>
        /// Load reads, and Save clears, exactly the keys PACS00 through PACS09.
        /// </summary>
        private const int MaxServer = 10;

        /// <summary>
        /// 不正なPort番号
        /// </summary>
        public const int InvalidPortNumber = int.MinValue;

        public string AETitle { get; set; }
        public int Port { get; set; }

        public List<ServerInfo> Servers { get; private set; }

        public int ServerCount { get { return this.Servers.Count; } }

        /// <summary>
        /// Null when the list is empty. Otherwise it is the first entry, which after Load is the
        /// one with the lowest-numbered key.
        /// </summary>
        public ServerInfo DefaultServer { get { return this.Servers.FirstOrDefault(); } }

        /// <summary>
        /// True only when both an AE title and a real port are present; either one missing disables
        /// it.
        /// </summary>
        public bool EnableStartServer { get { return (!string.IsNullOrEmpty(this.AETitle) && this.Port != InvalidPortNumber); } }

        public NetworkSettingManager()
        {
            this.Servers = new List<ServerInfo>();
        }

        public NetworkSettingManager(NetworkSettingManager src)
        {
            this.AETitle = src.AETitle;
            this.Port = src.Port;
            this.Servers = new List<ServerInfo>();
            foreach (NetworkSettingManager.ServerInfo item in src.Servers)
            {
                this.Servers.Add(new ServerInfo(item));
            }
        }

        /// <summary>
        /// Entries are appended to the current Servers list, so calling Load on a populated
        /// instance adds the stored entries again.
        /// </summary>
        public void Load()
        {
            // Set receive SCP info
            this.AETitle = AppSettings.GetStringValue(AppSettings.SectionPACS, AppSettings.KeyAETitle, null);
            this.Port = AppSettings.GetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyLocalPort, InvalidPortNumber);

            // Set query-able SCP info
            for (int i = 0; i < MaxServer; i++)
            {
                try
                {
                    // "D2" pads the index, giving the keys PACS00 to PACS09.
                    string key = string.Format("PACS{0:D2}", i);
                    string value = AppSettings.GetStringValue(AppSettings.SectionPACS, key, null);
                    if (value != null)
                    {
                        this.Servers.Add(new ServerInfo(value));
                    }
                }
                catch (Exception)
                {
                    // A malformed entry, with the wrong field count or a non-numeric port, is
                    // skipped. Gaps are skipped too: stored PACS00 and PACS03 yield two servers.
                    continue;
                }
            }
        }

        public void Save()
        {
            #region  Save receive SCP info
            // An empty AE title or the sentinel port is not written, so the previously stored
            // value stays in place.
            if (!string.IsNullOrEmpty(this.AETitle))
            {
                AppSettings.SetStringValue(AppSettings.SectionPACS, AppSettings.KeyAETitle, this.AETitle);
            }
            if (this.Port != InvalidPortNumber)
            {
                AppSettings.SetIntegerValue(AppSettings.SectionPACS, AppSettings.KeyLocalPort, this.Port);
            }
            #endregion

            #region Save query-able SCP info
            // To start from scratch, delete the existing values.
            for (int i = 0; i < MaxServer; i++)
            {
                // All ten slots are removed first, so a shorter server list leaves no stale keys
                // behind.
                string key = string.Format("PACS{0:D2}", i);
                AppSettings.Remove(AppSettings.SectionPACS, key);
            }
            int count = 0;
            foreach (var item in this.Servers)
            {
                // Servers are renumbered from PACS00 in list order, so three servers become
                // PACS00, PACS01 and PACS02 whatever keys they came from.
                string key = string.Format("PACS{0:D2}", count++);
                AppSettings.SetStringValue(AppSettings.SectionPACS, key, item.SettingValue);
            }
            #endregion
        }

        #region IEnumerable メンバ

        /// <summary>
        /// Iterates the live list lazily. Adding or removing servers during a foreach over this
        /// object makes List's enumerator throw.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (var item in this.Servers)
            {
                yield return item;
            }
        }

        #endregion

        #region ServerInfoクラス
        public class ServerInfo
        {
            public string LogicalName { get; set; }
            public string AETitle { get; set; }
            public string Host { get; set; }
            public int Port { get; set; }

            /// <summary>
            /// 内部管理用の設定値文字列
            /// </summary>
            public string SettingValue
            {
                get
                {
                    // Produces "name,ae,host,port", for example "A,B,host1,104". A comma inside
                    // any field would change the field count and break parsing; CheckAETitle
                    // guards only the AE title.
                    return string.Format("{0},{1},{2},{3}", LogicalName, AETitle, Host, Port);
                }
            }

            public ServerInfo()
            {
                this.LogicalName = string.Empty;
                this.AETitle = string.Empty;
                this.Port = NetworkSettingManager.InvalidPortNumber;
                this.Host = string.Empty;
            }
            public ServerInfo(string name, string ae, string host, int port, bool isDefault)
            {
                this.LogicalName = name;
                this.AETitle = ae;
                this.Port = port;
                this.Host = host;
            }

            /// <summary>
            /// 内部管理値からインスタンスを生成します。
            /// </summary>
            /// <param name="line"></param>
            public ServerInfo(string line)
            {
                // Needs exactly four fields: "A,B,host1,104" gives port 104. A wrong count throws
                // a plain Exception and a non-numeric port makes int.Parse throw; Load catches
                // both.
                var entity = line.Split(',');
                if (entity.Length != 4)
                {
                    throw new Exception();
                }
                this.LogicalName = entity[0];
                this.AETitle = entity[1];

                this.Host = entity[2];
                this.Port = int.Parse(entity[3]);
            }

            /// <summary>
            /// コピー
            /// </summary>
            /// <param name="src"></param>
            public ServerInfo(ServerInfo src)
            {
                this.LogicalName = src.LogicalName;
                this.AETitle = src.AETitle;
                this.Port = src.Port;
                this.Host = src.Host;
            }

            public static bool CheckAETitle(string ae)
            {
                // Rejects a comma because the comma separates the fields of SettingValue.
                if (ae.Contains(','))
                {
                    return false;
                }
                return true;
            }

        }
        #endregion
    }
}
