/*
 * Tests commands with in-memory doubles: transactions built from tracing steps, removal of
 * temporary files, and downloads of local file addresses whose canceled state is fixed before the
 * run. The download helper returns whatever Execute throws, or null, so each download test checks
 * the exception, the recorded report events, the error screen and the file consumer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using WindowsInstaller.Commands;
using Xunit;

namespace WindowsInstaller.Tests {
    public class CommandTests {
        /// <summary>
        /// It keeps the last error shown, so a test can tell whether the download reached the fatal
        /// error handler.
        /// </summary>
        class ErrorScreen : FatalErrorHandler {
            public Exception Shown;
            public void OnFatalError(Exception error) { Shown = error; }
        }

        /// <summary>
        /// When fails is set, the second step fails, and the expected traces show the third step
        /// and the commit skipped and the rollback run.
        /// </summary>
        static TransactionCommand Transaction(List<string> trace, bool fails) {
            var transaction = new TransactionCommand();
            transaction.Add(new Step(trace, "first"));
            transaction.Add(new Step(trace, "second", fails));
            transaction.Add(new Step(trace, "third"));
            transaction.AddRollback(new Step(trace, "rollback"));
            transaction.AddCommit(new Step(trace, "commit"));
            return transaction;
        }

        [Fact]
        public void TransactionCommitsWhenEveryCommandSucceeds() {
            var trace = new List<string>();
            Transaction(trace, false).Execute(new NameValueCollection(), new RecordingReport());
            Assert.Equal(new[] { "first", "second", "third", "commit" }, trace);
        }

        [Fact]
        public void TransactionRollsBackAndLogsWhenACommandThrows() {
            var trace = new List<string>();
            var report = new RecordingReport();
            Transaction(trace, true).Execute(new NameValueCollection(), report);
            Assert.Equal(new[] { "first", "second", "rollback" }, trace);
            Assert.Equal(new[] { "error" }, report.Events);
        }

        [Fact]
        public void RemoveTemporaryFilesDeletesTheFilesThatExist() {
            var tempFiles = new RemoveTemporaryFilesCommand();
            string existing = Path.GetTempFileName();
            tempFiles.SetValue(existing);
            // This second path never existed, so Execute must pass over it without throwing.
            tempFiles.SetValue(existing + ".gone");
            tempFiles.Execute(new NameValueCollection(), new RecordingReport());
            Assert.False(File.Exists(existing));
        }

        static Exception Download(string url, bool canceled, RecordingReport report, ErrorScreen screen, SyncModel<string> file) {
            var canceledState = new SyncModel<bool>();
            canceledState.SetValue(canceled);
            // The command holds the screen only weakly; the tests keep their own reference until
            // their asserts, so the handler stays reachable.
            var command = new DownloadFileCommand(file, canceledState, new ReportingProgressCallback(), "installerUrl", new WeakReference(screen));
            return Record.Exception(() => command.Execute(new NameValueCollection { { "installerUrl", url } }, report));
        }

        [Fact]
        public void FailedDownloadReportsShowsTheErrorScreenAndThrows() {
            var report = new RecordingReport();
            var screen = new ErrorScreen();
            var file = new SyncModel<string>();
            // This is a file address built from a fresh temp name plus '.missing', so the request
            // fails and the failure path runs. The temp path was handed over first, so file still
            // has a value.
            Exception thrown = Download(new Uri(Path.GetTempFileName() + ".missing").AbsoluteUri, false, report, screen, file);
            Assert.NotNull(thrown);
            Assert.Same(thrown, screen.Shown);
            Assert.Equal(new[] { "failed" }, report.Events);
            Assert.NotNull(file.GetValue());
        }

        [Fact]
        public void CanceledDownloadReportsCancelledWithoutTheErrorScreen() {
            string source = Path.GetTempFileName();
            File.WriteAllText(source, "package");
            var report = new RecordingReport();
            var screen = new ErrorScreen();
            // With the canceled state already true, the first block read ends the download, so the
            // last recorded event must be 'cancelled'.
            Exception thrown = Download(new Uri(source).AbsoluteUri, true, report, screen, new SyncModel<string>());
            Assert.IsType<OperationCanceledException>(thrown);
            Assert.Null(screen.Shown);
            Assert.Equal("cancelled", report.Events[report.Events.Count - 1]);
        }
    }
}
