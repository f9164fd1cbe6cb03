/*
 * Feeds raw Kick socket frames into KickLiveEvents and raw IRC lines into TwitchIrc, then checks
 * what their Chat, Host and Notice events report. Each test class subscribes in its constructor
 * and turns every event into one string: text parts are joined by '|', with an emote's URL after
 * '='. An assertion can then compare the whole sequence of raised events at once. The Kick side
 * calls SetRoom and Start before any Receive, since the room filters frames and the start time
 * filters older messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MelveZo.Tests {
    public class KickLiveEventsTests {
        readonly KickLiveEvents live = new KickLiveEvents();
        readonly List<string> chat = new List<string>(), hosts = new List<string>();
        /// <summary>
        /// This time goes both to Start and to each Receive; a message stamped before it is
        /// dropped, as the second test shows.
        /// </summary>
        readonly DateTimeOffset start = new DateTimeOffset(2026, 12, 15, 20, 0, 0, TimeSpan.Zero);

        public KickLiveEventsTests() {
            live.Chat += (user, parts) => chat.Add(user + ": " + string.Join("|", parts.Select(p => p.Text + (p.Url == null ? "" : "=" + p.Url))));
            live.Host += (title, detail) => hosts.Add(title + " / " + detail);
            // Only frames whose chatroom_id is 678 raise events; other rooms are ignored.
            live.SetRoom(678);
            live.Start(start);
        }

        /// <summary>
        /// Builds a frame the way the socket delivers it: data is itself a JSON string, so the
        /// inner JSON is serialized again as a quoted, escaped string rather than nested as an
        /// object.
        /// </summary>
        static string Frame(string name, string data) {
            return "{\"event\":\"App\\\\Events\\\\" + name + "\",\"channel\":\"chatrooms.678.v2\",\"data\":" +
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data) + "}";
        }

        /// <summary>
        /// content and created are pasted in unescaped, so the test text must hold no quotes or
        /// backslashes.
        /// </summary>
        static string Message(string id, int room, string created, string content) {
            return Frame("ChatMessageEvent", "{\"id\":\"" + id + "\",\"chatroom_id\":" + room + ",\"content\":\"" + content +
                "\",\"created_at\":\"" + created + "\",\"sender\":{\"id\":5,\"username\":\"Lupe\"}}");
        }

        [Fact]
        public void MessageWithTwoEmotesBecomesImageParts() {
            live.Receive(Message("a1", 678, "2026-12-15T20:00:05+00:00", "hola [emote:37226:KEKW] y [emote:39:Clap]!"), start);
            // The content splits into five parts: "hola ", KEKW with a URL built from id 37226, "
            // y ", Clap from id 39, and "!". The name after the id becomes the part's text.
            Assert.Equal(new[] { "Lupe: hola |KEKW=https://files.kick.com/emotes/37226/fullsize| y |Clap=https://files.kick.com/emotes/39/fullsize|!" }, chat);
        }

        [Fact]
        public void IgnoresOtherRoomsRepeatsOlderMessagesAndBadFrames() {
            // Only b3 (once) and b4 get through. b1 is another room, b2 is one second before
            // start, the second b3 repeats an id, and the last two frames are cut short or carry
            // non-JSON data and are dropped without throwing.
            live.Receive(Message("b1", 999, "2026-12-15T20:00:05Z", "otra sala"), start);
            live.Receive(Message("b2", 678, "2026-12-15T19:59:59Z", "antes"), start);
            live.Receive(Message("b3", 678, "2026-12-15T20:00:05Z", "una vez"), start);
            live.Receive(Message("b3", 678, "2026-12-15T20:00:05Z", "una vez"), start);
            // A created_at that cannot be parsed does not reject the message.
            live.Receive(Message("b4", 678, "no es fecha", "sin fecha"), start);
            live.Receive("{\"event\":", start);
            live.Receive(Frame("ChatMessageEvent", "not json"), start);
            Assert.Equal(new[] { "Lupe: una vez", "Lupe: sin fecha" }, chat);
            // Calling Start again forgets the ids already seen, so b3 is raised a second time.
            live.Start(start);
            live.Receive(Message("b3", 678, "2026-12-15T20:00:05Z", "de nuevo"), start);
            Assert.Equal("Lupe: de nuevo", chat.Last());
        }

        [Fact]
        public void HostEventsNameTheViewers() {
            // One viewer takes the singular word and twelve the plural. A missing count leaves
            // only the name, optional_message does not reach the detail, and room 5 is ignored, so
            // three lines result.
            live.Receive(Frame("StreamHostEvent", "{\"chatroom_id\":678,\"host_username\":\"Ana\",\"number_viewers\":1}"), start);
            live.Receive(Frame("StreamHostEvent", "{\"chatroom_id\":678,\"host_username\":\"Beto\",\"number_viewers\":12,\"optional_message\":\"hola\"}"), start);
            live.Receive(Frame("StreamHostEvent", "{\"chatroom_id\":678,\"host_username\":\"Cris\"}"), start);
            live.Receive(Frame("StreamHostEvent", "{\"chatroom_id\":5,\"host_username\":\"Otro\",\"number_viewers\":3}"), start);
            Assert.Equal(new[] { "Host · Kick / Ana · 1 espectador", "Host · Kick / Beto · 12 espectadores", "Host · Kick / Cris" }, hosts);
        }
    }

    public class TwitchIrcTests {
        /// <summary>
        /// The login given here is the channel; a PRIVMSG to any other channel is ignored.
        /// </summary>
        readonly TwitchIrc irc = new TwitchIrc("melvezo");
        readonly List<string> chat = new List<string>(), notices = new List<string>(), rooms = new List<string>();

        public TwitchIrcTests() {
            irc.Chat += (user, parts) => chat.Add(user + ": " + string.Join("|", parts.Select(p => p.Text + (p.Url == null ? "" : "=" + p.Url))));
            irc.Notice += (title, detail) => notices.Add(title + " / " + detail);
            irc.RoomIdentified += rooms.Add;
        }

        [Fact]
        public void EmoteRangesCountCodePoints() {
            // The emoji is one code point but two UTF-16 chars. Range 2-6 selects "Kappa" only
            // when counted in code points; a UTF-16 count would be off by one.
            irc.Receive("@display-name=Ana;emotes=25:2-6;id=1;room-id=12 :ana!ana@ana.tmi.twitch.tv PRIVMSG #melvezo :\U0001F600 Kappa hi");
            Assert.Equal(new[] { "Ana: \U0001F600 |Kappa=https://static-cdn.jtvnw.net/emoticons/v2/25/default/dark/2.0| hi" }, chat);
        }

        [Fact]
        public void ReadsActionsLinesAndTagEscapes() {
            // One Receive may carry several CRLF-separated lines, each handled on its own.
            irc.Receive(":bob!bob@bob.tmi.twitch.tv PRIVMSG #melvezo :\u0001ACTION saluda\u0001\r\n" +
                "@display-name=Luz\\sMar;id=2 :luz!luz@luz PRIVMSG #melvezo :a\\:b\r\n" +
                "@id=3 :eve!eve@eve PRIVMSG #otro :no");
            // The ACTION wrapper is stripped, and bob, who has no display-name tag, is named by
            // the login in the prefix. The \s escape in a tag becomes a space while a backslash
            // sequence in the message text stays literal, and the #otro line raises nothing.
            Assert.Equal(new[] { "bob: saluda", "Luz Mar: a\\:b" }, chat);
        }

        [Fact]
        public void DropsRepeatedIdsAndRaisesEachRoomOnce() {
            string line = "@id=9;room-id=77 :ana!ana@ana PRIVMSG #melvezo :hola";
            // The repeated id 9 raises chat only once.
            irc.Receive(line);
            irc.Receive(line);
            // room-id 77 was already reported from the PRIVMSG tags, so ROOMSTATE 77 adds nothing
            // and only 78 is new.
            irc.Receive("@room-id=77 :tmi.twitch.tv ROOMSTATE #melvezo");
            irc.Receive("@room-id=78 :tmi.twitch.tv ROOMSTATE #melvezo");
            Assert.Single(chat);
            Assert.Equal(new[] { "77", "78" }, rooms);
        }

        [Fact]
        public void NoticesForRaidsSubsAndGifts() {
            // Seven USERNOTICEs give six notices, since announcement raises none. A raid is named
            // by msg-param-displayName, else by msg-param-login, never by the sender's
            // display-name, and a count of 1 is singular.
            foreach (string tags in new[] {
                "display-name=X;msg-id=raid;msg-param-displayName=Raider;msg-param-viewerCount=1",
                "login=x;msg-id=raid;msg-param-login=raider2;msg-param-viewerCount=25",
                "display-name=Sofi;msg-id=sub", "display-name=Sofi;msg-id=resub",
                "display-name=Sofi;msg-id=subgift;msg-param-recipient-display-name=Leo",
                "display-name=Sofi;msg-id=submysterygift", "display-name=Sofi;msg-id=announcement" })
                irc.Receive("@" + tags + " :tmi.twitch.tv USERNOTICE #melvezo :texto");
            Assert.Equal(new[] { "Raid · Twitch / Raider · 1 espectador", "Raid · Twitch / raider2 · 25 espectadores",
                "Suscripción · Twitch / Sofi", "Renovación · Twitch / Sofi", "Sub de regalo · Twitch / Sofi → Leo",
                "Subs de regalo · Twitch / Sofi" }, notices);
        }
    }
}
