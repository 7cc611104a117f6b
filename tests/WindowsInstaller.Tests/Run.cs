/*
 * Sets up and drives one run of the program for a test. The constructor fills a fresh folder with
 * package, config and registry files. Start launches start.sh in its own session and passes that
 * folder, TMPDIR and the service's steps through the environment. Requests, Product, TempFiles,
 * WaitFor and Until poll the files the run writes there, and ShownWindows, Close and Shell work on
 * the X display through command-line tools and libX11. Start must come before Exited or Dispose,
 * which kills the whole process group and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WindowsInstaller.Tests {
    // One start of the program as the README's start command does it (start.sh, with the stand-ins
    // of stubs/), in a folder of its own; the service's steps are given by the test.
    internal sealed class Run : IDisposable {
        public const string Service = "http://service.installer.example";
        public const string UpgradeCode = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";
        public const string ProductCode = "{11111111-2222-3333-4444-555555555555}";
        /// <summary>
        /// The query for install-style pages; both addresses are files the constructor writes under
        /// files/.
        /// </summary>
        public const string Package = "&installerUrl=" + Service + "/files/product.msi&configTemplateUrl=" + Service + "/files/config.xml";
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// A new GUID for each run keeps the folders of different runs apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
        Process m_process;

        public Run() {
            Directory.CreateDirectory(Path.Combine(Dir, "files"));
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            Shell("cp", "-r", Root + "/stubs/registry", Dir + "/registry");
            // The package is a text file with a ProductCode line and an UpgradeCode line.
            File.WriteAllText(Path.Combine(Dir, "files", "product.msi"), "ProductCode=" + ProductCode + "\nUpgradeCode=" + UpgradeCode + "\n");
            // This INSTALLDIR is what the install test expects to find on the recorded command
            // line.
            File.WriteAllText(Path.Combine(Dir, "files", "config.xml"), "<config>\n  <parameter name=\"INSTALLDIR\">C:\\Product</parameter>\n</config>\n");
        }

        static string FindRoot(string dir) {
            // TrimEnd drops the trailing separator BaseDirectory carries, so each call climbs one
            // real level; if no folder up to the root holds start.sh, the walk ends in an
            // exception.
            return File.Exists(Path.Combine(dir, "start.sh")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        public static string Page(string command, string parameters = "") {
            // Parameters must start with '&'. For example, Page("hide") gives Service +
            // "/page?x=1&command=hide&callbackUrl=" + Service + "/callback&reportUrl=" + Service +
            // "/report".
            return Service + "/page?x=1&command=" + command + "&callbackUrl=" + Service + "/callback&reportUrl=" + Service + "/report" + parameters;
        }

        public static string Callback(string action, string report) {
            // A pattern for WaitFor in which '*' matches any pid; Callback("install", "started")
            // matches "/callback?pid=42&agentId=…&action=install&event=started".
            return "/callback?pid=" + "*&agentId=6f1c0c52-8a3e-4d2b-9c71-3b5e2a7d9f10&action=" + action + "&event=" + report;
        }

        public void SetRegistry(string key, string name, string value) {
            // The key is lowercased and '\' becomes '/', so "SOFTWARE\\A\\B" maps to
            // registry/LocalMachine/software/a/b.
            string folder = Path.Combine(Dir, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            // The file is overwritten, so a key holds only the last value set; name and value are
            // written without escaping.
            File.WriteAllText(Path.Combine(folder, "values.xml"),
                "<values>\n<value name=\"" + name + "\"\ntype=\"string\">" + value + "</value>\n</values>\n");
        }

        public void Start(string steps, params string[] args) {
            // setsid starts a new session whose id is this process's pid, which lets Dispose kill
            // everything beneath it. The inner exec replaces the shell with one running start.sh
            // ("$0") with args ("$@"), and all output goes to program.log.
            var info = new ProcessStartInfo("setsid", "sh -c 'exec sh \"$0\" \"$@\" > \"$RUN_DIR/program.log\" 2>&1' " +
                Root + "/start.sh " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.EnvironmentVariables["RUN_DIR"] = Dir;
            info.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
            // The service receives the files folder, followed by the test's steps.
            info.EnvironmentVariables["SERVICE_ARGS"] = "--files " + Path.Combine(Dir, "files") + " " + steps;
            m_process = Process.Start(info);
        }

        public string Requests {
            get {
                string log = Path.Combine(Dir, "requests.log");
                // Empty until the first request is logged.
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        public string Product {
            get {
                string file = Path.Combine(Dir, "products", ProductCode);
                // Null means the product is not installed.
                return File.Exists(file) ? File.ReadAllText(file) : null;
            }
        }

        // Waits for a request; '*' in the text stands for any characters but '&'.
        public void WaitFor(string request, int seconds = 60) {
            // Regex.Escape turns '*' into "\*", which becomes "[^&\n]*", so a wildcard stays
            // within one parameter and one log line. The match may be anywhere in the log, earlier
            // requests included.
            var pattern = new Regex(Regex.Escape(request).Replace("\\*", "[^&\\n]*"));
            Until(() => pattern.IsMatch(Requests), seconds, "request " + request + " in\n" + Requests);
        }

        public static void Until(Func<bool> condition, int seconds, string what) {
            // The condition is checked before the deadline, so zero seconds means a single check;
            // otherwise it polls every 100 ms until the assertion fails.
            DateTime deadline = DateTime.Now.AddSeconds(seconds);
            while(!condition()) {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public bool Exited(int seconds) {
            // Waits up to the given seconds and returns true if the process ended; zero only
            // checks.
            return m_process.WaitForExit(seconds * 1000);
        }

        public string[] TempFiles() {
            // Only top-level files count, so folders and their contents, such as the splash
            // folder, do not.
            return Directory.GetFiles(Path.Combine(Dir, "tmp"));
        }

        // The program's top-level windows on the display that are shown.
        public static List<string> ShownWindows() {
            // Each child of the root window is listed on an indented line that starts with its hex
            // id.
            return Regex.Matches(Shell("xwininfo", "-root", "-children"), @"^\s+(0x[0-9a-f]+)", RegexOptions.Multiline)
                .Cast<Match>().Select(m => m.Groups[1].Value)
                .Where(id => {
                    string info = Shell("xwininfo", "-id", id);
                    // Keeps windows that are viewable and wider than 100 pixels; every child of
                    // the root window is checked, whoever owns it.
                    return info.Contains("IsViewable") && int.Parse(Regex.Match(info, @"Width: (\d+)").Groups[1].Value) > 100;
                }).ToList();
        }

        public static string Shell(string program, params string[] args) {
            var info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "'" + a + "'")));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using(Process process = Process.Start(info)) {
                // Standard output is read to the end before WaitForExit, so a tool with much
                // output cannot stall on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        struct ClientMessage {
            public int Type;
            public IntPtr Serial;
            public int SendEvent;
            public IntPtr Display;
            public IntPtr Window;
            public IntPtr MessageType;
            public int Format;
            public IntPtr Protocol;
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref ClientMessage message);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

        // Closes a window as a window manager does when the user clicks its close box.
        public static void Close(string window) {
            // A null name opens the display named by the DISPLAY environment variable.
            IntPtr display = XOpenDisplay(null);
            // The window id comes from xwininfo as hex, for example "0x2a00007", and is parsed in
            // base 16; Format 32 marks the data as 32-bit words.
            var message = new ClientMessage { Type = 33, Window = (IntPtr)Convert.ToInt64(window, 16), Format = 32 };
            message.MessageType = XInternAtom(display, "WM_PROTOCOLS", false);
            message.Protocol = XInternAtom(display, "WM_DELETE_WINDOW", false);
            // With no event mask, the event goes only to the client that owns the window.
            XSendEvent(display, message.Window, false, IntPtr.Zero, ref message);
            // Closing the display flushes the queued event.
            XCloseDisplay(display);
        }

        public void Dispose() {
            // The process has usually ended already in tests that wait for an exit; otherwise the
            // whole group is killed.
            if(!m_process.HasExited) {
                // The '-' before the pid names the process group, and "--" keeps kill from reading
                // it as an option.
                Shell("kill", "-KILL", "--", "-" + m_process.Id);
                m_process.WaitForExit();
            }
            // Removes the run folder along with every log and file the run wrote.
            Shell("rm", "-rf", Dir);
        }
    }
}
