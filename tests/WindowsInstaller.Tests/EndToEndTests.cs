/*
 * Drives the whole program through Run, one test per job. Each test sets the page addresses the
 * scripted service will hand out, starts the program, then polls the request log, product file,
 * window list or exit state until the expected result shows or a timeout fails the test. Several
 * Step strings can be joined into one, and tests such as the repeated uninstall rely on them being
 * served in that order. Parallel runs are off for the assembly because ShownWindows scans every
 * window on the shared display, so two programs at once would see each other's windows.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsInstaller.Tests {
    // Each job from the program's start, as a user starts it, with the service scripted per test.
    public class EndToEndTests {
        /// <summary>
        /// Names the product by its upgrade code; the leading '&amp;' lets it be appended to Page's
        /// parameters as it is.
        /// </summary>
        const string Product = "&productId=" + Run.UpgradeCode;

        /// <summary>
        /// Gives "--step &lt;page address&gt; ", and the trailing space lets calls be joined:
        /// Step("install", Run.Package) + Step("uninstall", Product) makes two steps.
        /// </summary>
        static string Step(string command, string parameters = "") {
            return "--step " + Run.Page(command, parameters) + " ";
        }

        [Fact]
        public void StartShowsTheSplashAndLoadsTheInitialPageWithoutRunningIt() {
            using(var run = new Run()) {
                // No steps are given, so the first page comes from the development address that
                // the -mode=dev start contacts, queried with the agent id and version below.
                run.Start("", "-mode=dev", "-debug");
                run.WaitFor("http://dev.service.installer.example/install.php?agentId=6f1c0c52-8a3e-4d2b-9c71-3b5e2a7d9f10&version=1.0.0.0&");
                Run.Until(() => Run.ShownWindows().Count == 1, 30, "the window");
                // The splash file lies in the one folder the program made under its TMPDIR; Single
                // fails if there are none or several.
                Assert.True(File.Exists(Directory.GetDirectories(Path.Combine(run.Dir, "tmp")).Single() + "/splash.html"));
                // The pause gives a page that was wrongly run time to call back before the log is
                // checked for callbacks.
                Thread.Sleep(1000);
                Assert.DoesNotContain("/callback?", run.Requests);
            }
        }

        [Fact]
        public void InstallReportsProgressAndRemovesItsTemporaryFiles() {
            using(var run = new Run()) {
                run.Start(Step("install", Run.Package));
                run.WaitFor(Run.Callback("install", "started"));
                // The '+' signs are URL-encoded spaces, and each '*' matches the changing percent
                // and details values.
                run.WaitFor(Run.Callback("install", "progress&percents=*&text=+Copying+new+files&details=*"));
                run.WaitFor(Run.Callback("install", "finished&result=success"));
                run.WaitFor("/report?pid=*&agentId=*&action=install&event=finished&result=success");
                // The recorded command line joins the INSTALLDIR from the config.xml that Run
                // wrote with the program's agent id.
                Assert.Contains("CommandLine=INSTALLDIR=C:\\Product AGENT_ID=6f1c0c52-8a3e-4d2b-9c71-3b5e2a7d9f10", run.Product);
                // Temporary files go after the report, so this polls rather than checking once.
                Run.Until(() => run.TempFiles().Length == 0, 10, "temporary files to go");
            }
        }

        [Fact]
        public void UpgradeInDebugModeKeepsItsTemporaryFiles() {
            using(var run = new Run()) {
                run.Start(Step("upgrade", Run.Package), "-debug=1");
                run.WaitFor(Run.Callback("upgrade", "finished&result=success"));
                Assert.Contains("UpgradeCode=" + Run.UpgradeCode, run.Product);
                // With -debug=1 the downloads stay in TMPDIR, and this run leaves exactly three
                // top-level files there.
                Assert.Equal(3, run.TempFiles().Length);
            }
        }

        [Fact]
        public void RepairHandsTheEngineTheFreshDownload() {
            using(var run = new Run()) {
                // The install comes first so the repair has a product to work on; both steps name
                // the package address, so the repair downloads it again.
                run.Start(Step("install", Run.Package) + Step("repair", Run.Package + Product));
                run.WaitFor(Run.Callback("repair", "finished&result=success"));
            }
        }

        [Fact]
        public void UninstallRemovesTheProductAndFailsForAnUnknownOne() {
            using(var run = new Run()) {
                // The second uninstall finds no product, because the first one removed the file
                // that Product reads.
                run.Start(Step("install", Run.Package) + Step("uninstall", Product) + Step("uninstall", Product));
                run.WaitFor(Run.Callback("uninstall", "progress&percents=*&text=*"));
                run.WaitFor(Run.Callback("uninstall", "finished&result=success"));
                Assert.Null(run.Product);
                // The failure reason must end in 1605, and '*' covers any text before it.
                run.WaitFor(Run.Callback("uninstall", "finished&result=failed&failReason=*1605"));
            }
        }

        [Fact]
        public void GetStateReportsTheProductsState() {
            using(var run = new Run()) {
                // getstate runs once with the product installed and once after its removal, and
                // the two callbacks differ only in the state value.
                run.Start(Step("install", Run.Package) + Step("getstate", Product) + Step("uninstall", Product) + Step("getstate", Product));
                run.WaitFor(Run.Callback("getstate", "finished&result=success&state=Default"));
                run.WaitFor(Run.Callback("getstate", "finished&result=success&state=Unknown"));
            }
        }

        [Fact]
        public void GetBrowsersReportsTheInstalledBrowsersVersions() {
            using(var run = new Run()) {
                // The program reads these registry values back, and the callback must list them in
                // this order.
                run.SetRegistry("SOFTWARE\\Google\\Update\\Clients\\{8A69D345-D564-463c-AFF1-A69D9E530F96}", "pv", "120.0.6099.71");
                run.SetRegistry("SOFTWARE\\Mozilla\\Mozilla Firefox", "CurrentVersion", "115.0 (x64 en-US)");
                run.Start(Step("getbrowsers"));
                // The trailing newline anchors the match to the end of a log line, so no further
                // parameter may follow; spaces arrive as '+'.
                run.WaitFor(Run.Callback("getbrowsers", "finished&result=success&chrome=120.0.6099.71&firefox=115.0+(x64+en-US)\n"));
            }
        }

        [Fact]
        public void CancelDuringAnInstallStopsIt() {
            using(var run = new Run()) {
                // "--step-on started" ties the cancel page to the install's started event, so it
                // arrives while the install is running.
                run.Start(Step("install", Run.Package) + "--step-on started " + Run.Page("cancel"));
                run.WaitFor(Run.Callback("cancel", "finished&result=success"));
                run.WaitFor(Run.Callback("install", "cancelled"));
                run.WaitFor(Run.Callback("install", "finished"));
                // Exited(0) only checks and does not wait: the program must still be running and
                // nothing may be installed.
                Assert.True(run.Exited(0) == false && run.Product == null);
            }
        }

        [Fact]
        public void FinishReportsAndEndsTheProgram() {
            using(var run = new Run()) {
                // Built by hand, without Page's x=1 parameter.
                run.Start("--step " + Run.Service + "/page?command=finish&callbackUrl=" + Run.Service + "/callback&reportUrl=" + Run.Service + "/report");
                Assert.True(run.Exited(60));
                // A wait of zero seconds means a single check, so the finish report must already
                // be in the log once the program has exited.
                run.WaitFor("/report?pid=*&agentId=*&action=finish&event=finished&result=success", 0);
            }
        }

        [Fact]
        public void HideHidesTheWindow() {
            using(var run = new Run()) {
                run.Start(Step("hide"));
                run.WaitFor("command=hide");
                Run.Until(() => Run.ShownWindows().Count == 0, 30, "the window to hide");
                // Exited(1) waits one second, so hiding must leave the program running.
                Assert.False(run.Exited(1));
            }
        }

        [Fact]
        public void RebootRestartsWindowsAndCancelsTheRunningInstall() {
            using(var run = new Run()) {
                run.Start(Step("install", Run.Package) + "--step-on started " + Run.Page("reboot"));
                run.WaitFor(Run.Callback("install", "cancelled"));
                // The whole windows.log in the run folder must equal this sequence of calls, with
                // their arguments.
                Assert.Equal("OpenProcessToken access=0x28\nLookupPrivilegeValue name=SeShutdownPrivilege\n" +
                    "AdjustTokenPrivileges count=1 luid=19 attributes=0x2\nExitWindowsEx flags=0x2 reason=0x0\n",
                    File.ReadAllText(Path.Combine(run.Dir, "windows.log")));
            }
        }

        [Fact]
        public void RunFirefoxStartsTheRegisteredProgram() {
            using(var run = new Run()) {
                string firefox = Path.Combine(run.Dir, "firefox");
                // The registered program is a script that creates "<path>.ran" when run, so its
                // start shows up as a file.
                File.WriteAllText(firefox, "#!/bin/sh\ntouch \"$0.ran\"\n");
                Run.Shell("chmod", "+x", firefox);
                // The empty value name writes the key's default value, which holds the program's
                // path.
                run.SetRegistry("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\firefox.exe", "", firefox);
                run.Start(Step("runfirefox"));
                Run.Until(() => File.Exists(firefox + ".ran"), 60, "firefox to start");
            }
        }

        [Fact]
        public void FailedDownloadShowsTheErrorScreenWhoseButtonEndsTheProgram() {
            using(var run = new Run()) {
                // The installer address points at a file the service lacks; ErrorHeader and
                // ErrorButton set the error screen's texts.
                run.Start(Step("install", "&installerUrl=" + Run.Service + "/files/missing.msi&ErrorHeader=Oops&ErrorButton=Quit"));
                run.WaitFor(Run.Callback("install", "finished&result=failed&failReason=*404"));
                string window = Run.ShownWindows().Single();
                // Clicks at the point in the window where the error button is expected; the
                // program must end within 30 seconds.
                Run.Shell("xdotool", "mousemove", "--window", window, "600", "440", "click", "1");
                Assert.True(run.Exited(30));
            }
        }

        [Fact]
        public void ClosingTheWindowDuringAnInstallHidesItUntilTheInstallEnds() {
            using(var run = new Run()) {
                run.Start(Step("install", Run.Package));
                run.WaitFor(Run.Callback("install", "started"));
                // Sends the close request a window manager sends when the close box is clicked.
                Run.Close(Run.ShownWindows().Single());
                Run.Until(() => Run.ShownWindows().Count == 0, 10, "the window to hide");
                // The install has not finished yet, so closing the window hid it without ending
                // the job.
                Assert.DoesNotContain("event=finished", run.Requests);
                Assert.True(run.Exited(60));
                // Zero seconds: the success callback must already be logged by the time the
                // program ends by itself.
                run.WaitFor(Run.Callback("install", "finished&result=success"), 0);
            }
        }

        [Fact]
        public void LogModeWritesEveryReportAndAddress() {
            using(var run = new Run()) {
                run.Start(Step("getbrowsers"), "-log=1");
                run.WaitFor(Run.Callback("getbrowsers", "finished"));
                // The log is written as events happen, so this waits until some temporary file
                // holds the finished report.
                Run.Until(() => run.TempFiles().Any(file => File.ReadAllText(file).Contains("action=getbrowsers&event=finished")), 10, "the log");
                // Single also asserts that the log is the only top-level temporary file.
                string log = File.ReadAllText(run.TempFiles().Single());
                // The log records each address the program was sent to, under a header line.
                Assert.Contains("Redirected To ----------------------\n" + Run.Page("getbrowsers") + "\n", log);
            }
        }

        [Fact]
        public void SplashFromTheCommandLineIsShownAndThePageRunsNothing() {
            using(var run = new Run()) {
                run.Start(Step("getbrowsers"), "-splash=" + Run.Service + "/own-splash.html");
                // Both the given splash and the page are fetched, but no callback may follow.
                run.WaitFor("/own-splash.html");
                run.WaitFor("command=getbrowsers");
                Thread.Sleep(2000);
                Assert.DoesNotContain("/callback?", run.Requests);
            }
        }

        [Theory]
        [InlineData(Run.Service + "/page?x=1&command=dance&callbackUrl=" + Run.Service + "/callback")]
        [InlineData("http://elsewhere.example/page?x=1&command=getbrowsers&callbackUrl=" + Run.Service + "/callback")]
        public void UnknownCommandOrOneFromAnotherHostsPageIsIgnored(string page) {
            using(var run = new Run()) {
                // The page address goes in as it is, so each case sets its own host and command.
                run.Start("--step " + page);
                // Waiting for the exact address shows the page was reached before the test checks
                // that nothing ran.
                run.WaitFor(page);
                Thread.Sleep(2000);
                Assert.DoesNotContain("/callback?", run.Requests);
                Assert.False(run.Exited(0));
            }
        }

        [Fact]
        public void CommandWithNoReportAddressIsRefused() {
            using(var run = new Run()) {
                // Both report addresses are present but empty.
                run.Start("--step " + Run.Service + "/page?x=1&command=getbrowsers&callbackUrl=&reportUrl=");
                run.WaitFor("command=getbrowsers");
                Thread.Sleep(2000);
                Assert.DoesNotContain("/callback?", run.Requests);
                Assert.False(run.Exited(0));
            }
        }
    }
}
