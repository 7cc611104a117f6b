/*
 * Copies every manifest resource except compiled .resources tables into the given directory,
 * naming each file after its resource, and hands each path to the consumer just after it is
 * written. An extraction that throws ends the loop, and the paths already handed on stay recorded.
 */
using System;
using System.IO;
using System.Reflection;
using WindowsInstaller.impl;

namespace WindowsInstaller {
    /// <summary>
    /// Writes the files embedded in the assembly into a directory and hands each written path on.
    /// </summary>
    internal class ExtractResourceFile {
        public ExtractResourceFile(string directory, ValueConsumer<string> extractedFiles) {
            m_directory = directory;
            m_extractedFiles = extractedFiles;
            if(m_directory == null) {
                throw new ArgumentNullException("directory");
            }
            if(m_extractedFiles == null) {
                throw new ArgumentNullException("extractedFiles");
            }
        }
        public void Execute() {
            foreach(string resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames()) {
                // Names ending in .resources are compiled resource tables, not files to extract.
                if(resourceName.EndsWith(".resources")) {
                    continue;
                }
                string fileName = Path.Combine(m_directory, resourceName);
                ResourceExtractor.ExtractResourceToFile(resourceName, fileName);
                m_extractedFiles.SetValue(fileName);
            }
        }
        private string m_directory;
        private ValueConsumer<string> m_extractedFiles;
    }
}
