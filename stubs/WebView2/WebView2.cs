/*
 * A plain stand-in for Microsoft's WebView2 browser control, used when the program is built off
 * Windows: the real control needs the Edge runtime and a native loader that only Windows has. It
 * holds only the types and members the program uses, with the real names and signatures. No page
 * is loaded and no script runs: the control shows only its background colour, a navigation
 * raises NavigationStarting and then NavigationCompleted, and the page's socket traffic can be
 * played back from a file. When the environment variable WEBVIEW2_DEVTOOLS_EVENTS names a file,
 * each successful navigation raises its lines as DevTools protocol events on the UI thread, about
 * one a second: each line is the event name, a space, and its parameters as one line of JSON.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        /// <summary>The stand-in counts as an installed runtime.</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0.0.0 (stand-in)"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get { return IsSuccess ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.OperationCanceled; } }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; } }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) { ParameterObjectAsJson = json; }
        public string ParameterObjectAsJson { get; }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        internal CoreWebView2DevToolsProtocolEventReceiver() { }
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;
        internal void Raise(object sender, string json)
        {
            if (DevToolsProtocolEventReceived != null) DevToolsProtocolEventReceived(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(json));
        }
    }

    public class CoreWebView2
    {
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers = new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>(StringComparer.Ordinal);
        readonly Timer feed = new Timer { Interval = 1000 };
        Queue<string> pending = new Queue<string>();

        internal CoreWebView2()
        {
            feed.Tick += (sender, args) => RaiseNext();
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Never raised: no page runs here.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested { add { } remove { } }
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed { add { } remove { } }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (!receivers.TryGetValue(eventName, out receiver)) receivers[eventName] = receiver = new CoreWebView2DevToolsProtocolEventReceiver();
            return receiver;
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) { return Task.FromResult("{}"); }

        /// <summary>Never run.</summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(""); }

        public void PostWebMessageAsJson(string webMessageAsJson) { }

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            if (NavigationStarting != null) NavigationStarting(this, starting);
            feed.Stop();
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(!starting.Cancel));
            string file = Environment.GetEnvironmentVariable("WEBVIEW2_DEVTOOLS_EVENTS");
            if (starting.Cancel || string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            pending = new Queue<string>(File.ReadAllLines(file));
            feed.Start();
        }

        /// <summary>Raises the next line with a name, skipping blank ones, to that name's receiver.</summary>
        void RaiseNext()
        {
            while (pending.Count > 0)
            {
                string line = pending.Dequeue().Trim();
                int space = line.IndexOf(' ');
                if (space <= 0) continue;
                CoreWebView2DevToolsProtocolEventReceiver receiver;
                if (receivers.TryGetValue(line.Substring(0, space), out receiver)) receiver.Raise(this, line.Substring(space + 1));
                return;
            }
            feed.Stop();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>A plain control showing only its background colour.</summary>
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public double ZoomFactor { get; set; } = 1.0;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }
    }
}
