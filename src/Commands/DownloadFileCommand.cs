/*
 * Streams the response for the address held in the named data parameter into a new temporary file,
 * reporting progress through the callback and checking the canceled state after each block
 * arrives. The temporary path goes to the file consumer before the download starts, so it is
 * recorded even when the download fails. A cancel reports Cancelled and rethrows without the error
 * handler. Any other failure reports Failed, tells the weakly held error handler if it still
 * lives, and rethrows.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace WindowsInstaller.Commands {
    /// <summary>
    /// Downloads the address named by a parameter of the command's data into a temporary file
    /// and hands the file's path on. A failure is shown as a fatal error and stops the transaction.
    /// </summary>
    public class DownloadFileCommand: Command {
        public DownloadFileCommand(ValueConsumer<string> fileConsumer, ValueSource<bool> canceledState, ProgressCallback progressCallback, string urlParameterName, WeakReference fatalErrorHandler) {
            m_fileConsumer = fileConsumer;
            m_canceledState = canceledState;
            m_progressCallback = progressCallback;
            m_urlParameterName = urlParameterName;
            m_fatalErrorHandler = fatalErrorHandler;
            if(m_fileConsumer == null) {
                throw new ArgumentNullException("fileConsumer");
            }
            if(m_canceledState == null) {
                throw new ArgumentNullException("canceledState");
            }
            if(m_progressCallback == null) {
                throw new ArgumentNullException("progressCallback");
            }
            if(m_urlParameterName == null) {
                throw new ArgumentNullException("urlParameterName");
            }
            if(m_fatalErrorHandler == null) {
                throw new ArgumentNullException("fatalErrorHandler");
            }
        }
        public void Execute(NameValueCollection data, Report report) {
            m_progressCallback.SetReport(report);
            string url = data.Get(m_urlParameterName);
            // GetTempFileName creates an empty file, so the consumer gets a path that exists even
            // when Download throws before opening it, for example on a missing parameter.
            string fileName = Path.GetTempFileName();
            m_fileConsumer.SetValue(fileName);
            try {
                Download(url, fileName, report);
            } catch(OperationCanceledException) {
                throw;
            } catch(Exception ex) {
                report.Failed(ex.ToString());
                FatalErrorHandler handler = m_fatalErrorHandler.Target as FatalErrorHandler;
                if(handler != null) {
                    handler.OnFatalError(ex);
                }
                throw;
            }
        }
        private void Download(string url, string fileName, Report report) {
            if(url == null || url.Length == 0) {
                throw new ArgumentException("No address given in '" + m_urlParameterName + "'.");
            }
            using(WebResponse response = WebRequest.Create(url).GetResponse())
            using(Stream input = response.GetResponseStream())
            using(FileStream output = new FileStream(fileName, FileMode.Create)) {
                m_progressCallback.SetAction("Downloading");
                m_progressCallback.SetActionDetails(url);
                m_progressCallback.SetInverse(false);
                // When the length is unknown and ContentLength is -1, Math.Max makes the divisor 1
                // below, so the figure changes on every block and each block is sent.
                m_progressCallback.SetMaximum(response.ContentLength);
                m_progressCallback.Reset();
                byte[] buffer = new byte[64 * 1024];
                long received = 0;
                int read;
                while((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // The check runs only after a block has been read and before it is written, so
                    // a cancel drops that block and leaves a partial file.
                    if(m_canceledState.GetValue()) {
                        report.Cancelled();
                        throw new OperationCanceledException("Download of '" + url + "' canceled.");
                    }
                    output.Write(buffer, 0, read);
                    // Progress is sent only when the whole percentage changes. With a length of
                    // 1,000,000, a first block of 65,536 takes it from 0 to 6, so SetValue(65536)
                    // is called. Blocks that stay within one percent send nothing.
                    long percents = received * 100 / Math.Max(response.ContentLength, 1);
                    received += read;
                    if(received * 100 / Math.Max(response.ContentLength, 1) != percents) {
                        m_progressCallback.SetValue(received);
                    }
                }
            }
        }
        private ValueConsumer<string> m_fileConsumer;
        private ValueSource<bool> m_canceledState;
        private ProgressCallback m_progressCallback;
        private string m_urlParameterName;
        private WeakReference m_fatalErrorHandler;
    }
}
