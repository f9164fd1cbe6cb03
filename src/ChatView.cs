/*
 * Shows a channel's popout chat page in a WebView2 after an HTTP lookup confirms the channel and
 * its chat room and hands the room id to live. RefreshChat runs the whole sequence: resolve the
 * room, then reuse or build the browser, configure it, subscribe to DevTools network events and
 * navigate. Socket-created events record the request ids of realtime sockets in kickSockets, and
 * text frames from those ids are fed to live, which raises the chat and host events. A notice
 * panel with a retry button covers the browser whenever something fails and is hidden only after a
 * successful navigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelveZo {
    /// <summary>
    /// Displays Kick chat from the public popout page and derives messages from
    /// Kick's page-local socket frames.
    /// </summary>
    public sealed class ChatView : UserControl, IChatSource {
        static readonly Color Surface = Color.FromArgb(17, 20, 24);
        /// <summary>
        /// Runs in every new document but acts only in the top frame on kick.com. It injects a
        /// style that hides the footer block holding the chat input and send button and a block
        /// holding only the leaderboard button, and removes the footer's vertical padding. When
        /// head does not exist yet it waits once for DOMContentLoaded.
        /// </summary>
        const string ReaderScript = @"
            (() => {
                if (window.top !== window || location.hostname !== 'kick.com') return;
                const apply = () => {
                    const style = document.createElement('style');
                    style.textContent = `
                        #channel-chatroom #chatroom-footer > div > div:has(> div > #chat-input-wrapper):has(#send-message-button),
                        #channel-chatroom div:has(> button[aria-label='Expand leaderboard']:only-child) {
                            display: none !important;
                        }
                        #channel-chatroom #chatroom-footer > div:has(#chat-input-wrapper) {
                            padding-block: 0 !important;
                        }`;
                    document.head.appendChild(style);
                };
                if (document.head) apply();
                else document.addEventListener('DOMContentLoaded', apply, {once: true});
            })();";

        readonly string channel;
        readonly Uri popout;
        readonly Label notice;
        readonly Button retry;
        readonly TableLayoutPanel messagePanel;
        readonly HttpClient metadata;
        readonly KickLiveEvents live = new KickLiveEvents();
        /// <summary>
        /// DevTools request ids of sockets accepted by OnSocketCreated; cleared on every allowed
        /// navigation so ids from an earlier page never match.
        /// </summary>
        readonly HashSet<string> kickSockets = new HashSet<string>(StringComparer.Ordinal);
        readonly EmoteHistoryBridge history = new EmoteHistoryBridge();
        WebView2 browser;
        /// <summary>
        /// Blocks a second RefreshChat while the first is still awaiting; always reset in its
        /// finally block.
        /// </summary>
        bool initializing;
        /// <summary>
        /// Set when the browser or renderer process exits or browser setup throws; the next
        /// RefreshChat then disposes the control and builds a new one, and until then
        /// OnNavigationCompleted leaves the notice visible.
        /// </summary>
        bool replaceBrowser;

        /// <summary>Fires on the UI thread with the channel owner's user id once
        /// the room is identified, ahead of the popout page.</summary>
        public event Action<string> RoomIdentified;

        public void SetEmotes(Dictionary<string, string> emotes) {
            history.SetEmotes(emotes);
        }

        /// <summary>Raised for each ordinary chat message read from the socket frames.</summary>
        public event Action<string, ChatPart[]> MessageArrived {
            // Subscriptions go straight to live, so these handlers run when live.Receive parses a
            // frame inside OnSocketFrame.
            add { live.Chat += value; }
            remove { live.Chat -= value; }
        }

        public event Action<string, string> HostArrived {
            add { live.Host += value; }
            remove { live.Host -= value; }
        }

        public ChatView(string channel) {
            // Input is trimmed and lowercased before validation, so " Foo_Bar " becomes "foo_bar",
            // while "foo.bar" or an empty name throws. Because only these characters pass, the
            // name goes into both URLs without escaping.
            this.channel = (channel ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(this.channel, @"\A[a-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant)) {
                throw new ArgumentException("Nombre de canal de Kick inválido.", "channel");
            }
            popout = new Uri("https://kick.com/popout/" + this.channel + "/chat");
            // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and
            // throws HttpRequestException; a timeout surfaces as TaskCanceledException; and a body
            // over the 1 MiB buffer limit makes the read fail.
            metadata = new HttpClient(new HttpClientHandler {
                UseCookies = false,
                AllowAutoRedirect = false,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12
            });
            metadata.Timeout = TimeSpan.FromSeconds(12);
            metadata.MaxResponseContentBufferSize = 1024 * 1024;
            BackColor = Surface;
            Font = new Font("Segoe UI", 10f);

            notice = new Label {
                AutoSize = true,
                Anchor = AnchorStyles.Bottom,
                ForeColor = Color.Gainsboro,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(16, 0, 16, 6)
            };
            retry = new Button {
                AutoSize = true,
                Anchor = AnchorStyles.Top,
                Text = "Volver a cargar",
                ForeColor = Color.White,
                BackColor = Color.FromArgb(43, 49, 55),
                FlatStyle = FlatStyle.Flat,
                Padding = new Padding(8, 3, 8, 3)
            };
            retry.Click += delegate { RefreshChat(); };
            messagePanel = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                BackColor = Surface,
                ColumnCount = 1,
                RowCount = 2
            };
            // Two equal rows, with the notice anchored to the bottom of the upper row and the
            // button to the top of the lower row, so the pair meets at the vertical centre.
            messagePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            messagePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            messagePanel.Controls.Add(notice, 0, 0);
            messagePanel.Controls.Add(retry, 0, 1);
            Controls.Add(messagePanel);
            ShowNotice("Abriendo el chat de Kick…", false);
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Loading starts only when no browser exists yet; RefreshChat also needs the window
            // handle, which exists by the time OnLoad runs.
            if (!DesignMode && browser == null) RefreshChat();
        }

        /// <summary>
        /// Returns true only when the room checks pass and live has its room. Only a 404 gets its
        /// own notice; other non-success codes throw to RefreshChat. The slug must equal the
        /// channel ignoring case, the document id must be non-empty and equal chatroom.channel_id,
        /// and chatroom.id must parse as a positive long with NumberStyles.None, so no sign or
        /// spaces. For example id 12345, chatroom.channel_id 12345 and chatroom.id 678 lead to
        /// SetRoom(678).
        /// </summary>
        async Task<bool> ResolveRoom() {
            var url = new Uri("https://kick.com/api/v2/channels/" + channel);
            using (var response = await metadata.GetAsync(url)) {
                // The control may be disposed while the request is pending; returning early keeps
                // the notice from touching disposed controls.
                if (IsDisposed || Disposing) return false;
                if (response.StatusCode == HttpStatusCode.NotFound) {
                    ShowNotice("No se encontró el canal @" + channel + " en Kick.", true);
                    return false;
                }
                response.EnsureSuccessStatusCode();
                var document = live.ObjectFrom(await response.Content.ReadAsStringAsync());
                if (IsDisposed || Disposing) return false;
                var room = live.ObjectFrom(KickLiveEvents.Field(document, "chatroom"));
                string channelId = Convert.ToString(KickLiveEvents.Field(document, "id"), CultureInfo.InvariantCulture);
                string roomChannelId = Convert.ToString(KickLiveEvents.Field(room, "channel_id"), CultureInfo.InvariantCulture);
                long id;
                if (!String.Equals(KickLiveEvents.Text(document, "slug"), channel,
                        StringComparison.OrdinalIgnoreCase) || channelId.Length == 0
                        || roomChannelId != channelId
                        || !long.TryParse(Convert.ToString(KickLiveEvents.Field(room, "id"), CultureInfo.InvariantCulture),
                            NumberStyles.None, CultureInfo.InvariantCulture, out id) || id <= 0) {
                    ShowNotice("Kick aún no muestra una sala de chat para @" + channel + ".", true);
                    return false;
                }
                live.SetRoom(id);
                // The handler is copied first so it cannot become null between the check and the
                // call; RoomIdentified is raised only when user_id parses as a positive long.
                var identified = RoomIdentified;
                long streamerId;
                if (identified != null && long.TryParse(Convert.ToString(
                        KickLiveEvents.Field(document, "user_id"),
                        CultureInfo.InvariantCulture), NumberStyles.None,
                        CultureInfo.InvariantCulture, out streamerId) && streamerId > 0) {
                    identified(streamerId.ToString(CultureInfo.InvariantCulture));
                }
                return true;
            }
        }

        public async void RefreshChat() {
            // Starts only when no refresh is running, the control is alive and its handle exists;
            // async void means every failure has to be handled inside.
            if (initializing || IsDisposed || Disposing || !IsHandleCreated) return;
            initializing = true;
            ShowNotice("Conectando con el chat de Kick…", false);
            try {
                if (!await ResolveRoom() || IsDisposed || Disposing) return;

                // After Kick recovers, retire only a dead renderer.
                // Its WebView2 user-data folder remains stable and reusable.
                if (replaceBrowser && browser != null) {
                    browser.Dispose();
                    browser = null;
                }
                replaceBrowser = false;
                // An initialized browser already has all its handlers, so it is only navigated
                // again; subscribing a second time would deliver every event twice.
                if (browser != null && browser.CoreWebView2 != null) {
                    browser.CoreWebView2.Navigate(popout.AbsoluteUri);
                    return;
                }

                // A fixed user-data folder under local application data, so a replaced browser
                // reuses the same profile.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MelveZo", "ChatPortable", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, root);
                if (IsDisposed || Disposing) return;
                browser = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Surface };
                Controls.Add(browser);
                // The notice stays in front of the new browser until a navigation succeeds.
                messagePanel.BringToFront();
                await browser.EnsureCoreWebView2Async(environment);
                if (IsDisposed || Disposing) return;

                var web = browser.CoreWebView2;
                web.Settings.IsStatusBarEnabled = false;
                web.Settings.AreDefaultContextMenusEnabled = false;
                web.Settings.IsGeneralAutofillEnabled = false;
                web.Settings.IsPasswordAutosaveEnabled = false;
                browser.ZoomFactor = 1.08;
                web.NavigationStarting += OnNavigationStarting;
                web.NavigationCompleted += OnNavigationCompleted;
                // These subscriptions and the following Network.enable call come before the first
                // navigation, so socket events from the first page load are received.
                web.GetDevToolsProtocolEventReceiver("Network.webSocketCreated").DevToolsProtocolEventReceived += OnSocketCreated;
                web.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived").DevToolsProtocolEventReceived += OnSocketFrame;
                web.GetDevToolsProtocolEventReceiver("Network.webSocketClosed").DevToolsProtocolEventReceived += OnSocketClosed;
                await web.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
                if (IsDisposed || Disposing) return;
                web.NewWindowRequested += delegate(object sender, CoreWebView2NewWindowRequestedEventArgs args) {
                    // A public chat embed has nowhere trustworthy to receive a
                    // child window or popup request. Never create one implicitly.
                    args.Handled = true;
                };
                web.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs args) {
                    // Every permission request from the page is denied.
                    args.State = CoreWebView2PermissionState.Deny;
                };
                web.ProcessFailed += OnBrowserProcessFailed;
                // The history bridge and the reader script are registered before the first
                // Navigate so the first document already gets them.
                await history.AttachAsync(web, "kick");
                if (IsDisposed || Disposing) return;
                await web.AddScriptToExecuteOnDocumentCreatedAsync(ReaderScript);
                if (IsDisposed || Disposing) return;
                web.Navigate(popout.AbsoluteUri);
            } catch (HttpRequestException) {
                if (!IsDisposed && !Disposing) ShowNotice("Kick no respondió para @" + channel + ". Vuelve a intentarlo.", true);
            } catch (TaskCanceledException) {
                if (!IsDisposed && !Disposing) ShowNotice("Se agotó la espera al conectar con Kick.", true);
            } catch (Exception) {
                if (!IsDisposed && !Disposing) {
                    replaceBrowser = true;
                    ShowNotice("No se pudo abrir el visor de Kick.", true);
                }
            } finally {
                initializing = false;
            }
        }

        void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e) {
            Uri target;
            e.Cancel = !Uri.TryCreate(e.Uri, UriKind.Absolute, out target)
                    || target.Scheme != Uri.UriSchemeHttps
                    || !target.IsDefaultPort
                    || !String.Equals(target.Host, "kick.com", StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(target.AbsolutePath.TrimEnd('/'), popout.AbsolutePath,
                            StringComparison.OrdinalIgnoreCase);
            if (!e.Cancel) {
                // Each allowed navigation starts a fresh page, so old socket ids are dropped and
                // live restarts from the current UTC time.
                kickSockets.Clear();
                live.Start(DateTimeOffset.UtcNow);
            }
        }

        void OnSocketCreated(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            if (IsDisposed || Disposing) return;
            var data = live.ObjectFrom(e.ParameterObjectAsJson);
            // Only Kick's realtime.*.platform.kick.com sockets are tracked;
            // frames from any other socket are ignored.
            Uri uri;
            // Besides the host, the url must use wss on the default port.
            if (!Uri.TryCreate(KickLiveEvents.Text(data, "url"), UriKind.Absolute, out uri)
                    || uri.Scheme != "wss"
                    || !uri.IsDefaultPort
                    || !uri.Host.StartsWith("realtime.", StringComparison.OrdinalIgnoreCase)
                    || !uri.Host.EndsWith(".platform.kick.com", StringComparison.OrdinalIgnoreCase))
                return;
            string requestId = KickLiveEvents.Text(data, "requestId");
            // Sockets without a request id are never tracked.
            if (requestId.Length > 0) kickSockets.Add(requestId);
        }

        void OnSocketClosed(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            if (!IsDisposed && !Disposing)
                kickSockets.Remove(KickLiveEvents.Text(live.ObjectFrom(e.ParameterObjectAsJson), "requestId"));
        }

        void OnSocketFrame(object sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e) {
            // With no tracked socket the frame JSON is not parsed at all.
            if (IsDisposed || Disposing || kickSockets.Count == 0) return;
            var data = live.ObjectFrom(e.ParameterObjectAsJson);
            if (!kickSockets.Contains(KickLiveEvents.Text(data, "requestId"))) return;
            var response = live.ObjectFrom(KickLiveEvents.Field(data, "response"));
            if (!Equals(KickLiveEvents.Field(response, "opcode"), 1)) return; // text only
            // The frame's text payload is handed to live together with its arrival time.
            live.Receive(KickLiveEvents.Text(response, "payloadData"), DateTimeOffset.UtcNow);
        }

        void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (IsDisposed || Disposing || replaceBrowser) return;
            if (e.IsSuccess) {
                messagePanel.Hide();
            } else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) {
                ShowNotice("No se pudo cargar el chat de Kick.", true);
            }
        }

        void OnBrowserProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs args) {
            // Only exits of the whole browser process or of a renderer mark the browser for
            // replacement; other failure kinds are ignored.
            if (IsDisposed || Disposing || (args.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited
                    && args.ProcessFailedKind != CoreWebView2ProcessFailedKind.RenderProcessExited)) return;
            replaceBrowser = true;
            ShowNotice("Se interrumpió el visor del chat.", true);
        }

        void ShowNotice(string text, bool canRetry) {
            notice.Text = text;
            retry.Visible = canRetry;
            messagePanel.Show();
            // Brought to the front so the notice covers the browser even after the browser was
            // added later.
            messagePanel.BringToFront();
        }

        protected override void Dispose(bool disposing) {
            // The HttpClient is released here; the browser and the panels are child controls and
            // are disposed by the base class.
            if (disposing) metadata.Dispose();
            base.Dispose(disposing);
        }
    }
}
