/*
 * Builds one map from chat emote code to image address for a channel by fetching channel emote
 * records from three services, along with their cached global sets, and merging them. LoadAsync
 * starts the global fetch first. It then finds a numeric twitch ID in one of three ways: taken
 * directly from the user ID, read from the first service's record for "kick", or looked up as a
 * room by login. That ID drives the remaining channel fetches. Each request goes through Fetch,
 * which turns a 404 into an empty Part and the caught failures into a Part marked Failed, so one
 * bad service never stops the others. The readers walk the parsed JSON through Field and Rows,
 * which yield null or empty on any shape mismatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MelveZo
{
    internal static class EmoteCatalog
    {
        private const string SevenTv = "https://7tv.io/v3/";
        private const string BetterTtv = "https://api.betterttv.net/3/cached/";
        private const string Franker = "https://api.frankerfacez.com/v1/";
        /// <summary>
        /// Caps both the buffered response body and the JSON length the serializer accepts.
        /// </summary>
        private const int MaxPayload = 24 * 1024 * 1024;
        /// <summary>
        /// A single client is shared by every fetch. With redirects off, a 3xx reply is not
        /// followed; EnsureSuccessStatusCode then rejects it, and it becomes a Failed Part.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler
        {
            UseCookies = false,
            AllowAutoRedirect = false,
            SslProtocols = SslProtocols.Tls12,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        })
        {
            // A slow service cancels the request, and Fetch turns that cancellation into a Failed
            // Part.
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = MaxPayload
        };
        /// <summary>
        /// Guards globals and globalsLoaded. Because globals holds the pending or finished task,
        /// concurrent callers share one global fetch.
        /// </summary>
        private static readonly object globalLock = new object();
        private static Task<Part[]> globals;
        private static DateTime globalsLoaded;
        /// <summary>
        /// The \A and \z anchors reject a trailing newline. These patterns screen values before
        /// they are placed into request paths and image addresses.
        /// </summary>
        private static readonly Regex numericId = new Regex(@"\A[0-9]{1,24}\z");
        private static readonly Regex emoteId = new Regex(@"\A[a-zA-Z0-9_-]{1,64}\z");

        /// <summary>
        /// Holds the result of one fetch. TwitchId is set only by readers that find it, Failed only
        /// by Fetch's error path, and Codes compares ordinally so codes that differ in case stay
        /// distinct.
        /// </summary>
        private sealed class Part
        {
            internal string TwitchId;
            internal bool Failed;
            internal readonly Dictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.Ordinal);
        }
        public static async Task<Dictionary<string, string>> LoadAsync(string platform, string channelLogin,
            string platformUserId)
        {
            Task<Part[]> g = Globals();
            bool twitch = string.Equals(platform, "twitch", StringComparison.OrdinalIgnoreCase);
            bool kick = string.Equals(platform, "kick", StringComparison.OrdinalIgnoreCase);
            // A non-digit or missing user ID gives null, which skips the ID-based lookups.
            string sourceId = Numeric(platformUserId);
            // Placeholders let WhenAll always receive three tasks, even when a source is not
            // queried.
            Task<Part> sevenChannel = Empty();
            Task<Part> betterChannel = Empty();
            Task<Part> frankerChannel = Empty();
            if ((twitch || kick) && sourceId != null)
            {
                string owner = twitch ? "twitch/" : "kick/";
                sevenChannel = Fetch(SevenTv + "users/" + owner + sourceId, ReadSeven);
            }
            // For "kick" the user record must finish first, because its connections carry the
            // twitch ID. For example, kick user 123 has a TWITCH connection with id 456, so
            // twitchId becomes "456".
            string twitchId = twitch ? sourceId : kick ? (await sevenChannel.ConfigureAwait(false)).TwitchId : null;
            if (twitchId != null)
            {
                frankerChannel = Fetch(Franker + "room/id/" + twitchId, ReadFranker);
                betterChannel = Fetch(BetterTtv + "users/twitch/" + twitchId, ReadBetter);
            }
            else if (twitch && Regex.IsMatch(channelLogin ?? "", @"\A[A-Za-z0-9_]{1,32}\z"))
            {
                // Fallback for "twitch" without a usable numeric ID. The room looked up by login
                // supplies twitch_id for the other two fetches.
                frankerChannel = Fetch(Franker + "room/" + channelLogin, ReadFranker);
                twitchId = (await frankerChannel.ConfigureAwait(false)).TwitchId;
                if (twitchId != null)
                {
                    betterChannel = Fetch(BetterTtv + "users/twitch/" + twitchId, ReadBetter);
                    sevenChannel = Fetch(SevenTv + "users/twitch/" + twitchId, ReadSeven);
                }
            }
            // Merge order follows this array. Later parts overwrite earlier ones on a shared code,
            // so the first service's channel set wins.
            Part[] parts = await Task.WhenAll(frankerChannel, betterChannel, sevenChannel).ConfigureAwait(false);
            Part[] global = await g.ConfigureAwait(false);
            Dictionary<string, string> output = new Dictionary<string, string>(StringComparer.Ordinal);
            // Globals are merged before channel parts so that a channel code replaces a global
            // one.
            foreach (Part part in global) Merge(output, part);
            foreach (Part part in parts) Merge(output, part);
            return output;
        }

        /// <summary>
        /// A pending task is never replaced. A finished one is refreshed after 15 minutes, or after
        /// 30 seconds if any part failed. globalsLoaded is stamped when the request starts, so a
        /// fetch that fails 10 seconds in is retried by the first call 30 seconds after it began.
        /// </summary>
        private static Task<Part[]> Globals()
        {
            lock (globalLock)
            {
                TimeSpan age = DateTime.UtcNow - globalsLoaded;
                if (globals == null || (globals.IsCompleted && (age >= TimeSpan.FromMinutes(15)
                    || (age >= TimeSpan.FromSeconds(30) && Array.Exists(globals.Result, p => p.Failed)))))
                {
                    globalsLoaded = DateTime.UtcNow;
                    // Order matters for merging: the first service's global codes override the
                    // other two.
                    globals = Task.WhenAll(
                        Fetch(Franker + "set/global", ReadFranker),
                        Fetch(BetterTtv + "emotes/global", ReadBetter),
                        Fetch(SevenTv + "emote-sets/global", ReadSeven));
                }
                return globals;
            }
        }

        private static Task<Part> Empty()
        {
            return Task.FromResult(new Part());
        }

        /// <summary>
        /// Last writer wins on a duplicate code.
        /// </summary>
        private static void Merge(Dictionary<string, string> dest, Part src)
        {
            foreach (KeyValuePair<string, string> pair in src.Codes)
            {
                dest[pair.Key] = pair.Value;
            }
        }

        private static async Task<Part> Fetch(string url, Func<object, Part> parse)
        {
            try
            {
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    // A missing record counts as empty rather than failed, so it does not trigger
                    // the early global retry.
                    if (response.StatusCode == HttpStatusCode.NotFound) return new Part();
                    response.EnsureSuccessStatusCode();
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = MaxPayload;
                    serializer.RecursionLimit = 64;
                    return parse(serializer.DeserializeObject(text));
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                || ex is ArgumentException || ex is InvalidOperationException)
            {
                return new Part { Failed = true };
            }
        }

        private static object Field(object node, string key)
        {
            // JSON objects deserialize as dictionaries, so any other node, or a missing key, gives
            // null and nested Field chains never throw.
            IDictionary<string, object> values = node as IDictionary<string, object>;
            object value;
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        private static string Value(object value)
        {
            // Invariant formatting turns numeric JSON IDs into plain digit strings.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Numeric(object value)
        {
            string id = Value(value);
            return id != null && numericId.IsMatch(id) ? id : null;
        }

        private static IEnumerable Rows(object node)
        {
            // JSON arrays implement IList. Anything else becomes an empty sequence.
            return node as IList ?? new object[0];
        }

        private static void Add(Part part, object name, string url)
        {
            string code = name as string;
            // Drops entries that have no address or a non-string code, and codes that are empty,
            // longer than 128 characters or contain whitespace.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(code) || code.Length > 128
                || Regex.IsMatch(code, @"\s")) return;
            part.Codes[code] = url;
        }

        private static Part ReadSeven(object root)
        {
            Part part = new Part();
            // Handles both a user record, whose set is nested under emote_set, and a bare emote
            // set.
            object set = Field(root, "emote_set") ?? root;
            foreach (object emote in Rows(Field(set, "emotes")))
            {
                string id = Value(Field(emote, "id"));
                if (!emoteId.IsMatch(id)) continue;
                string file = null;
                // Prefers 2x.webp and falls back to 1x.webp. For files [1x.webp, 2x.webp, 3x.webp]
                // the result is 2x; emotes with neither file are skipped.
                foreach (object item in Rows(Field(Field(Field(emote, "data"), "host"), "files")))
                {
                    string name = Value(Field(item, "name"));
                    if (name == "1x.webp") file = name;
                    if (name == "2x.webp") { file = name; break; }
                }
                if (file != null) Add(part, Field(emote, "name"), "https://cdn.7tv.app/emote/" + id + "/" + file);
            }
            foreach (object connection in Rows(Field(Field(root, "user"), "connections")))
            {
                if (Value(Field(connection, "platform")) != "TWITCH") continue;
                part.TwitchId = Numeric(Field(connection, "id"));
                // Stops at the first TWITCH connection even if its ID fails the digit check.
                break;
            }
            return part;
        }

        private static Part ReadBetter(object root)
        {
            Part part = new Part();
            // The global reply is a top-level array, while a user reply is an object; Rows empties
            // whichever shape is absent. Channel emotes come last, so they win over shared ones.
            foreach (object list in new object[] { root, Field(root, "sharedEmotes"), Field(root, "channelEmotes") })
            {
                foreach (object emote in Rows(list))
                {
                    string id = Value(Field(emote, "id"));
                    if (emoteId.IsMatch(id)) Add(part, Field(emote, "code"), "https://cdn.betterttv.net/emote/" + id + "/2x");
                }
            }
            return part;
        }

        private static string FrankerImage(object images)
        {
            // Sizes are tried in order 2, 1, 4. A value is accepted only as an https address on
            // that exact host, with the default port and no user info. Protocol-relative values
            // gain "https:".
            foreach (string size in new[] { "2", "1", "4" })
            {
                string value = Field(images, size) as string;
                if (string.IsNullOrEmpty(value)) continue;
                Uri uri;
                if (Uri.TryCreate(value.StartsWith("//") ? "https:" + value : value,
                    UriKind.Absolute, out uri) && uri.Scheme == "https"
                    && uri.Host == "cdn.frankerfacez.com" && uri.IsDefaultPort && uri.UserInfo.Length == 0)
                {
                    return uri.AbsoluteUri;
                }
            }
            return null;
        }

        private static Part ReadFranker(object root)
        {
            Part part = new Part();
            object room = Field(root, "room");
            part.TwitchId = Numeric(Field(room, "twitch_id"));
            // A room reply names one set; the global reply lists default_sets. Value converts
            // numeric IDs into the string keys of sets.
            IEnumerable setIds = room != null ? new object[] { Field(room, "set") } : Rows(Field(root, "default_sets"));
            object sets = Field(root, "sets");
            foreach (object id in setIds)
            {
                foreach (object emote in Rows(Field(Field(sets, Value(id)), "emoticons")))
                {
                    // Animated images are preferred over static ones.
                    Add(part, Field(emote, "name"), FrankerImage(Field(emote, "animated"))
                        ?? FrankerImage(Field(emote, "urls")));
                }
            }
            return part;
        }
    }
}
