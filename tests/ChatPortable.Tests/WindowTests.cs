/*
 * Drives Overlay, TwitchChatView and ChatView inside real forms, feeding them IRC lines, DevTools
 * socket events read from a file, and HTTP replies through FakeHandler. It checks toasts, history,
 * menus, saved window settings and reported rooms. The constructor gives each test a fresh folder
 * as XDG_DATA_HOME, with settings under MelveZo/ChatPortable, and names the events file through
 * WEBVIEW2_DEVTOOLS_EVENTS. Tests write that file before showing a view. They reach private fields
 * by name and pump the message loop so timers and callbacks run before asserting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace MelveZo.Tests {
    /// <summary>Windows under Xvfb, with the settings folder in a temporary XDG_DATA_HOME.</summary>
    public class WindowTests : IDisposable {
        /// <summary>
        /// A new GUID folder per instance; xUnit creates one instance per test, so settings never
        /// carry over between tests.
        /// </summary>
        readonly string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly string events;

        public WindowTests() {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.CreateDirectory(Path.Combine(data, "MelveZo", "ChatPortable"));
            events = Path.Combine(data, "events.txt");
            Environment.SetEnvironmentVariable("WEBVIEW2_DEVTOOLS_EVENTS", events);
        }

        public void Dispose() {
            // XDG_DATA_HOME is left pointing at the deleted folder; the next test's constructor
            // sets it again.
            Environment.SetEnvironmentVariable("WEBVIEW2_DEVTOOLS_EVENTS", null);
            Directory.Delete(data, true);
        }

        static ChannelSettings Channel(string platform, string name) {
            ChannelSettings value; string error;
            // The parse error is ignored; these tests pass names that parse, so value is a usable
            // channel.
            ChannelSettings.TryParse(platform, name, out value, out error);
            return value;
        }

        static void Click(ToolStripItemCollection items, params string[] path) {
            // Matches the exact item text, including spaces and "%"; First throws if no item
            // matches, and each further name descends into that item's drop-down.
            var item = items.Cast<ToolStripItem>().First(i => i.Text == path[0]);
            if (path.Length == 1) item.PerformClick();
            else Click(((ToolStripMenuItem)item).DropDownItems, path.Skip(1).ToArray());
        }

        static void Menu(Overlay overlay, params string[] path) {
            // The menu is rebuilt before each click so its items exist and reflect the overlay's
            // current state.
            Reflect.Call(overlay, "BuildMenu");
            Click(Reflect.Get<ContextMenuStrip>(overlay, "menu").Items, path);
        }

        /// <summary>A DevTools event line for the WebView2 stand-in's feed.</summary>
        static string Frame(string requestId, string payload) {
            // opcode 1 marks a WebSocket text frame, and payloadData holds the frame's text.
            return "Network.webSocketFrameReceived " + new JavaScriptSerializer().Serialize(new { requestId, response = new { opcode = 1, payloadData = payload } });
        }

        [Fact]
        public void WindowSettingsAreFittedAtStartAndSavedFromTheMenu() {
            string file = Path.Combine(data, "MelveZo", "ChatPortable", "ventana.txt");
            // Left, top, width, height, opacity and a last field: an off-screen position, a
            // too-small size and a low opacity.
            File.WriteAllLines(file, new[] { "5000", "-40", "100", "100", "40", "0" });
            using (var overlay = new Overlay(Channel("twitch", "melvezo"), false)) {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // The window is fitted to 310x200 at the working area's top-right corner, and
                // opacity 40 is raised to 60.
                Assert.Equal(new Rectangle(area.Right - 310, area.Top, 310, 200), overlay.Bounds);
                Assert.Equal(60, Reflect.Get<int>(overlay, "alpha"));
                overlay.Show();
                Reflect.Pump(300);
                // Choosing 85 % rewrites the whole file with the fitted bounds, so the fitting
                // done at start is saved too; the last field stays 0.
                Menu(overlay, "Opacidad", "85 %");
                Assert.Equal(new[] { (area.Right - 310).ToString(), area.Top.ToString(), "310", "200", "85", "0" }, File.ReadAllLines(file));
                overlay.Close();
            }
        }

        [Fact]
        public void LockedModeShowsToastsAndNoticesReachActividad() {
            using (var overlay = new Overlay(Channel("twitch", "melvezo"), false)) {
                overlay.Show();
                Reflect.Pump(300);
                // The overlay's source view owns a TwitchIrc; feeding it directly skips the
                // socket.
                var irc = Reflect.Get<TwitchIrc>(Reflect.Get<TwitchChatView>(overlay, "source"), "events");
                var cards = Reflect.Get<IList>(Reflect.Get<MessageToasts>(overlay, "bubbles"), "cards");
                irc.Receive("@id=1 :ana!ana@ana PRIVMSG #melvezo :hola");
                Assert.Single(cards);
                // A raid adds a second card and a history entry: its title indented by three
                // spaces, then its detail.
                irc.Receive("@msg-id=raid;msg-param-displayName=Raider;msg-param-viewerCount=25 :tmi.twitch.tv USERNOTICE #melvezo");
                Assert.Equal(2, cards.Count);
                string history = Reflect.Get<RichTextBox>(overlay, "eventHistory").Text;
                Assert.Contains("   Raid · Twitch", history);
                Assert.Contains("Raider · 25 espectadores", history);

                // Opening the history clears the cards, and later chat messages make no new ones.
                Menu(overlay, "Abrir historial");
                Assert.Empty(cards);
                irc.Receive("@id=2 :ana!ana@ana PRIVMSG #melvezo :otra");
                Assert.Empty(cards);
                // A local raid test still makes a card while the history is open; the local emote
                // test adds none.
                Menu(overlay, "Probar una raid (local)");
                Assert.Single(cards);
                Menu(overlay, "Probar emotes (local)");
                Assert.Single(cards);
                // After pausing, the card from the raid test is gone and a new message makes none.
                Menu(overlay, "Pausar avisos");
                irc.Receive("@id=3 :ana!ana@ana PRIVMSG #melvezo :pausado");
                Assert.Empty(cards);
                overlay.Close();
            }
        }

        [Fact]
        public void TwitchViewReadsFramesOfItsPageSocketOnly() {
            // Socket 1 is created with the Twitch IRC address. Socket 2 never was, so its frame is
            // ignored even though it holds a valid message.
            File.WriteAllLines(events, new[] {
                "Network.webSocketCreated {\"requestId\":\"1\",\"url\":\"wss://irc-ws.chat.twitch.tv/\"}",
                Frame("2", "@id=8 :eve!eve@eve PRIVMSG #melvezo :otro socket"),
                Frame("1", "@id=9;emotes=25:0-4;room-id=123 :ana!ana@ana PRIVMSG #melvezo :Kappa hola") });
            var messages = new List<string>();
            var rooms = new List<string>();
            using (var host = new Form())
            using (var view = new TwitchChatView("Melvezo")) {
                view.MessageArrived += (user, parts) => messages.Add(user + ": " + parts[0].Url + parts[1].Text);
                view.RoomIdentified += rooms.Add;
                host.Controls.Add(view);
                host.Show();
                // Waits up to 6 s for the first message; disposing the view ends it before the
                // lists are checked.
                Reflect.Pump(6000, () => messages.Count > 0);
            }
            Assert.Equal(new[] { "ana: https://static-cdn.jtvnw.net/emoticons/v2/25/default/dark/2.0 hola" }, messages);
            Assert.Equal(new[] { "123" }, rooms);
        }

        [Fact]
        public void KickViewFindsTheRoomThenReadsChatAndHosts() {
            var serializer = new JavaScriptSerializer();
            // The data field of a Kick frame is a JSON string, so the body is serialized twice.
            Func<string, object, string> pusher = (name, body) => serializer.Serialize(new Dictionary<string, object> {
                { "event", "App\\Events\\" + name }, { "channel", "chatrooms.678.v2" }, { "data", serializer.Serialize(body) } });
            File.WriteAllLines(events, new[] {
                "Network.webSocketCreated {\"requestId\":\"k\",\"url\":\"wss://realtime.us2.platform.kick.com/app/key?protocol=7\"}",
                Frame("k", pusher("ChatMessageEvent", new { id = "m1", chatroom_id = 678, content = "hola [emote:37226:KEKW]", sender = new { username = "Lupe" } })),
                Frame("k", pusher("StreamHostEvent", new { chatroom_id = 678, host_username = "Beto", number_viewers = 12 })) });
            var seen = new List<string>();
            using (var host = new Form())
            using (var view = new ChatView("foo_bar")) {
                // The channel lookup is answered through the view's metadata client; chatroom 678
                // matches the frames' chatroom_id.
                new FakeHandler().Into(Reflect.Get<HttpClient>(view, "metadata")).Replies["https://kick.com/api/v2/channels/foo_bar"] =
                    "{\"id\":12345,\"user_id\":99,\"slug\":\"foo_bar\",\"chatroom\":{\"id\":678,\"channel_id\":12345}}";
                view.RoomIdentified += id => seen.Add("room " + id);
                view.MessageArrived += (user, parts) => seen.Add(user + ": " + parts[0].Text + parts[1].Url);
                view.HostArrived += (title, detail) => seen.Add(title + " / " + detail);
                host.Controls.Add(view);
                host.Show();
                Reflect.Pump(7000, () => seen.Count > 2);
            }
            // The room reported is user_id 99, not chatroom 678 or channel 12345. The message has
            // no created_at and still shows, and events arrive in the order room, message, host.
            Assert.Equal(new[] { "room 99", "Lupe: hola https://files.kick.com/emotes/37226/fullsize", "Host · Kick / Beto · 12 espectadores" }, seen);
        }

        [Fact]
        public void KickViewWithoutNetworkOffersToReload() {
            using (var host = new Form())
            using (var view = new ChatView("foo_bar")) {
                // No reply is registered yet, so the channel lookup throws as offline.
                var web = new FakeHandler().Into(Reflect.Get<HttpClient>(view, "metadata"));
                var notice = Reflect.Get<Label>(view, "notice");
                var retry = Reflect.Get<Button>(view, "retry");
                host.Controls.Add(view);
                host.Show();
                // An unreachable service shows the no-response notice and the retry button.
                Reflect.Pump(3000, () => retry.Visible);
                Assert.Equal("Kick no respondió para @foo_bar. Vuelve a intentarlo.", notice.Text);
                // With a 404 registered, retry runs the lookup again and the notice changes to
                // "not found".
                web.Codes["https://kick.com/api/v2/channels/foo_bar"] = HttpStatusCode.NotFound;
                retry.PerformClick();
                Reflect.Pump(3000, () => notice.Text.StartsWith("No se"));
                Assert.Equal("No se encontró el canal @foo_bar en Kick.", notice.Text);
            }
        }
    }
}
