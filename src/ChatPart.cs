/*
 * Splits chat message fragments into alternating word and whitespace pieces and attaches an image
 * url to each piece whose exact text is a key in the emote catalog. Fragments that already carry a
 * url are added as they are.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveZo {
    /// <summary>One message fragment ready for the dock: prose text or a resolved emote.</summary>
    public sealed class ChatPart {
        public readonly string Text;
        public readonly string Url;   // null when this fragment is plain text

        public ChatPart(string text, string url = null) {
            Text = text ?? "";
            Url = url;
        }

        /// <summary>
        /// Each match is either a run of whitespace or a run of non-whitespace, so joining the
        /// matches rebuilds the text exactly; "hi  Kappa" yields "hi", "  " and "Kappa".
        /// </summary>
        static readonly Regex Words = new Regex(@"\s+|\S+", RegexOptions.CultureInvariant);

        /// <summary>Resolve each whitespace-separated word against catalog to
        /// Text + image url, leaf for leaf. A fragment that already carries a
        /// url passes through, never scanned.</summary>
        internal static List<ChatPart> ForDisplay(ChatPart[] message,
                Dictionary<string, string> catalog) {
            var parts = new List<ChatPart>();
            foreach (var frag in message) {
                // Null and empty fragments are dropped, not kept as empty pieces.
                if (frag == null || frag.Text.Length == 0) continue;
                if (frag.Url != null) { parts.Add(frag); continue; }
                foreach (Match m in Words.Matches(frag.Text)) {
                    // On a miss TryGetValue leaves url null, so the piece stays plain text;
                    // whitespace runs are looked up too and normally miss.
                    string url; catalog.TryGetValue(m.Value, out url);
                    parts.Add(new ChatPart(m.Value, url));
                }
            }
            return parts;
        }
    }
}
