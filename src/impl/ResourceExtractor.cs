/*
 * Copies a resource embedded in the running assembly to a file, doing nothing when the file
 * already exists, so an existing file is never replaced.
 */
using System;
using System.IO;
using System.Reflection;

namespace WindowsInstaller.impl {
    public static class ResourceExtractor {
        public static void ExtractResourceToFile(string resourceName, string filename) {
            if(!File.Exists(filename)) {
                Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                // An unknown resource name gives a null stream, which becomes an exception before
                // any file is created.
                if(s == null) {
                    throw new Exception("Invalid resource");
                }
                using(s)
                using(FileStream fout = new FileStream(filename, FileMode.Create)) {
                    byte[] b = new byte[s.Length];
                    s.Read(b, 0, b.Length);
                    fout.Write(b, 0, b.Length);
                }

            }
        }
    }
}
