/*
 * Turns raw chat frames into overlay events without doing any I/O. Receive splits a frame into
 * lines and keeps only lines that match Line and name the configured channel. It parses each
 * line's tag block into a dictionary that is always read through Tag, which undoes escapes. A new
 * valid room id raises RoomIdentified. Chat messages pass an id-based duplicate filter and raise
 * Chat with parts built by ParseBody and EmoteRanges, while server announcements go to
 * PublishNotice. The seen set, the order queue and lastRoomId carry state from one Receive call to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MelveZo
{
    // This type is free of I/O: it only interprets received chat lines.
    internal sealed class TwitchIrc
    {
        // One single-line message: optional tags, sender, a command,
        // a channel and the rest of the line.
        private static readonly Regex
            Line = new Regex(@"\A(?:@(?<tags>[^ ]+) )?:(?<sender>[^ ]+) (?<command>PRIVMSG|USERNOTICE|ROOMSTATE) #(?<channel>[A-Za-z0-9_]+)(?: :(?<body>.*))?\z", RegexOptions.Compiled | RegexOptions.CultureInvariant),
            Escape = new Regex(@"\\(.)", RegexOptions.CultureInvariant),
            Controls = new Regex(@"[\p{Cc}\u202A-\u202E\u2066-\u2069]+", RegexOptions.CultureInvariant),
            EmoteGroup = new Regex(@"\A([A-Za-z0-9_-]{1,100}):(.*)\z", RegexOptions.CultureInvariant);

        internal event Action<string, ChatPart[]> Chat;
        internal event Action<string> RoomIdentified;
        internal event Action<string, string> Notice;

        private readonly string channel;
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        private readonly Queue<string> order = new Queue<string>();
        private string lastRoomId;

        internal TwitchIrc(string channel) { this.channel = channel; }

        /// <summary>
        /// Converts the emotes tag into char ranges of body. Tag offsets count code points, so
        /// points maps each code-point index to its char index and ends with body.Length. For
        /// example, body "😀 hi" gives points [0,2,3,4,5], so the range "0-0" becomes Start 0, End
        /// 2. Ranges with bad numbers, with start after end, or reaching past the last code point
        /// are dropped. The result is sorted by Start but may still overlap.
        /// </summary>
        private static List<EmoteRange> EmoteRanges(string body, string tag)
        {
            var result = new List<EmoteRange>();
            // An empty or oversized tag, or an oversized body, yields no ranges, so the whole
            // message is shown as plain text.
            if (tag.Length == 0 || tag.Length > 16000 || body.Length > 4096) return result;
            var points = new List<int>(body.Length + 1);
            for (int i = 0; i < body.Length; i++)
            {
                points.Add(i);
                if (char.IsSurrogatePair(body, i)) i++;
            }
            points.Add(body.Length);
            foreach (string group in tag.Split('/'))
            {
                Match m = EmoteGroup.Match(group);
                if (!m.Success) continue;
                foreach (string range in m.Groups[2].Value.Split(','))
                {
                    int dash = range.IndexOf('-');
                    int s, e;
                    // NumberStyles.None rejects signs and spaces, and dash >= 1 requires at least
                    // one digit before the dash.
                    if (dash >= 1 && int.TryParse(range.Substring(0, dash), NumberStyles.None, CultureInfo.InvariantCulture, out s)
                        && int.TryParse(range.Substring(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out e)
                        && e >= s && e < points.Count - 1)
                    {
                        result.Add(new EmoteRange { Start = points[s], End = points[e + 1], Id = m.Groups[1].Value });
                    }
                }
            }
            result.Sort((a, b) => a.Start.CompareTo(b.Start));
            return result;
        }

        /// <summary>
        /// Walks the sorted ranges with the cursor at. A range that starts before the cursor
        /// overlaps an earlier emote and is skipped. Emote text that is longer than 120 chars,
        /// blank, or contains control or bidi chars also stays part of the surrounding text.
        /// </summary>
        private static ChatPart[] ParseBody(string body, string tag)
        {
            List<EmoteRange> ranges = EmoteRanges(body, tag);
            // Only the no-emote path trims; text between emotes keeps its spaces so that words
            // stay apart.
            if (ranges.Count == 0) return new[] { new ChatPart(Clean(body), null) };
            var parts = new List<ChatPart>();
            int at = 0;
            foreach (EmoteRange range in ranges)
            {
                if (range.Start < at) continue;
                string text = body.Substring(range.Start, range.End - range.Start);
                if (text.Length > 120 || Controls.IsMatch(text) || string.IsNullOrWhiteSpace(text)) continue;
                if (range.Start > at) parts.Add(new ChatPart(Controls.Replace(body.Substring(at, range.Start - at), " "), null));
                // The id was limited by EmoteGroup to letters, digits, underscores and hyphens
                // before it is placed in the URL.
                parts.Add(new ChatPart(text, "https://static-cdn.jtvnw.net/emoticons/v2/" + range.Id + "/default/dark/2.0"));
                at = range.End;
            }
            if (at < body.Length) parts.Add(new ChatPart(Controls.Replace(body.Substring(at), " "), null));
            return parts.ToArray();
        }

        private sealed class EmoteRange
        {
            internal int Start, End;
            internal string Id;
        }

        /// <summary>
        /// A frame over 262144 chars is dropped whole. Otherwise each line is handled on its own,
        /// with a trailing carriage return removed.
        /// </summary>
        internal void Receive(string frame)
        {
            if (string.IsNullOrEmpty(frame) || frame.Length > 262144) return;
            foreach (string raw in frame.Split('\n'))
            {
                Match m = Line.Match(raw.TrimEnd('\r'));
                if (!m.Success || !string.Equals(channel, m.Groups["channel"].Value, StringComparison.OrdinalIgnoreCase)) continue;
                var tags = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string pair in m.Groups["tags"].Value.Split(';'))
                {
                    int eq = pair.IndexOf('=');
                    // Pairs with an empty key or no '=' are skipped, and a repeated key keeps its
                    // last value. A line without tags yields one empty pair, which is ignored.
                    if (eq > 0) tags[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }
                // The room id appears in PRIVMSG, USERNOTICE and ROOMSTATE; it is forwarded
                // once per change rather than once per message.
                string roomId = Tag(tags, "room-id");
                ulong roomNumber;
                // The id must be 1 to 20 digits and parse as a nonzero ulong. An invalid id leaves
                // lastRoomId unchanged.
                if (roomId != lastRoomId && roomId.Length <= 20 && ulong.TryParse(roomId, NumberStyles.None, CultureInfo.InvariantCulture, out roomNumber) && roomNumber > 0)
                {
                    lastRoomId = roomId;
                    if (RoomIdentified != null) RoomIdentified(roomId);
                }
                // ROOMSTATE lines only feed the room id and never enter the duplicate filter.
                if (m.Groups["command"].Value == "ROOMSTATE") continue;
                string id = Tag(tags, "id");
                if (id.Length != 0)
                {
                    // Reconnection can deliver the same chat line again. Keep memory bounded.
                    if (id.Length > 128 || !seen.Add(id)) continue;
                    order.Enqueue(id);
                    // Eviction is first-in, first-out: after 4096 newer ids, an old id is
                    // forgotten and a replay of it passes again. Lines without an id are never
                    // filtered.
                    if (order.Count > 4096) seen.Remove(order.Dequeue());
                }
                if (m.Groups["command"].Value == "PRIVMSG")
                {
                    string user = Tag(tags, "display-name");
                    if (user.Length == 0) user = m.Groups["sender"].Value.Split('!')[0];
                    string text = m.Groups["body"].Value;
                    if (text.StartsWith("\u0001ACTION ", StringComparison.Ordinal)) text = text.Substring(8).TrimEnd('\u0001');
                    user = Clean(user);
                    // ParseBody gets the uncleaned text because emote offsets refer to it.
                    // Cleaning is used here only to reject empty senders or messages.
                    if (Chat != null && user.Length != 0 && Clean(text).Length != 0) Chat(user, ParseBody(text, Tag(tags, "emotes")));
                }
                else if (m.Groups["sender"].Value == "tmi.twitch.tv") PublishNotice(tags);
            }
        }

        /// <summary>
        /// Maps msg-id to a label and ignores unknown kinds. For a raid, the raider's name replaces
        /// the display-name or login. The final text is cleaned.
        /// </summary>
        private void PublishNotice(Dictionary<string, string> tags)
        {
            if (Notice == null) return;
            string host = Tag(tags, "display-name");
            if (host.Length == 0) host = Tag(tags, "login");
            string id = Tag(tags, "msg-id"), label, extra = "";
            switch (id)
            {
                case "raid":
                    label = "Raid";
                    string raider = Tag(tags, "msg-param-displayName");
                    if (raider.Length == 0) raider = Tag(tags, "msg-param-login");
                    if (raider.Length > 0) host = raider;
                    int viewers;
                    // A viewer count of "1" adds " · 1 espectador", and "25" adds " · 25
                    // espectadores". A missing or non-numeric count adds nothing.
                    if (int.TryParse(Tag(tags, "msg-param-viewerCount"), NumberStyles.None, CultureInfo.InvariantCulture, out viewers)) extra = " · " + viewers + (viewers == 1 ? " espectador" : " espectadores");
                    break;
                case "sub": label = "Suscripción"; break;
                case "resub": label = "Renovación"; break;
                case "subgift":
                    label = "Sub de regalo";
                    string recipient = Tag(tags, "msg-param-recipient-display-name");
                    if (recipient.Length > 0) extra = " → " + recipient;
                    break;
                case "submysterygift": label = "Subs de regalo"; break;
                default: return;
            }
            if (host.Length == 0) return;
            Notice(label + " · Twitch", Clean(host + extra));
        }

        /// <summary>
        /// Returns "" for a missing tag, so callers test Length rather than null. Any other escaped
        /// char becomes itself.
        /// </summary>
        private static string Tag(Dictionary<string, string> tags, string name)
        {
            string value;
            if (!tags.TryGetValue(name, out value)) return "";
            // IRCv3 text escapes: \s space, \r/\n line breaks, \: semicolon, \\ backslash.
            return Escape.Replace(value, delegate(Match match)
            {
                switch (match.Groups[1].Value)
                {
                    case "s": case "r": case "n": return " ";
                    case ":": return ";";
                    default: return match.Groups[1].Value;
                }
            });
        }

        /// <summary>
        /// Each run of control or bidi chars becomes one space before trimming.
        /// </summary>
        private static string Clean(string value) { return Controls.Replace(value, " ").Trim(); }
    }
}
