/*
 * Tests how reports are built and sent. URLComposer appends parameters to an address. WebReport
 * turns each event into an address through its ReportParameter template and hands it to a
 * transport. WebReportFactory picks the transports whose address the command names.
 * RecordingTransport captures the addresses so they can be compared exactly, and the last test
 * talks to a real local HTTP listener.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace WindowsInstaller.Tests {
    public class ReportTests {
        [Theory]
        [InlineData("http://h/p", "http://h/p?a=1&b=2")]
        [InlineData("http://h/p?", "http://h/p?a=1&b=2")]
        [InlineData("http://h/p?c=3", "http://h/p?c=3&a=1&b=2")]
        public void ComposerJoinsParametersAfterTheQuestionMark(string address, string expected) {
            var parameters = new NameValueCollection { { "a", "1" }, { "b", "2" } };
            Assert.Equal(expected, URLComposer.Compose(address, parameters));
        }

        [Fact]
        public void WebReportSendsEachEventWithItsDataUrlEncoded() {
            var transport = new RecordingTransport();
            var report = new WebReport();
            // The "{0}" in the template receives the event and its data.
            report.AddParameter(new ReportParameter("http://h/cb?event={0}", transport));
            report.Started();
            // Empty details are left out.
            report.Progress(5, "Copy files", "");
            // "a&b" becomes a%26b, so it cannot be read as a new parameter.
            report.Progress(6, "Copy", "a&b");
            // A space becomes '+', and ( ) ! * are percent-encoded in lowercase hex.
            report.Failed("a b(!)*");
            // The completion data is appended as given, after result=success.
            report.Completed("firefox=1");
            report.Cancelled();
            Assert.Equal(new[] {
                "http://h/cb?event=started",
                "http://h/cb?event=progress&percents=5&text=Copy+files",
                "http://h/cb?event=progress&percents=6&text=Copy&details=a%26b",
                "http://h/cb?event=finished&result=failed&failReason=a+b%28%21%29%2a",
                "http://h/cb?event=finished&result=success&firefox=1",
                "http://h/cb?event=cancelled" }, transport.Sent);
        }

        [Fact]
        public void FactoryReportsOnlyToTheAddressesTheCommandNames() {
            var callback = new RecordingTransport();
            var reports = new RecordingTransport();
            // "P" and "A" become the pid and agentId parameters of each address.
            var factory = new WebReportFactory("P", "A", new List<ReportParameter> {
                new ReportParameter("callbackUrl", callback), new ReportParameter("reportUrl", reports) });

            // Only callbackUrl is in the command's data, so only that transport gets the started
            // report, with action set to the command name.
            factory.Create(new NameValueCollection { { "callbackUrl", "http://h/cb" } }, "install").Started();

            Assert.Equal(new[] { "http://h/cb?pid=P&agentId=A&action=install&event=started" }, callback.Sent);
            Assert.Empty(reports.Sent);
        }

        [Fact]
        public void FactoryRefusesACommandWithNoReportAddress() {
            var factory = new WebReportFactory("P", "A", new List<ReportParameter> {
                new ReportParameter("callbackUrl", new RecordingTransport()) });
            // The only address the factory knows is empty, which counts as no address.
            Assert.Throws<ArgumentException>(() =>
                factory.Create(new NameValueCollection { { "callbackUrl", "" } }, "install"));
        }

        [Fact]
        public void ReportToATransportThatIsGoneIsDropped() {
            var target = new WeakReference(new RecordingTransport());
            var transport = new WeakReferencedTransport(target);
            // With the target cleared no transport is left, and the send must return without
            // throwing.
            target.Target = null;
            transport.SendReport("http://h/cb?event=started");
        }

        [Fact]
        public async Task HttpTransportSendsBothReportsOfTwoCommandsThatReportAtOnce() {
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // HttpListener to take.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            string address = "http://127.0.0.1:" + ((IPEndPoint)socket.LocalEndpoint).Port + "/";
            socket.Stop();
            var received = new List<string>();
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            new Thread(() => {
                try {
                    while(true) {
                        HttpListenerContext context = listener.GetContext();
                        lock(received) { received.Add(context.Request.Url.PathAndQuery); }
                        // The response is closed half a second later without blocking the loop, so
                        // the second request arrives while the first is still open.
                        Task.Delay(500).ContinueWith(_ => context.Response.Close());
                    }
                } catch(Exception) {
                }
            }) { IsBackground = true }.Start();

            var transport = new HttpReportTransport();
            try {
                // Both sends start at once, and the test passes only if each one finishes and
                // reaches the listener.
                await Task.WhenAll(Task.Run(() => transport.SendReport(address + "install")),
                    Task.Run(() => transport.SendReport(address + "cancel")));
            } finally {
                listener.Close();
            }

            // Arrival order varies, so the paths are sorted before the comparison.
            Assert.Equal(new[] { "/cancel", "/install" }, received.OrderBy(path => path));
        }
    }
}
