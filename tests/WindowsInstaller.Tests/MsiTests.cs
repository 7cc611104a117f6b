/*
 * Unit-tests the installer engine's message handlers and parameters. Progress messages go through
 * ProgressMessageHandler into a ReportingProgressCallback that writes to a RecordingReport.
 * Source-resolution messages are answered by copying a package file. Install parameters are built
 * from a config file and an agent id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace WindowsInstaller.Tests {
    public class MsiTests {
        /// <summary>
        /// A fixed InstallMsiParameters whose package path the test sets; its parameters and log
        /// path are empty.
        /// </summary>
        class Package : InstallMsiParameters {
            public string Path;
            public string GetMsiFullPath() { return Path; }
            public string GetInstallParameters() { return ""; }
            public string GetLogFullPath() { return ""; }
        }

        static List<string> Progress(bool inverse) {
            var report = new RecordingReport();
            var callback = new ReportingProgressCallback();
            callback.SetAction("Copy");
            callback.SetReport(report);
            var handler = new ProgressMessageHandler(1, callback);
            // This increment comes before any reset. The expected 25% (50 of 200), not 30% (60 of
            // 200), shows it is not counted, and it yields no event.
            handler.Handle("1: 2 2: 10 ");
            // Resets the total to 200; field 3 picks the direction, and 1 counts down from 100%.
            handler.Handle("1: 0 2: 200 3: " + (inverse ? 1 : 0) + " 4: 1 ");
            handler.Handle("1: 2 2: 50 ");
            return report.Events;
        }

        [Fact]
        public void ProgressStepsCountFromTheResetOnly() {
            Assert.Equal(new[] { "0% Copy", "25% Copy" }, Progress(false));
        }

        [Fact]
        public void InverseProgressCountsDownFromTheMaximum() {
            Assert.Equal(new[] { "100% Copy", "75% Copy" }, Progress(true));
        }

        [Fact]
        public void ResolveSourceCopiesThePackageUnderTheRequestedName() {
            var package = new Package { Path = System.IO.Path.GetTempFileName() };
            File.WriteAllText(package.Path, "ProductCode={1}");
            var registry = new SyncModel<string>();
            // A random name keeps the copy from clashing with other files in the temp folder.
            string name = Guid.NewGuid().ToString("N") + ".msi";

            // The handler copies the package into the temp folder under the name in field 2,
            // stores the copy's path in the model and answers 1.
            int answer = new ResolveSourceMessageHandler(package, registry).Handle("1: {1} 2: " + name + " ");

            Assert.Equal(1, answer);
            Assert.Equal(System.IO.Path.GetTempPath() + name, registry.GetValue());
            Assert.Equal("ProductCode={1}", File.ReadAllText(registry.GetValue()));
            File.Delete(registry.GetValue());
        }

        [Fact]
        public void ResolveSourceWithoutAFileNameFails() {
            var handler = new ResolveSourceMessageHandler(new Package(), new SyncModel<string>());
            // Without field 2 there is no file name, and the handler refuses with an exception.
            Assert.Throws<ApplicationException>(() => handler.Handle("1: {1} "));
        }

        [Fact]
        public void InstallParametersComeFromTheConfigAndTheAgentId() {
            var config = new SyncModel<string>();
            config.SetValue(Path.GetTempFileName());
            File.WriteAllText(config.GetValue(),
                "<config><parameter name=\"A\">1</parameter><parameter name=\"B\"> two </parameter></config>");
            var parameters = new ModelBasedInstallMsiParameters(new SyncModel<string>(), new MsiParametersSource(config), new SyncModel<string>(), "agent");
            // Values are trimmed and joined with spaces, with AGENT_ID last.
            Assert.Equal("A=1 B=two AGENT_ID=agent", parameters.GetInstallParameters());

            // The config is read again on each call, so pointing the model at a missing file
            // changes the next result.
            config.SetValue(config.GetValue() + ".missing");
            // With no readable config the parameter list is empty, but the space before AGENT_ID
            // stays.
            Assert.Equal(" AGENT_ID=agent", parameters.GetInstallParameters());
        }
    }
}
