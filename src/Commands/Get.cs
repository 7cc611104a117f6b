/*
 * Describes each browser by a fixed HKLM key and value name. GetVersion opens the key on every
 * call and returns the value only if it is a string, so a missing key, a missing value or a value
 * of another type all give null.
 */
using Microsoft.Win32;

namespace WindowsInstaller.Commands.Get {
    /// <summary>
    /// A browser whose version stands in a value of the HKLM key its installer writes.
    /// </summary>
    internal abstract class RegistryBrowserInfo : BrowserInfo {
        protected RegistryBrowserInfo(string type, string keyName, string valueName) {
            m_type = type;
            m_keyName = keyName;
            m_valueName = valueName;
        }
        public string GetBrowserType() {
            return m_type;
        }
        public string GetVersion() {
            using(RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyName)) {
                return key == null ? null : key.GetValue(m_valueName) as string;
            }
        }
        private string m_type;
        private string m_keyName;
        private string m_valueName;
    }
    /// <summary>
    /// Each subclass only fixes the type name, the key path and the value name handed to the base.
    /// </summary>
    internal class Chrome : RegistryBrowserInfo {
        public Chrome()
            : base("chrome", "SOFTWARE\\Google\\Update\\Clients\\{8A69D345-D564-463c-AFF1-A69D9E530F96}", "pv") {
        }
    }
    internal class InternetExplorer : RegistryBrowserInfo {
        public InternetExplorer()
            : base("ie", "SOFTWARE\\Microsoft\\Internet Explorer", "svcVersion") {
        }
    }
    internal class Firefox : RegistryBrowserInfo {
        public Firefox()
            : base("firefox", "SOFTWARE\\Mozilla\\Mozilla Firefox", "CurrentVersion") {
        }
    }
}
