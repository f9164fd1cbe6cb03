/*
 * Hosts a WebView2 browser that may only load one chat page, built from a validated channel name.
 * It listens to DevTools network events so that text frames from chosen WebSockets reach a
 * TwitchIrc instance, whose events the control exposes through IChatSource. RefreshChat creates
 * the browser once and wires the navigation, popup, permission and crash handlers plus a page
 * script, then navigates. A failure or a crash sets replace, so the next refresh disposes the
 * browser and builds a new one. OnSocketOpened and OnSocketClosed keep publicSockets up to date,
 * and OnFrame forwards only frames whose request id is in that set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelveZo
{
    public sealed class TwitchChatView : UserControl, IChatSource
    {
        /// <summary>
        /// This is the only page navigation allows: its scheme, host, port and path are compared on
        /// every navigation.
        /// </summary>
        readonly Uri chatUrl;
        readonly TwitchIrc events;
        readonly EmoteHistoryBridge history = new EmoteHistoryBridge();
        readonly Label state;
        readonly Button retry;
        readonly Panel notice;
        /// <summary>
        /// Holds the DevTools request ids of sockets that passed the URL check in OnSocketOpened.
        /// It is cleared on every allowed navigation so that ids from an earlier page do not
        /// linger.
        /// </summary>
        readonly HashSet<string> publicSockets = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Fields also uses MaxJsonLength as a check on raw string length, so oversized payloads
        /// are dropped before parsing, while RecursionLimit bounds the nesting depth.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = 256 * 1024,
            RecursionLimit = 12
        };
        WebView2 web;
        bool loading;
        /// <summary>
        /// Set after a startup failure or a browser process exit; the next RefreshChat then
        /// disposes the current WebView2 and builds a new one. While it is set, NavigationCompleted
        /// leaves the notice alone.
        /// </summary>
        bool replace;

        /// <summary>
        /// Subscriptions go straight to events, so handlers attached before the browser exists
        /// still receive messages.
        /// </summary>
        public event Action<string, ChatPart[]> MessageArrived { add { events.Chat += value; } remove { events.Chat -= value; } }
        public event Action<string> RoomIdentified { add { events.RoomIdentified += value; } remove { events.RoomIdentified -= value; } }
        public void SetEmotes(Dictionary<string, string> emotes) { history.SetEmotes(emotes); }

        /// <summary>
        /// Forwards to events' Notice event.
        /// </summary>
        public event Action<string, string> HostArrived { add { events.Notice += value; } remove { events.Notice -= value; } }

        public TwitchChatView(string channel)
        {
            // Allows 1 to 25 ASCII letters, digits or underscores. \A and \z anchor the whole
            // string, so a trailing newline fails too; only these characters can reach the URL
            // path.
            if (channel == null || !Regex.IsMatch(channel, @"\A[a-zA-Z0-9_]{1,25}\z"))
            {
                throw new ArgumentException("Nombre de canal de Twitch no válido.", "channel");
            }

            // The name is lowercased so the URL and the TwitchIrc instance use the same form, e.g.
            // "MyChan" becomes "mychan".
            channel = channel.ToLowerInvariant();
            chatUrl = new Uri("https://www.twitch.tv/popout/" + channel + "/chat?popout=");
            events = new TwitchIrc(channel);
            BackColor = Color.FromArgb(17, 20, 24);
            ForeColor = Color.Gainsboro;

            state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            retry = new Button
            {
                Dock = DockStyle.Bottom,
                Text = "Recargar chat",
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(43, 49, 55)
            };
            retry.Click += delegate { RefreshChat(); };
            notice = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
            notice.Controls.Add(state);
            notice.Controls.Add(retry);
            Controls.Add(notice);
            ShowState("Abriendo el chat de Twitch…", false);
        }

        /// <summary>
        /// Loads the chat once the control has a handle, because RefreshChat returns without doing
        /// anything before that; the web check stops a second browser from being created.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!DesignMode && web == null)
            {
                RefreshChat();
            }
        }

        /// <summary>
        /// Callers cannot await this method, so the loading flag turns away calls made while an
        /// await is pending, such as a second click on reload.
        /// </summary>
        public async void RefreshChat()
        {
            if (!IsHandleCreated || IsDisposed || Disposing || loading)
            {
                return;
            }

            loading = true;
            ShowState("Conectando con Twitch…", false);

            try
            {
                // The old browser is disposed and replace is reset before a new browser is
                // created.
                if (replace && web != null)
                {
                    web.Dispose();
                    web = null;
                }
                replace = false;

                if (web == null)
                {
                    // A fixed user data folder under LocalApplicationData lets browser data
                    // persist between runs.
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveZo",
                        "ChatPortable", "TwitchWebView2");
                    var environment = await CoreWebView2Environment.CreateAsync(
                        null,
                        folder);
                    // The control may be disposed during an await, so it is checked after each
                    // one; finally still clears loading.
                    if (IsDisposed || Disposing)
                    {
                        return;
                    }

                    web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                    Controls.Add(web);
                    // Keeps the notice above the blank browser until a navigation succeeds.
                    notice.BringToFront();
                    await web.EnsureCoreWebView2Async(environment);
                    if (IsDisposed || Disposing)
                    {
                        return;
                    }

                    var core = web.CoreWebView2;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.AreDefaultContextMenusEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs args)
                    {
                        Uri uri;
                        args.Cancel = !Uri.TryCreate(args.Uri, UriKind.Absolute, out uri) ||
                            uri.Scheme != chatUrl.Scheme || uri.Port != chatUrl.Port ||
                            uri.Host != chatUrl.Host || uri.AbsolutePath != chatUrl.AbsolutePath;
                        if (!args.Cancel)
                        {
                            publicSockets.Clear();
                        }
                    };
                    core.NavigationCompleted += delegate (object sender,
                        CoreWebView2NavigationCompletedEventArgs args)
                    {
                        // After a crash has set replace, late completions must not hide the error
                        // notice.
                        if (IsDisposed || Disposing || replace)
                        {
                            return;
                        }
                        if (args.IsSuccess)
                        {
                            notice.Hide();
                        }
                        else if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        {
                            ShowState("Twitch no pudo cargar el chat.", true);
                        }
                    };
                    core.NewWindowRequested += delegate (object sender,
                        CoreWebView2NewWindowRequestedEventArgs args)
                    {
                        // Marking the request handled without giving a new window means no popup
                        // opens.
                        args.Handled = true;
                    };
                    core.PermissionRequested += delegate (object sender,
                        CoreWebView2PermissionRequestedEventArgs args)
                    {
                        args.State = CoreWebView2PermissionState.Deny;
                    };
                    core.ProcessFailed += delegate (object sender, CoreWebView2ProcessFailedEventArgs args)
                    {
                        if (IsDisposed || Disposing)
                        {
                            return;
                        }
                        // Only browser or renderer exits mark the browser for replacement; other
                        // failure kinds change nothing.
                        if (args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
                            args.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                        {
                            replace = true;
                            ShowState("Se interrumpió el visor de Twitch.", true);
                        }
                    };

                    // The handlers are attached before Network.enable so the first socket events
                    // are not missed.
                    core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated")
                        .DevToolsProtocolEventReceived += OnSocketOpened;
                    core.GetDevToolsProtocolEventReceiver("Network.webSocketClosed")
                        .DevToolsProtocolEventReceived += OnSocketClosed;
                    core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived")
                        .DevToolsProtocolEventReceived += OnFrame;
                    await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                    await history.AttachAsync(core, "twitch");
                    // The script runs in each new document. In frames or on other hosts it returns
                    // at once; otherwise, once the DOM is ready, it adds a style that hides the
                    // chat input and its buttons.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        @"(() => {
                        if (top !== self || location.hostname !== 'www.twitch.tv') return;
                        document.addEventListener('DOMContentLoaded', () => {
                            const style = document.createElement('style');
                            style.textContent = '.chat-input-container__input-wrapper, .chat-input__buttons-container {display:none !important}';
                            document.head.appendChild(style);
                        }, {once:true});
                    })();");
                }

                // Navigation also runs when the browser is reused, which reloads the chat.
                if (!Disposing && !IsDisposed)
                {
                    web.CoreWebView2.Navigate(chatUrl.AbsoluteUri);
                }
            }
            catch (Exception)
            {
                // When startup fails, replace makes the next reload start from a fresh browser;
                // during disposal the error is ignored.
                if (!Disposing && !IsDisposed)
                {
                    replace = true;
                    ShowState("No se pudo iniciar el visor de Twitch.", true);
                }
            }
            finally
            {
                // This runs on the early returns too, so loading never stays set.
                loading = false;
            }
        }

        /// <summary>
        /// The retry button shows only when canRetry is true, as it is for error states.
        /// </summary>
        void ShowState(string text, bool canRetry)
        {
            state.Text = text;
            retry.Visible = canRetry;
            notice.Show();
            notice.BringToFront();
        }

        /// <summary>
        /// Returns null while disposing, for empty text, for text longer than MaxJsonLength
        /// characters, for invalid JSON, or when the top level is not an object; callers treat null
        /// as nothing to do.
        /// </summary>
        IDictionary<string, object> Fields(CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
        {
            if (Disposing || IsDisposed)
            {
                return null;
            }
            string data = args.ParameterObjectAsJson;
            if (string.IsNullOrEmpty(data) || data.Length > json.MaxJsonLength)
            {
                return null;
            }
            try
            {
                return json.DeserializeObject(data) as IDictionary<string, object>;
            }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Both a null row and a missing key give null, so nested calls such as Get(Get(row,
        /// "response"), "opcode") need no checks.
        /// </summary>
        static object Get(IDictionary<string, object> row, string key)
        {
            object value;
            return row != null && row.TryGetValue(key, out value) ? value : null;
        }

        void OnSocketOpened(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
        {
            var row = Fields(args);
            string id = Get(row, "requestId") as string;
            Uri uri;
            // A socket is tracked only with an id and an absolute wss URL on port 443 to exactly
            // that host.
            if (!string.IsNullOrEmpty(id) &&
                Uri.TryCreate(Get(row, "url") as string, UriKind.Absolute, out uri) &&
                uri.Scheme == "wss" && uri.Port == 443 &&
                uri.Host == "irc-ws.chat.twitch.tv")
            {
                publicSockets.Add(id);
            }
        }

        void OnSocketClosed(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
        {
            // A missing id or one that was never tracked removes nothing.
            publicSockets.Remove(Get(Fields(args), "requestId") as string);
        }

        void OnFrame(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs args)
        {
            // Returns before any JSON is parsed while no tracked socket exists.
            if (publicSockets.Count == 0)
            {
                return;
            }
            var row = Fields(args);
            if (!publicSockets.Contains(Get(row, "requestId") as string))
            {
                return;
            }
            var response = Get(row, "response") as IDictionary<string, object>;
            // Opcode 1 marks a WebSocket text frame; JavaScriptSerializer yields an int for a
            // small integer, so the boxed comparison with 1 matches, and all other frames are
            // ignored.
            if (object.Equals(Get(response, "opcode"), 1))
            {
                // If payloadData is missing or not a string, the call receives null.
                events.Receive(Get(response, "payloadData") as string);
            }
        }
    }
}
