/*
 * Asks each registered BrowserInfo for its version, in the order they were added, and completes
 * the report with the joined pairs. Browsers whose version is null or empty are left out, so with
 * none installed the report gets an empty string.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Reports each installed browser as 'type=version', the pairs joined with '&amp;'.
    /// </summary>
    internal class GetBrowsersCommand : Command {
        public void AddBrowserInfo(BrowserInfo browserInfo) {
            if(browserInfo == null) {
                throw new ArgumentNullException("browserInfo");
            }
            m_browsers.Add(browserInfo);
        }
        public void Execute(NameValueCollection data, Report report) {
            var installed = new List<string>();
            foreach(BrowserInfo browser in m_browsers) {
                string version = browser.GetVersion();
                if(version != null && version.Length > 0) {
                    // Only the version is URL-encoded; the type goes in as given, giving for
                    // example 'ie=11.0'.
                    installed.Add(browser.GetBrowserType() + "=" + HttpUtility.UrlEncode(version));
                }
            }
            report.Completed(string.Join("&", installed));
        }
        private List<BrowserInfo> m_browsers = new List<BrowserInfo>();
    }
}
