using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Remembers the temporary files it is given and deletes those that exist when executed.
    /// </summary>
    public class RemoveTemporaryFilesCommand: Command, ValueConsumer<string> {
        public void SetValue(string value) {
            lock(m_files) {
                m_files.Add(value);
            }
        }
        public void Execute(NameValueCollection data, Report report) {
            lock(m_files) {
                foreach(string file in m_files) {
                    if(File.Exists(file)) {
                        File.Delete(file);
                    }
                }
            }
        }
        private List<string> m_files = new List<string>();
    }
}
