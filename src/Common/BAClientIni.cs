/*
 * Holds client display and proxy settings in the public fields of one shared BAClientIni and maps
 * each field to an ini key through Setting<T> objects kept in an ordered dictionary with lowercase
 * keys. Values arrive in two ways. ApplyConfiguration sends a single key/value pair through the
 * matching Setting's parser, while LoadSettingsFromIni reads a whole text stream and assigns a
 * fixed set of keys directly to fields. GetConfigLines walks the same dictionary to produce ini
 * text, so dictionary order sets output order. Proxy passwords stay decrypted in the fields and
 * are encrypted only when composed for output.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace TCIntegratorCommHelper.Common
{
    /// <summary>
    /// Reaches one field through getter and setter delegates and stores no value itself. Reading
    /// Value always returns the bound field as it is at that moment, and SetValue writes to it. The
    /// parser turns ini text into T, and the composer turns T back into text.
    /// </summary>
    public class Setting<T> : ISetting
    {
        private Func<T> getter;
        private Action<T> setter;
        private Converter<string, T> parser;
        private Converter<T, string> composer;

        private Setting() { }
        public Setting(
            string configSection,
            string key,
            Func<T> getter,
            Action<T> setter,
            Converter<string, T> parser,
            Converter<T, string> composer)
        {
            this.ConfigSection = configSection;
            this.Key = key;
            this.getter = getter;
            this.setter = setter;
            this.parser = parser;
            this.composer = composer;
        }

        public string ConfigSection { get; }
        public string Key { get; }

        public T Value
        {
            get
            {
                return getter();
            }
            set
            {
                setter(value);
            }
        }

        /// <summary>
        /// Example: for the Setting&lt;int&gt; bound to HTTPProxyPort with ParseInt32Value,
        /// SetValue("8080") stores 8080 in the field, while SetValue("x") stores 0.
        /// </summary>
        public void SetValue(string stringValue)
        {
            Value = parser(stringValue);
        }

        /// <summary>
        /// Produces an ini line such as "DisableUDPP2P=1" for a true bool. For the password
        /// settings the composer encrypts, so the line holds the encrypted form.
        /// </summary>
        public override string ToString()
        {
            return Key + '=' + composer(Value);
        }
    }

    public sealed class BAClientIni
    {
        /// <summary>
        /// Created once during type initialization; Instance hands back this same object on every
        /// call.
        /// </summary>
        private static readonly BAClientIni instance = new BAClientIni();
        public static BAClientIni Instance { get { return instance; } }
        public bool DisableShowRemoteCursor;
        public int DefaultColorMode;
        public bool DisableUDPP2P;
        public bool ShowSwitchToFullscreenPopup;
        public bool SaveAgentColorSettings;
        public bool StrictCertificateRevocationEnabled;
        public bool UseSameConfigForHTTPS;
        public string HTTPProxy;
        public int HTTPProxyPort;
        public bool HTTPProxyAuth;
        public int HTTPProxyAuthMethod;
        public string HTTPProxyUsername;
        public string HTTPProxyPass;
        public string HTTPSProxy;
        public int HTTPSProxyPort;
        public bool HTTPSProxyAuth;
        public int HTTPSProxyAuthMethod;
        public string HTTPSProxyUsername;
        public string HTTPSProxyPass;
        public string SOCKSProxy;
        public int SOCKSProxyPort;
        public int SOCKSProxyVersion;
        public bool SOCKSProxyAuth;
        public string SOCKSProxyUsername;
        public string SOCKSProxyPass;
        /// <summary>
        /// Keys are the lowercased ini names, so ApplyConfiguration can match regardless of case.
        /// Values are Setting&lt;T&gt; objects read back through ISetting, and insertion order
        /// drives the order of GetConfigLines.
        /// </summary>
        private OrderedDictionary settings;

        /// <summary>
        /// Shared by the decrypt and encrypt converters and by LoadSettingsFromIni, so every
        /// password read and write goes through SafePasswd with this same key.
        /// </summary>
        private const string PROXY_REG_ENCRYPT_PASSWD = "PROXY_ENCRYPTION_KEY_PLACEHOLDER";

        public BAClientIni()
        {
            // Used for plain string settings, where the ini text is the value itself.
            Converter<string, string> passthru = (x) => x;
            // Passwords are held decrypted and written encrypted, in the ini file's form.
            Converter<string, string> decrypt = (x) => DecryptProxyPass(x, PROXY_REG_ENCRYPT_PASSWD);
            // Null or empty passwords are written unchanged instead of being handed to SafePasswd.
            Converter<string, string> encrypt = (x) => String.IsNullOrEmpty(x) ? x : SafePasswd.EncryptPassword(PROXY_REG_ENCRYPT_PASSWD, x);
            // StrictCertificateRevocationEnabled has no entry here. ApplyConfiguration therefore
            // returns false for it, GetConfigLines never writes it, and only LoadSettingsFromIni
            // sets it. The Settings section holds five entries and the Proxy section nineteen.
            settings = new OrderedDictionary
            {
                { "disableshowremotecursor", new Setting<bool>("Settings", "DisableShowRemoteCursor", () => DisableShowRemoteCursor, (val) => DisableShowRemoteCursor = val, ParseBoolValue, ToString) },
                { "defaultcolormode", new Setting<int>("Settings", "DefaultColorMode", () => DefaultColorMode, (val) => DefaultColorMode = val, ParseInt32Value, ToString) },
                { "disableudpp2p", new Setting<bool>("Settings", "DisableUDPP2P", () => DisableUDPP2P, (val) => DisableUDPP2P = val, ParseBoolValue, ToString) },
                { "showswitchtofullscreenpopup", new Setting<bool>("Settings", "ShowSwitchToFullscreenPopup", () => ShowSwitchToFullscreenPopup, (val) => ShowSwitchToFullscreenPopup = val, ParseBoolValue, ToString) },
                { "saveagentcolorsettings", new Setting<bool>("Settings", "SaveAgentColorSettings", () => SaveAgentColorSettings, (val) => SaveAgentColorSettings = val, ParseBoolValue, ToString) },
                { "usesameconfigforhttps", new Setting<bool>("Proxy", "UseSameConfigForHTTPS", () => UseSameConfigForHTTPS, (val) => UseSameConfigForHTTPS = val, ParseBoolValue, ToString) },

                { "httpproxy", new Setting<string>("Proxy", "HTTPProxy", () => HTTPProxy, (val) => HTTPProxy = val, passthru, passthru) },
                { "httpproxyport", new Setting<int>("Proxy", "HTTPProxyPort", () => HTTPProxyPort, (val) => HTTPProxyPort = val, ParseInt32Value, ToString) },
                { "httpproxyauth", new Setting<bool>("Proxy", "HTTPProxyAuth", () => HTTPProxyAuth, (val) => HTTPProxyAuth = val, ParseBoolValue, ToString) },
                { "httpproxyauthmethod", new Setting<int>("Proxy", "HTTPProxyAuthMethod", () => HTTPProxyAuthMethod, (val) => HTTPProxyAuthMethod = val, ParseInt32Value, ToString) },
                { "httpproxyusername", new Setting<string>("Proxy", "HTTPProxyUsername", () => HTTPProxyUsername, (val) => HTTPProxyUsername = val, passthru, passthru) },
                { "httpproxypass", new Setting<string>("Proxy", "HTTPProxyPass", () => HTTPProxyPass, (val) => HTTPProxyPass = val, decrypt, encrypt) },
                { "httpsproxy", new Setting<string>("Proxy", "HTTPSProxy", () => HTTPSProxy, (val) => HTTPSProxy = val, passthru, passthru) },
                { "httpsproxyport", new Setting<int>("Proxy", "HTTPSProxyPort", () => HTTPSProxyPort, (val) => HTTPSProxyPort = val, ParseInt32Value, ToString) },
                { "httpsproxyauth", new Setting<bool>("Proxy", "HTTPSProxyAuth", () => HTTPSProxyAuth, (val) => HTTPSProxyAuth = val, ParseBoolValue, ToString) },
                { "httpsproxyauthmethod", new Setting<int>("Proxy", "HTTPSProxyAuthMethod", () => HTTPSProxyAuthMethod, (val) => HTTPSProxyAuthMethod = val, ParseInt32Value, ToString) },
                { "httpsproxyusername", new Setting<string>("Proxy", "HTTPSProxyUsername", () => HTTPSProxyUsername, (val) => HTTPSProxyUsername = val, passthru, passthru) },
                { "httpsproxypass", new Setting<string>("Proxy", "HTTPSProxyPass", () => HTTPSProxyPass, (val) => HTTPSProxyPass = val, decrypt, encrypt) },
                { "socksproxy", new Setting<string>("Proxy", "SOCKSProxy", () => SOCKSProxy, (val) => SOCKSProxy = val, passthru, passthru) },
                { "socksproxyport", new Setting<int>("Proxy", "SOCKSProxyPort", () => SOCKSProxyPort, (val) => SOCKSProxyPort = val, ParseInt32Value, ToString) },
                { "socksproxyversion", new Setting<int>("Proxy", "SOCKSProxyVersion", () => SOCKSProxyVersion, (val) => SOCKSProxyVersion = val, ParseInt32Value, ToString) },
                { "socksproxyauth", new Setting<bool>("Proxy", "SOCKSProxyAuth", () => SOCKSProxyAuth, (val) => SOCKSProxyAuth = val, ParseBoolValue, ToString) },
                { "socksproxyusername", new Setting<string>("Proxy", "SOCKSProxyUsername", () => SOCKSProxyUsername, (val) => SOCKSProxyUsername = val, passthru, passthru) },
                { "socksproxypass", new Setting<string>("Proxy", "SOCKSProxyPass", () => SOCKSProxyPass, (val) => SOCKSProxyPass = val, decrypt, encrypt) },
            };
        }

        public static string IniFileName
        {
            get { return @"MSPAClient.ini"; }
        }

        public static string IniFileDirName
        {
            get { return @"MSP Anywhere Console"; }
        }

        /// <summary>
        /// Builds the file path under the given base directory. A null argument makes Path.Combine
        /// throw, and the catch turns any such exception into null.
        /// </summary>
        public static string GetIniFilePath(string localApplicationDataPath)
        {
            try
            {
                return Path.Combine(localApplicationDataPath, IniFileDirName, IniFileName);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the exact text "1" is true; "0", "true", an empty string and null all give false.
        /// </summary>
        public static bool ParseBoolValue(string value)
        {
            return value == "1";
        }

        /// <summary>
        /// Null converts to 0 without throwing. Non-numeric or out-of-range text such as "abc" or
        /// "99999999999" throws inside Convert and becomes 0, so 0 is returned both for a real zero
        /// and for a failure.
        /// </summary>
        public static int ParseInt32Value(string value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns null both for empty input and when SafePasswd reports failure, so a caller
        /// cannot tell a missing password from one that failed to decrypt.
        /// </summary>
        public static string DecryptProxyPass(string encryptedProxyPass, string passKey)
        {
            string pass = null;
            if (!String.IsNullOrEmpty(encryptedProxyPass) && SafePasswd.DecryptPassword(passKey, encryptedProxyPass, ref pass))
            {
                return pass;
            }

            return null;
        }

        /// <summary>
        /// Writes bools as "1" or "0", the form ParseBoolValue reads back.
        /// </summary>
        public static string ToString(bool value)
        {
            return value ? "1" : "0";
        }

        public static string ToString(int value)
        {
            return value.ToString();
        }

        /// <summary>
        /// Splits on every '=', so only lines with exactly one '=' succeed. "HTTPProxyPort = 8080"
        /// gives key "HTTPProxyPort" and value "8080", while "a=b=c" splits into three parts and
        /// returns false. Blank lines and headers such as "[Proxy]" also return false and leave key
        /// and value untouched.
        /// </summary>
        public static bool ParseLine(string line, ref string key, ref string value)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                string[] split = line.Split('=');
                if (split.Length == 2)
                {
                    key = split[0].Trim();
                    value = split[1].Trim();
                    return true;
                }
            }
            return false;
        }

        public bool ApplyConfiguration(string key, string value)
        {
            // Lowercasing matches the dictionary keys, so "HTTPProxyPort" and "httpproxyport" find
            // the same Setting. OrderedDictionary returns null for an unknown key, which leads to
            // the false result below.
            var setting = (ISetting)settings[key.ToLower()];
            if (setting != null) {
                setting.SetValue(value);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares keys case-sensitively against a fixed list and assigns fields directly, without
        /// going through the settings dictionary. Unrecognized keys and lines rejected by ParseLine
        /// are skipped, and a later line for the same key overwrites an earlier one. Reading stops
        /// when ReadLine returns null, and the caller owns and disposes the reader.
        /// </summary>
        public void LoadSettingsFromIni(TextReader configurationReader)
        {
            BALog.Log("LoadProxySettings - Called..");

            string line;
            while ((line = configurationReader.ReadLine()) != null)
            {
                string key = null, value = null;
                if (ParseLine(line, ref key, ref value))
                {
                    if (key == "HTTPSProxy")
                    {
                        HTTPSProxy = value;
                    }
                    else if (key == "HTTPSProxyPort")
                    {
                        HTTPSProxyPort = ParseInt32Value(value);
                    }
                    else if (key == "HTTPSProxyUsername")
                    {
                        HTTPSProxyUsername = value;
                    }
                    else if (key == "HTTPSProxyPassword")
                    {
                        // An empty value and a failed decryption both leave the field null, and
                        // both take the error branch of the log.
                        HTTPSProxyPass = DecryptProxyPass(value, PROXY_REG_ENCRYPT_PASSWD);
                        if (!String.IsNullOrEmpty(HTTPSProxyPass))
                        {
                            BALog.Log("Password for https proxy retrieved successfully...");
                        }
                        else
                        {
                            BALog.Log("Error: failed to retrieve proxy password for https...");
                        }
                    }
                    else if (key == "HTTPProxy")
                    {
                        HTTPProxy = value;
                    }
                    else if (key == "HTTPProxyPort")
                    {
                        HTTPProxyPort = ParseInt32Value(value);
                    }
                    else if (key == "HTTPProxyUsername")
                    {
                        HTTPProxyUsername = value;
                    }
                    else if (key == "HTTPProxyPassword")
                    {
                        HTTPProxyPass = DecryptProxyPass(value, PROXY_REG_ENCRYPT_PASSWD);
                        if (!String.IsNullOrEmpty(HTTPProxyPass))
                        {
                            BALog.Log("Password for http proxy retrieved successfully...");
                        }
                        else
                        {
                            BALog.Log("Error: failed to retrieve proxy password for http...");
                        }
                    }
                    else if (key == "StrictCertificateRevocationEnabled")
                    {
                        // Any value other than "1", including "true", sets this to false.
                        StrictCertificateRevocationEnabled = ParseBoolValue(value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without reading when the file is absent. Otherwise the using block
        /// disposes the reader once LoadSettingsFromIni finishes, even if it throws.
        /// </summary>
        public bool LoadConfigurationFromFile(string iniFilePath)
        {
            if (!File.Exists(iniFilePath))
            {
                BALog.Log("File Not found!!");
                return false;
            }

            using (StreamReader iniReader = new StreamReader(iniFilePath))
            {
                LoadSettingsFromIni(iniReader);
            }

            return true;
        }

        /// <summary>
        /// Groups settings by section in first-seen order, then emits each section as a "[Section]"
        /// header followed by its "Key=value" lines. Passwords are written encrypted.
        /// </summary>
        public List<string> GetConfigLines()
        {
            // Maps each section name to its list of lines. OrderedDictionary returns null for a
            // section not yet seen, and that null triggers creation of the section's list.
            var sections = new OrderedDictionary();
            foreach (ISetting setting in settings.Values)
            {
                var sectionName = setting.ConfigSection;
                var lines = (List<string>)sections[sectionName];
                if (lines == null)
                {
                    sections[sectionName] = lines = new List<string>();
                }
                // Each Setting's ToString reads the current field value, so the output reflects
                // the fields at the moment of the call.
                lines.Add(setting.ToString());
            }

            var lineList = new List<string>();
            foreach (DictionaryEntry section in sections)
            {
                lineList.Add('[' + section.Key.ToString() + ']');
                foreach (string line in (List<string>)section.Value)
                {
                    lineList.Add(line);
                }
            }

            // With the present dictionary this yields 26 lines: "[Settings]", five Settings lines,
            // "[Proxy]" and nineteen Proxy lines.
            return lineList;
        }
    }
}
