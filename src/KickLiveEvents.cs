/*
 * Turns Kick's realtime socket frames into overlay events without doing any I/O. Each frame is a
 * Pusher message whose data field is a string holding JSON. Receive keeps chat messages and host
 * events of the room given to SetRoom, drops chat ids already seen since Start and messages
 * created before it, and splits [emote:ID:NAME] tokens into image parts. ObjectFrom, Field and
 * Text also read the channel lookup reply and the DevTools event parameters for ChatView.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MelveZo {
    internal sealed class KickLiveEvents {
        static readonly Regex
            Emote = new Regex(@"\[emote:([0-9]{1,20}):([^\]\s]{1,100})\]", RegexOptions.CultureInvariant),
            Controls = new Regex(@"[\p{Cc}\u202A-\u202E\u2066-\u2069]+", RegexOptions.CultureInvariant);

        internal event Action<string, ChatPart[]> Chat;
        internal event Action<string, string> Host;

        /// <summary>
        /// MaxJsonLength also bounds the raw text length, and RecursionLimit the nesting depth, as
        /// in TwitchChatView.Fields; the length is ChatView's 1 MiB buffer, for the channel lookup.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer {
            MaxJsonLength = 1024 * 1024,
            RecursionLimit = 12
        };
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        readonly Queue<string> order = new Queue<string>();
        long room;
        DateTimeOffset since = DateTimeOffset.MinValue;

        /// <summary>
        /// A dictionary is returned as it is and a string is parsed; anything else, text longer
        /// than MaxJsonLength, bad JSON or a top level that is no object gives null.
        /// </summary>
        internal IDictionary<string, object> ObjectFrom(object value) {
            var row = value as IDictionary<string, object>;
            var text = value as string;
            if (row != null || string.IsNullOrEmpty(text) || text.Length > json.MaxJsonLength) return row;
            try { return json.DeserializeObject(text) as IDictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>Null for a missing key or a row that is no JSON object.</summary>
        internal static object Field(object row, string key) {
            var values = row as IDictionary<string, object>;
            object value;
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>"" unless the value is a string, so callers can test Length.</summary>
        internal static string Text(object row, string key) {
            return Field(row, key) as string ?? "";
        }

        /// <summary>Only events of this chat room are raised from now on.</summary>
        internal void SetRoom(long chatroomId) { room = chatroomId; }

        /// <summary>A new page: seen ids are forgotten and older messages are ignored.</summary>
        internal void Start(DateTimeOffset since) {
            this.since = since;
            seen.Clear();
            order.Clear();
        }

        internal void Receive(string payload, DateTimeOffset received) {
            var frame = ObjectFrom(payload);
            string name = Text(frame, "event");
            if (name != @"App\Events\ChatMessageEvent" && name != @"App\Events\StreamHostEvent") return;
            var data = ObjectFrom(Field(frame, "data"));
            long chatroom;
            if (!long.TryParse(Convert.ToString(Field(data, "chatroom_id"), CultureInfo.InvariantCulture),
                    NumberStyles.None, CultureInfo.InvariantCulture, out chatroom) || chatroom != room) return;
            if (name == @"App\Events\StreamHostEvent") { PublishHost(data); return; }

            string id = Convert.ToString(Field(data, "id"), CultureInfo.InvariantCulture);
            DateTimeOffset created;
            if (!DateTimeOffset.TryParse(Text(data, "created_at"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out created)) created = received;
            if (created < since) return;
            if (id.Length != 0) {
                // Reconnection can deliver the same message again; memory stays bounded as in
                // TwitchIrc.
                if (id.Length > 128 || !seen.Add(id)) return;
                order.Enqueue(id);
                if (order.Count > 4096) seen.Remove(order.Dequeue());
            }
            string user = Clean(Text(ObjectFrom(Field(data, "sender")), "username"));
            string content = Text(data, "content");
            if (Chat != null && user.Length != 0 && Clean(content).Length != 0) Chat(user, ParseBody(content));
        }

        /// <summary>
        /// Each [emote:ID:NAME] becomes an image part with Kick's emote address; the text between
        /// them stays plain.
        /// </summary>
        static ChatPart[] ParseBody(string content) {
            var parts = new List<ChatPart>();
            int at = 0;
            foreach (Match m in Emote.Matches(content)) {
                if (m.Index > at) parts.Add(new ChatPart(Controls.Replace(content.Substring(at, m.Index - at), " ")));
                parts.Add(new ChatPart(m.Groups[2].Value, "https://files.kick.com/emotes/" + m.Groups[1].Value + "/fullsize"));
                at = m.Index + m.Length;
            }
            if (at < content.Length) parts.Add(new ChatPart(Controls.Replace(content.Substring(at), " ")));
            return parts.ToArray();
        }

        /// <summary>
        /// "name · 12 espectadores", "name · 1 espectador", or the name alone without a count.
        /// </summary>
        void PublishHost(IDictionary<string, object> data) {
            string host = Clean(Text(data, "host_username"));
            if (Host == null || host.Length == 0) return;
            int viewers;
            if (int.TryParse(Convert.ToString(Field(data, "number_viewers"), CultureInfo.InvariantCulture),
                    NumberStyles.None, CultureInfo.InvariantCulture, out viewers))
                host += " · " + viewers + (viewers == 1 ? " espectador" : " espectadores");
            Host("Host · Kick", host);
        }

        static string Clean(string value) { return Controls.Replace(value, " ").Trim(); }
    }
}
