/*
 * Shared static helpers: finding attached USB serial ports through a WMI query of working
 * plug-and-play devices, converting torque values between unit indexes, mapping unit, mode and
 * decimal-place indexes to display strings, reading and writing per-user registry values, and
 * choosing the UI language. The constants give names to protocol byte values, and several names
 * share one value. The language choice looks up ML._lang, which only ML.load fills; if
 * setDefLangUnit reads before ML.load has run, that lookup finds nothing and the culture switch
 * decides. All state lives in public static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Management;
using System.Runtime.CompilerServices;
using System.IO;
using System.Resources;
using System.Globalization;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace dalveLix
{
    public class CMM
    {
        public static ResourceManager RM = null;
        public static CultureInfo CI = null;
        public static string version = "V0.8";
        public const int CKSUM_SET = 1;
        public const int CKSUM_CHECK = 0;
        public const int MAX_PKT_BUFF = 2048;

        public const int CMD_ROTPASS = 0x80;     // 密碼訊息
        public const int CMD_ENGINEER = 0x81;    // 工程師訊息
        public const int CMD_FIXACCESS = 0x82;
        public const int CMD_VARACCESS = 0x83;
        public const int CMD_DISCOVERY = 0xF0;   // 掃尋
        public const int CMD_CONTROL = 0xF1;     // 動作指令
        public const int CMD_SYSCFG = 0xF2;      // 參數設置
        
        public const int CMD_DRAIN_ADC = 0xE0;
        public const int CMD_DRAIN_VALUE = 0xE1;
        public const int CMD_DRAIN_UPLOAD = 0xE2;

        /// <summary>
        /// These reuse the 0xE0 range of the drain codes above (CMD_GETADC equals CMD_DRAIN_ADC,
        /// CMD_OFFSET_RESET equals CMD_DRAIN_UPLOAD), so a value alone does not tell which name was
        /// meant.
        /// </summary>
        public const int CMD_GETADC = 0xE0;      // 讀取ADC --drain adc
        public const int CMD_GETVERSION = 0xE1;  // 讀內部版本 --drain adc
        public const int CMD_OFFSET_RESET = 0xE2; // --drain donothing
        public const int CMD_GETSETKINFO = 0xE3; // --drain calfloat
        public const int CMD_SET_AUTOSAVE = 0xE4;
        public const int CMD_GETBATTERY = 0xE5;
        public const int CMD_NEEDLE = 0xE6;
        public const int CMD_CLR_OVER = 0xE7;
        public const int CMD_CHG_MODE = 0xE8;   // --drain autoupload
        public const int CMD_ADC_CALIBRATION = 0xE9;

        public const int CMD_ACCESS_TARGET = 0xEA;
        public const int CMD_ACCESS_OPMODE = 0xEB;
        public const int CMD_SET_ENGINEER = 0xEC;

        /// <summary>
        /// 0xF0 to 0xF2 here equal CMD_DISCOVERY, CMD_CONTROL and CMD_SYSCFG, and CMD_BOOTLOADER
        /// below equals PROTO_EOF, so the same number carries different names.
        /// </summary>
        public const int CMD_ID_GET = 0xF0;
        public const int CMD_ID_SET = 0xF1;
        public const int CMD_TIME_GET = 0xF2;
        public const int CMD_TIME_SET = 0xF3;
        public const int CMD_RECORD_GET_COUNT = 0xF4;
        public const int CMD_RECORD_GET_ALL = 0xF5;
        public const int CMD_RECORD_CLR_ALL = 0xF6;
        public const int CMD_RECORD_SET_NUM = 0xF7;
        public const int CMD_EEP_READ = 0xF8;
        public const int CMD_EEP_WRITE = 0xF9;
        public const int CMD_RECSEND_ONE = 0xFA;//上傳記數
        public const int CMD_PARAM_ACCESS = 0xFB;
        public const int CMD_RECORD_READ = 0xFC;
        public const int CMD_BOOTLOADER = 0xFF;

        /// <summary>
        /// Same values as the byte constants in CMD; these are int, so putting one into a byte
        /// needs a cast.
        /// </summary>
        public const int PROTO_START = 0xA5;
        public const int PROTO_ENCRYPTED = 0xA8;
        public const int PROTO_EOF = 0xFF;

        public const int REC_TORQUE = 1;
        public const int REC_ANGLE = 2;
        public const int REC_TORQUE1 = 3;
        public const int REC_ANGLE1 = 4;
        public const int REC_TESTER = 5;
        public const int REC_QC = 6;

        /// <summary>
        /// Both start null and nothing in this class assigns them.
        /// </summary>
        public static string dbPath = null;     //default path
        public static string histDB = null;

        /// <summary>
        /// Builds WMI connection options that impersonate the caller and enable privileges;
        /// PrepareScope takes these to open a namespace.
        /// </summary>
        public static ConnectionOptions PrepareOptions()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.Default;
            options.EnablePrivileges = true; //win8新增內容
            return options;
        }

        /// <summary>
        /// Reads a registry value, defaulting to "NotSet" when the value is absent, and writes only
        /// when the requested value differs. With value null it is a pure read; otherwise it
        /// returns value whether or not a write happened: stored "A" and value "B" writes B and
        /// returns "B", stored "B" returns "B" without writing.
        /// </summary>
        public static string accessRegister(string keyName, string valueName, string value)
        {
            // keyName must be a full path beginning with a root key name such as
            // HKEY_CURRENT_USER, as Registry.GetValue expects; the cast assumes the stored value
            // is a string.
            string requiredValue = (string)Registry.GetValue(keyName, valueName, "NotSet");

            if(value == null) {
                return requiredValue;
            }

            if (!value.Equals(requiredValue)) {
                Registry.SetValue(keyName, valueName, value);
                return value;
            }
            return requiredValue;
        }
        /// <summary>
        /// path must start with a backslash, since it is appended to \\machineName: "\root\CIMV2"
        /// on machine HOST gives \\HOST\root\CIMV2. Connect runs here, so a connection failure
        /// throws from this method rather than on the first query.
        /// </summary>
        public static ManagementScope PrepareScope(string machineName, ConnectionOptions options, string path)
        {
            ManagementScope scope = new ManagementScope();
            scope.Path = new ManagementPath(@"\\" + machineName + path);
            scope.Options = options;
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// Returns COM port names such as "COM3" for matching USB serial adapters. Only entities
        /// with ConfigManagerErrorCode 0 are queried, so devices reporting a driver problem are
        /// left out; the list is empty when nothing matches.
        /// </summary>
        public static List<string> getSerialPorts()
        {
            List<string> ports = new List<string>();
            ConnectionOptions options = PrepareOptions();
            ManagementScope scope = PrepareScope(Environment.MachineName, options, "\\root\\CIMV2");

            // Create a query for Serial PnP devices using stock class
            ObjectQuery query =
                new ObjectQuery(
                    "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            // Run the query
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(scope, query);

            using (searcher) {
                string uartName = null;
                foreach (ManagementObject obj in searcher.Get()) {
                    if (obj != null) {
                        // Some entities have no Caption, so it is null-checked before use.
                        object captionObj = obj["Caption"];
                        if (captionObj != null) {
                            uartName = captionObj.ToString();
                            // Only entities whose caption contains "(COM" are treated as serial
                            // ports; the port name is cut from that text.
                            if (uartName.Contains("(COM")) {
                                string device_id = obj["deviceid"].ToString();
                                // Accepts exactly two vendor/product ID pairs found in the device
                                // ID; other serial devices are not listed.
                                if (device_id.Contains("VID_10C4") && device_id.Contains("PID_EA60")) {
                                    // Takes the text from the last "(COM" and strips both
                                    // parentheses: caption "USB Serial (COM7)" gives "(COM7)" and
                                    // then "COM7".
                                    string comPort = uartName.Substring(uartName.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                    ports.Add(comPort);
                                } else if (device_id.Contains("VID_0483") && device_id.Contains("PID_5740")) {
                                    string comPort = uartName.Substring(uartName.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                    ports.Add(comPort);
                                }
                            }
                        }
                    }
                }
            }
            searcher.Dispose();

            return ports;
        }

        /// <summary>
        /// Same WMI query as getSerialPorts, but picks adapters by the text "CP210" in the caption
        /// instead of by USB IDs.
        /// </summary>
        public static List<string> getSerialPorts_old()
        {
            List<string> ports = new List<string>();

            ConnectionOptions options = PrepareOptions();
            ManagementScope scope = PrepareScope(Environment.MachineName, options, "\\root\\CIMV2");

            // Create a query for Serial PnP devices using stock class
            ObjectQuery query =
                new ObjectQuery(
                    "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

            // Run the query
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher(scope, query);

            using (searcher) {
                string uartName = null;
                foreach (ManagementObject obj in searcher.Get()) {
                    if (obj != null) {
                        object captionObj = obj["Caption"];
                        if (captionObj != null) {
                            uartName = captionObj.ToString();
                            if (uartName.Contains("(COM")) {
                                if (uartName.Contains("CP210")) {
                                    string uartId = uartName.Substring(uartName.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                    ports.Add(uartId);
                                }
                            }
                        }
                    }
                }
            }

            return ports;
        }

        /// <summary>
        /// Indexes 0 to 3 map to unit names and 4 or above gives "Unknow unit"; getStrUnit uses the
        /// same order.
        /// </summary>
        public static string getUnitStr(int unit)
        {
            string[] unitList = { "N.m", "in.lb", "ft.lb", "kg.cm", "Unknow unit" };

            if (unit < 4)
                return unitList[unit];

            return unitList[4];
        }

        /// <summary>
        /// Reverse of getUnitStr by case-insensitive prefix match, returning the first matching
        /// index or -1. "ft" gives 2, "IN" gives 1, "unk" gives 4, and an empty string matches
        /// index 0.
        /// </summary>
        public static int getStrUnit(string uStr)
        {
            List<string> unitList = new List<string>() { "N.m", "in.lb", "ft.lb", "kg.cm", "Unknow unit" };

            int uidx = unitList.FindIndex(x => x.ToUpper().StartsWith(uStr.ToUpper()));
            return uidx;
        }

        /// <summary>
        /// fp 0 to 5 gives that many decimal places (3 gives "0.000"); 6 or more falls back to two
        /// places.
        /// </summary>
        public static string getFixFormat(int fp)
        {
            string[] fpStr = { "0", "0.0", "0.00", "0.000", "0.0000", "0.00000" };
            if (fp < 6)
                return fpStr[fp];

            return fpStr[2];
        }

        /// <summary>
        /// Converts an integer torque between unit indexes 0 to 3 (getUnitStr order) with
        /// fixed-point ratios and rounds the result half up. The value is scaled by 10 first so
        /// that one extra digit survives as a rounding digit, and the math runs in long because
        /// torque*10 times a seven- or eight-digit factor soon passes int range. Equal units return
        /// torque as is; an unlisted pair passes through *10 and /10 unchanged.
        /// </summary>
        public static int torqConvert(int torque, int fromUnit, int toUnit)
        {
            long torq = torque;
            if (fromUnit == toUnit) {
                return torque;
            }

            torq *= 10;
            if (fromUnit == 0) {  //N.m
                if (toUnit == 1) { // In.lb
                    torq = torq * 885075 / 1000000;
                } else if (toUnit == 2) {  // Ft.lb
                    torq = torq * 737562 / 1000000;
                } else if (toUnit == 3) { // kg.cm
                    torq = torq * 10197162 / 10000000;
                }
            } else if (fromUnit == 1) {  //In.lb
                if (toUnit == 2) { // Ft.lb
                    torq = torq * 833333 / 1000000;
                } else if (toUnit == 3) { // kg.cm
                    torq = torq * 1152125 / 1000000;
                } else if (toUnit == 0) {  // N.m
                    torq = torq * 112985 / 100000;
                }
            } else if (fromUnit == 2) {  //Ft.lb
                if (toUnit == 3) { // kg.cm
                    torq = torq * 1382550 / 1000000;
                } else if (toUnit == 0) { // N.m
                    torq = torq * 1355818 / 1000000;
                } else if (toUnit == 1) { // In.lb
                    torq = torq * 1200000 / 1000000;
                }
            } else if (fromUnit == 3) { // kg.cm
                if (toUnit == 0) { // N.m
                    torq = torq * 9806649 / 10000000;
                } else if (toUnit == 1) { // In.lb
                    torq = torq * 867962 / 1000000;
                } else if (toUnit == 2) { // Ft.lb
                    torq = torq * 723301 / 1000000;
                }
            }
            // The last digit decides rounding. Example: torque 100 from 0 to 1 gives
            // 1000*885075/1000000 = 885, mods 5, so 88 becomes 89. For negative values mods is
            // zero or negative, so they are truncated toward zero: -885 gives -88.
            int mods = (int)torq % 10;
            torq /= 10;
            if (mods > 4)
                torq++;

            return (int)torq;
        }

        /// <summary>
        /// Floating-point variant that also allows target unit 4 but not source unit 4; an unlisted
        /// pair keeps the value and only rounds it, while equal units return it unrounded. nD
        /// shifts the rounding precision by the conversion's scale: a factor near 8 or more removes
        /// one decimal, one near 0.1 adds one, and one near 0.01 adds two.
        /// </summary>
        public static float torqConvertF(float torque, uint fromUnit, uint toUnit, int decimals)
        {
            double torq = torque;

            if (fromUnit == toUnit) {
                return torque;
            }

            int nD = 0;
            if (fromUnit == 0u) {  //N.m
                if (toUnit == 1u) { // In.lb
                    torq *= 885075d / 100000d;
                    nD = -1;
                } else if (toUnit == 2u) {  // Ft.lb
                    torq *= 737562148d / 1000000000d;
                } else if (toUnit == 3u) { // kg.cm
                    torq *= 10197162d / 1000000d;
                    nD = -1;
                } else if (toUnit == 4u) { // kg.m
                    torq *= 10197162d / 100000000d;
                    nD = 1;
                }
            } else if (fromUnit == 1u) {  //In.lb
                if (toUnit == 2u) { // Ft.lb
                    torq *= 0.0833333d;
                    nD = 1;
                } else if (toUnit == 3u) { // kg.cm
                    torq *= 1152125d / 1000000d;
                } else if (toUnit == 4u) { // kg.m
                    torq *= 1152125d / 100000000d;
                    nD = 2;
                } else if (toUnit == 0u) {  // N.m
                    nD = 1;
                    torq *= 1129848d / 10000000d;
                }
            } else if (fromUnit == 2u) {  //Ft.lb
                if (toUnit == 3u) { // kg.cm
                    torq *= 138254954d / 10000000d;
                    nD = -1;
                } else if (toUnit == 4u) { // kg.m
                    torq *= 138254954d / 100000000d;
                    nD = 1;
                } else if (toUnit == 0u) { // N.m
                    torq *= 135581795d / 100000000d;
                } else if (toUnit == 1u) { // In.lb
                    torq *= 12d;
                    nD = -1;
                }
            } else if (fromUnit == 3u) { // kg.cm
                if (toUnit == 0u) { // N.m
                    torq *= 9806649d / 100000000d;
                    nD = 1;
                } else if (toUnit == 1u) { // In.lb
                    torq *= 867962d / 1000000d;
                } else if (toUnit == 2u) { // Ft.lb
                    torq *= 723301d / 10000000;
                    nD = 1;
                } else if (toUnit == 4u) {// kg.m
                    torq *= 1d / 100d;
                    nD = 2;
                }
            }
            decimals += nD;
            if (decimals < 0) {
                decimals = 0;
            }
            // Math.Round with a digit count uses round-half-to-even by default. Example: 10 from 0
            // to 1 with decimals 2 gives 10*8.85075 = 88.5075, decimals 2-1 = 1, result 88.5.
            return (float)Math.Round(torq, decimals);
        }

        /// <summary>
        /// Names follow the SMODE enum order 0 to 5; 6 or above gives "unKnown".
        /// </summary>
        public static string getMode(int mode)
        {
            string[] modeList = { "Peak", "Track", "1st Peak", "Angle", "One Step", "QC" };
            if (mode < 6)
                return modeList[mode];

            return "unKnown";
        }

        /// <summary>
        /// The compiler fills the three optional parameters at each call site, so callers pass only
        /// message; the box shows caller::line/file, with the file cut to its name, and then the
        /// message.
        /// </summary>
        public static void showMSG(string message, [CallerMemberName] string caller = "",
                 [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            file = Path.GetFileName(file);
            MessageBox.Show($"{caller}::{line}/{file}\n {message}");
        }

        /// <summary>
        /// Current UI language code; starts as zh-TW and is replaced by setDefLangUnit.
        /// </summary>
        public static string defLang = "zh-TW";

        // system default Language
        public static string setDefLangUnit(bool set, string nuLang)
        {
            // set true stores nuLang as the per-user LANG value, deleting it when nuLang is blank,
            // and copies nuLang (even blank) into defLang; set false derives defLang from the
            // stored value or the installed UI culture. Returns nuLang when writing, else the
            // stored value read on entry, which may be null. This full path and the relative name
            // given to CreateSubKey name the same key.
            string key = "HKEY_CURRENT_USER\\" + APP.appName;
            string valueName = "LANG";
            string curLang = (string)Registry.GetValue(key, valueName, null);
            if (set) {
                string resKeyName = APP.appName;
                // CreateSubKey opens the key for writing, creating it on the first run.
                using (RegistryKey userRoot = Registry.CurrentUser.CreateSubKey(resKeyName)) {
                    if (string.IsNullOrWhiteSpace(nuLang)) {
                        // false keeps DeleteValue from throwing when LANG does not exist.
                        userRoot.DeleteValue(valueName, false);
                    } else {
                        userRoot.SetValue(valueName, nuLang);
                    }
                }
                //赋值
                defLang = curLang = nuLang;
            } else { 
                // A stored choice wins over the system culture.
                if (curLang != null) {
                    defLang = curLang;
                } else {
                    CultureInfo ci = CultureInfo.InstalledUICulture;
                    // _lang holds locale codes read from the language workbook by ML.load.
                    if (ML._lang.ContainsKey(ci.Name)) {
                        defLang = ci.Name;
                    } else {
                        // Culture names missing from the workbook fall back here: Chinese
                        // Traditional-script and regional variants to zh-TW, Simplified to zh-CN,
                        // Russian to ru, everything else to en-US.
                        switch (ci.Name) {
                            case "zh-Hant":
                            case "zh":
                            case "zh-TW":
                            case "zh-TW_pronun":
                            case "zh-TW_radstr":
                            case "zh-HK":
                            case "zh-HK_radstr":
                            case "zh-MO":
                            case "zh-MO_radstr":
                            case "zh-MO_stoke":
                            case "zh-SG":
                            case "zh-SG_stoke":
                                defLang = "zh-TW";
                                break;
                            case "zh-Hans":
                            case "zh-CN":
                            case "zh-CN_stoke":
                                defLang = "zh-CN";
                                break;
                            case "ru":
                            case "ru-mo":
                                defLang = "ru";
                                break;
                            default:
                                defLang = "en-US";
                                break;
                        }
                    }
                }
            }

            return curLang;
        }
    }
}
