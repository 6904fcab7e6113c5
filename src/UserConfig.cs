/*
 * Loads client settings once from goldminer.ini in the application's base directory into a
 * ConfData holder whose fields start at built-in defaults. The first call to UserConfig.Instance
 * creates the single instance and reads the file; later calls return the same object. A non-empty
 * ini value is trimmed and overrides its default, while a missing or empty key keeps it. Callers
 * read the results through read-only properties.
 */
using CommonData.Goldminer;
using System;
using System.IO;

namespace CefSharp.WinForms.Welvefen
{
    /// <summary>
    /// The defaults give a usable setup without an ini file: check on localhost:8001, start on
    /// localhost:8002, the local service launched, and no upgrade address.
    /// </summary>
    public class ConfData
    {
        private string m_checkaddr = "localhost:8001";
        private string m_startaddr = "localhost:8002";
        private bool m_svr_flag = true;

        private string m_quoteaddr = "quote-server.example";

        /// <summary>
        /// Left empty, this makes Main skip registering the update hooks.
        /// </summary>
        private string m_upgrade_addr = "";

        // 行情服务地址
        public string _quoteAddr
        {
            get {return m_quoteaddr;}
            set
            {
                m_quoteaddr = value;
            }
        }

        // 交易服务的检查地址
        public string _checkAddr
        {
            get { return m_checkaddr; }
            set
            {
                m_checkaddr = value;
            }
        }

        // 交易网页的启动地址
        public string _startAddr
        {
            get { return m_startaddr; }
            set
            {
                m_startaddr = value;
            }
        }

        // 启动交易服务进程
        public bool _startSvrFlag
        {
            get { return m_svr_flag; }
            set
            {
                m_svr_flag = value;
            }
        }
        
        // 升级地址
        public string _upgradeAddr
        {
            get { return m_upgrade_addr; }
            set
            {
                m_upgrade_addr = value;
            }
        }
    }

    public class UserConfig
    {
        // singleton 
        private static UserConfig instance = null;
        private readonly string SECTION_SERVER = "SERVER";
        private readonly string KEY_CHECK = "CHECK_ADDR";
        private readonly string KEY_START = "START_ADDR";
        private readonly string KEY_QUOTE = "GM_ADDR";

        private readonly string SECTION_CLIENT = "CLIENT";
        private readonly string KEY_UPGRADE = "UPGRADE_ADDR";

        private readonly string KEY_START_FLAG = "START_SERV";

        private ConfData confdata = null;
        /// <summary>
        /// Protected, so outside code obtains the object through Instance.
        /// </summary>
        protected UserConfig()
        {
            confdata = new ConfData();
        }

        /// <summary>
        /// The file is read only on the first call. Later edits to goldminer.ini are not seen until
        /// the process restarts.
        /// </summary>
        public static UserConfig Instance()
        {
            if (null == instance)
            {
                instance = new UserConfig();
                instance.ReadIni();
            }
            return instance;
        }

        protected void ReadIni()
        {
            string inipath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "goldminer.ini");
            IniHelper ic = new IniHelper(inipath);

            // 服务配置
            string ret = ic.ReadValue(SECTION_SERVER, KEY_CHECK);
            // A value of only spaces passes this test but is stored as "" after Trim. Main then
            // treats "" like empty and keeps its built-in ping address.
            if (string.Empty != ret)
            {
                confdata._checkAddr = ret.Trim();
            }

            ret = ic.ReadValue(SECTION_SERVER, KEY_START);
            if (string.Empty != ret)
            {
                confdata._startAddr = ret.Trim();
            }

            ret = ic.ReadValue(SECTION_SERVER, KEY_QUOTE);
            if (string.Empty != ret)
            {
                confdata._quoteAddr = ret.Trim();
            }

            // 终端配置
            ret = ic.ReadValue(SECTION_CLIENT, KEY_START_FLAG);
            // After trimming, only "0" disables launching the service. Any other non-empty text,
            // such as "false", enables it, and a missing key keeps the default of true.
            if (string.Empty != ret)
            {
                confdata._startSvrFlag = true;
                if (0 == ret.Trim().CompareTo("0"))
                {
                    confdata._startSvrFlag = false;
                }
            }

            // An empty or missing value leaves upgradeAddr as "", whose zero length makes Main
            // skip the update hooks.
            ret = ic.ReadValue(SECTION_CLIENT, KEY_UPGRADE);
            if (string.Empty != ret)
            {
                confdata._upgradeAddr = ret.Trim();
            }
        }

        public string quoteAddr
        {
            get { return confdata._quoteAddr; }
        }

        public string checkAddr
        {
            get { return confdata._checkAddr; }
        }

        public string startAddr
        {
            get { return confdata._startAddr; }
        }

        public string upgradeAddr
        {
            get { return confdata._upgradeAddr; }
        }

        /// <summary>
        /// True makes Main start and supervise the local trade service; false makes it only ping a
        /// remote one.
        /// </summary>
        public bool serverFlag
        {
            get { return confdata._startSvrFlag; }
        }
    }
}
