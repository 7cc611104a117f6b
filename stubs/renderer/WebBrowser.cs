// A stand-in for the browser engine that Mono's WinForms WebBrowser loads
// (assembly mono-webkit, with MONO_BROWSER_ENGINE=webkit). It renders nothing
// and runs no script: Navigation.Go fetches the address (http(s) or a local
// file), one at a time on a worker thread, then raises LoadStarted,
// LoadCommited and LoadFinished with the final address on the UI thread.
// A failed fetch still finishes, like a browser showing its error page.
// Like the engine it stands for, it lives in its window's thread: Go from
// another thread throws.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67
namespace Mono.WebKit {

public class WebBrowser : IWebBrowser, INavigation {
    IntPtr m_handle;
    Queue<string> m_queue = new Queue<string>();
    Thread m_worker;

    public bool Load(IntPtr handle, int width, int height) {
        m_handle = handle;
        return true;
    }

    public void Go(string url) {
        Control c = Control.FromHandle(m_handle);
        if (c != null && c.InvokeRequired)
            throw new InvalidOperationException("The browser engine was called from another thread.");
        lock (m_queue) {
            m_queue.Enqueue(url);
            Monitor.Pulse(m_queue);
            if (m_worker == null) {
                m_worker = new Thread(Work);
                m_worker.IsBackground = true;
                m_worker.Start();
            }
        }
    }

    /// <summary>
    /// The flags are ignored here, unlike a real engine, which applies them to the load.
    /// </summary>
    public void Go(string url, LoadFlags flags) { Go(url); }

    void Work() {
        while (true) {
            string url;
            lock (m_queue) {
                while (m_queue.Count == 0)
                    Monitor.Wait(m_queue);
                url = m_queue.Dequeue();
            }
            try {
                Raise(Fetch(url));
            } catch {
            }
        }
    }

    // Returns the final address, always an absolute URI.
    static string Fetch(string url) {
        Uri u;
        bool abs = Uri.TryCreate(url, UriKind.Absolute, out u);
        if (abs && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)) {
            try {
                using (WebResponse r = WebRequest.Create(u).GetResponse()) {
                    r.GetResponseStream().CopyTo(Stream.Null);
                    return r.ResponseUri.AbsoluteUri;
                }
            } catch (WebException e) {
                using (WebResponse r = e.Response) {
                    if (r != null)
                        return r.ResponseUri.AbsoluteUri;
                }
            } catch {
            }
            return u.AbsoluteUri;
        }
        if (abs && !u.IsFile)
            return u.AbsoluteUri;
        string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? u.LocalPath : url;
        if (!File.Exists(path))
            path = path.Replace('\\', '/');
        path = Path.GetFullPath(path);
        try {
            File.ReadAllBytes(path);
        } catch {
        }
        return new Uri(path).AbsoluteUri;
    }

    void Raise(string url) {
        Control c = Control.FromHandle(m_handle);
        if (c == null || c.IsDisposed)
            return;
        c.BeginInvoke((MethodInvoker) delegate {
            if (LoadStarted != null)
                LoadStarted(this, new LoadStartedEventArgs(url, ""));
            if (LoadCommited != null)
                LoadCommited(this, new LoadCommitedEventArgs(url));
            if (LoadFinished != null)
                LoadFinished(this, new LoadFinishedEventArgs(url));
        });
    }

    public void Shutdown() { }
    public void FocusIn(FocusOption focus) { }
    public void FocusOut() { }
    public void Activate() { }
    public void Deactivate() { }
    public void Resize(int width, int height) { }
    public void Render(byte[] data) { }
    public void Render(string html) { }
    public void Render(string html, string uri, string contentType) { }
    public void ExecuteScript(string script) { }
    public bool Initialized { get { return true; } }
    public IWindow Window { get { return null; } }
    /// <summary>
    /// Window and Document are always null here, while a real engine exposes the loaded page's DOM.
    /// </summary>
    public IDocument Document { get { return null; } }
    public bool Offline { get; set; }
    public INavigation Navigation { get { return this; } }

    /// <summary>
    /// No history is kept: Back and Forward return false and the counts stay zero, unlike an engine
    /// that records each navigation.
    /// </summary>
    public bool CanGoBack { get { return false; } }
    public bool CanGoForward { get { return false; } }
    public int HistoryCount { get { return 0; } }
    public bool Back() { return false; }
    public bool Forward() { return false; }
    public void Home() { }
    public void Reload() { }
    public void Reload(ReloadOption option) { }
    /// <summary>
    /// Stop does nothing here, so a queued or running fetch still finishes and raises its events.
    /// </summary>
    public void Stop() { }
    public void Go(int index) { }
    public void Go(int index, bool relative) { }

    public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick,
        MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
    public event EventHandler Focus;
    public event CreateNewWindowEventHandler CreateNewWindow;
    public event AlertEventHandler Alert;
    public event LoadStartedEventHandler LoadStarted;
    public event LoadCommitedEventHandler LoadCommited;
    public event ProgressChangedEventHandler ProgressChanged;
    public event LoadFinishedEventHandler LoadFinished;
    public event StatusChangedEventHandler StatusChanged;
    public event SecurityChangedEventHandler SecurityChanged;
    public event ContextMenuEventHandler ContextMenuShown;
    public event NavigationRequestedEventHandler NavigationRequested;
}

}
