/*
 * Replaces emote codes with images in two places: inside the embedded chat page, and in a
 * custom-drawn overlay. In the page, a script that WebView2 runs on every new document receives a
 * code-to-URL map as a JSON web message. For the overlay, an image cache fetches allowed HTTPS
 * URLs in the background, keeps decoded sprites under a byte and count budget, and raises Updated
 * after each fetch. A layout measures text and sprites into wrapped lines and draws them, picking
 * animation frames by age. SetEmotes may come before or after AttachAsync, because the stored
 * payload is resent after every successful navigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;

namespace MelveZo
{
    /// <summary>
    /// Holds the latest emote map and posts it to the page script; only the most recently attached
    /// core receives it.
    /// </summary>
    internal sealed class EmoteHistoryBridge
    {
        /// <summary>
        /// Runs only in the top frame on the substituted host. Each chat text node is split on
        /// whitespace, keeping the separators, and each whole-word match becomes a data-lp-token
        /// span holding an image; a failed load turns the span back into text. The skip selector
        /// stops it re-decorating its own spans or platform emotes. A new map first reverts spans
        /// whose code is gone or whose URL changed, then rescans the document. Example: "hi  Kappa"
        /// splits to ["hi","  ","Kappa"], so only the last word is replaced.
        /// </summary>
        private const string Script = @"(() => {
            if (top !== self || location.hostname !== '__HOST__' || !window.chrome?.webview) return;
            const kick = '__PLATFORM__' === 'kick';
            const selector = kick
                ? '#chatroom-messages [data-index] .break-words > span.font-normal'
                : '.chat-line__message .text-fragment, [data-a-target=chat-line-message-body] .text-fragment, .chat-line__message [data-a-target=chat-message-text]';
            const skip = 'a, button, img, [data-lp-token], [data-emote-id], [data-a-target=emote-name]';
            let codes = new Map();
            function decorate(node) {
                if (!node.parentElement || node.parentElement.closest(skip)) return;
                const words = node.data.split(/(\s+)/u);
                if (!words.some(w => codes.has(w))) return;
                const frag = document.createDocumentFragment();
                for (const word of words) {
                    if (!codes.has(word)) { frag.append(word); continue; }
                    const wrap = document.createElement('span');
                    wrap.dataset.lpToken = word;
                    const img = document.createElement('img');
                    img.alt = img.title = word;
                    img.style.cssText = 'display:inline-block;vertical-align:middle;height:1.65em;max-width:7em;object-fit:contain;width:auto';
                    img.addEventListener('error', () => wrap.replaceChildren(document.createTextNode(word)), {once:true});
                    img.src = codes.get(word);
                    wrap.append(img);
                    frag.append(wrap);
                }
                node.replaceWith(frag);
            }
            function scan(body) {
                const walker = document.createTreeWalker(body, NodeFilter.SHOW_TEXT);
                const nodes = [];
                while (walker.nextNode()) nodes.push(walker.currentNode);
                for (const node of nodes) decorate(node);
            }
            function scanUnder(element) {
                if (element.matches(selector)) scan(element);
                for (const body of element.querySelectorAll(selector)) scan(body);
            }
            const observer = new MutationObserver(records => {
                if (!codes.size) return;
                const bodies = new Set();
                for (const record of records) {
                    if (record.type === 'characterData') {
                        if (record.target.parentElement?.closest(selector)) decorate(record.target);
                        continue;
                    }
                    for (const n of record.addedNodes) {
                        const el = n.nodeType === 1 ? n : n.parentElement;
                        if (!el || el.closest(skip)) continue;
                        const body = el.closest(selector);
                        if (body) bodies.add(body);
                        else if (n.nodeType === 1) scanUnder(el);
                    }
                }
                for (const body of bodies) scan(body);
            });
            chrome.webview.addEventListener('message', event => {
                const fresh = event.data && event.data.posadaEmotes;
                if (!fresh || typeof fresh !== 'object') return;
                codes = new Map(Object.entries(fresh));
                for (const wrap of document.querySelectorAll('[data-lp-token]')) {
                    const token = wrap.dataset.lpToken;
                    if (!codes.has(token) || codes.get(token) !== wrap.firstElementChild?.src)
                        wrap.replaceWith(document.createTextNode(token));
                }
                if (document.documentElement) scanUnder(document.documentElement);
            });
            observer.observe(document, {subtree:true, childList:true, characterData:true});
        })();";

        /// <summary>
        /// Attaching another core makes earlier NavigationCompleted handlers stop sending, through
        /// their active == core check.
        /// </summary>
        private CoreWebView2 active;
        /// <summary>
        /// Kept so every freshly loaded document, which starts with an empty map, can be sent the
        /// map again.
        /// </summary>
        private string payload;

        internal async Task AttachAsync(CoreWebView2 core, string platform)
        {
            active = core;
            // Any platform other than "kick" gets the Twitch host, while __PLATFORM__ still takes
            // the raw value.
            string host = platform == "kick" ? "kick.com" : "www.twitch.tv";
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Script.Replace("__HOST__", host).Replace("__PLATFORM__", platform));
            // The handler is never removed; it only sends while this core is still the active one.
            core.NavigationCompleted += (sender, args) => { if (args.IsSuccess && active == core) Send(); };
        }

        internal void SetEmotes(Dictionary<string, string> emotes)
        {
            // The wrapper key must match what the script reads. The 4 MiB limit lets large maps
            // serialize, where the default limit would make Serialize throw.
            payload = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Serialize(new { posadaEmotes = emotes });
            Send();
        }

        private void Send()
        {
            // Whichever of AttachAsync or SetEmotes comes second delivers the message.
            if (active == null || payload == null) return;
            // A failed post is dropped; the payload stays and goes out on the next navigation or
            // SetEmotes call.
            try { active.PostWebMessageAsJson(payload); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }
    }

    /// <summary>
    /// Caches decoded sprites by exact URL string. A failed fetch is stored with a null sprite, so
    /// misses are not refetched on every call.
    /// </summary>
    internal sealed class EmoteImages : IDisposable
    {
        /// <summary>
        /// Raised after every finished fetch, successful or not, so the overlay can lay out again.
        /// </summary>
        internal event Action Updated;
        private const int MaxFile = 4 * 1024 * 1024;
        private const long Budget = 32L * 1024 * 1024;
        private static readonly HttpClient client;
        private readonly Dictionary<string, Item> entries = new Dictionary<string, Item>(StringComparer.Ordinal);
        private readonly HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
        private long used;
        /// <summary>
        /// Stamped into Item.Use on every touch; the smallest Use marks the least recently used
        /// entry.
        /// </summary>
        private long sequence;
        private bool disposed;

        static EmoteImages()
        {
            // No redirects, so a response can only come from a host IsEmoteUrl accepted. No
            // cookies, TLS 1.2 only, an 8 second timeout, and bodies over MaxFile fail.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, SslProtocols = SslProtocols.Tls12 }) { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = MaxFile };
        }

        /// <summary>
        /// Returns null while a sprite is loading, after a failure, or when the fetch limit is
        /// reached. Example: a fetch that fails at T stores null with Retry at T+2 minutes. Calls
        /// before then return null without fetching; the first call after then drops the entry and
        /// fetches again.
        /// </summary>
        internal EmoteSprite Get(string url)
        {
            if (disposed || url == null) return null;
            Item item;
            if (entries.TryGetValue(url, out item))
            {
                item.Use = ++sequence;
                if (item.Sprite != null || item.Retry > DateTime.UtcNow) return item.Sprite;
                entries.Remove(url);
            }
            // At most 12 fetches run at once, and pending.Add blocks a second fetch of the same
            // URL; refused calls simply retry on a later Get.
            if (pending.Count < 12 && pending.Add(url)) Fetch(url);
            return null;
        }

        /// <summary>
        /// Accepts only absolute https URLs on the default port, with no user info, whose host is
        /// exactly one listed name; subdomains and other ports fail.
        /// </summary>
        internal static bool IsEmoteUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) return false;
            switch (uri.Host)
            {
                case "files.kick.com": case "static-cdn.jtvnw.net": case "cdn.7tv.app": case "cdn.betterttv.net": case "cdn.frankerfacez.com": return true;
                default: return false;
            }
        }

        /// <summary>
        /// Not awaited by Get. Any download or decode exception, or a rejected URL, ends with a
        /// null sprite entry, which then waits for its Retry time.
        /// </summary>
        private async void Fetch(string url)
        {
            EmoteSprite sprite = null;
            try
            {
                if (IsEmoteUrl(url))
                {
                    byte[] bytes = await client.GetByteArrayAsync(url);
                    sprite = await Task.Run(() => EmoteSprite.Decode(bytes));
                }
            }
            catch (Exception) { }
            pending.Remove(url);
            // A fetch finishing after Dispose only frees its sprite.
            if (disposed) { if (sprite != null) sprite.Dispose(); return; }
            // Retry is set on every entry but is only consulted when Sprite is null.
            entries[url] = new Item { Sprite = sprite, Use = ++sequence, Retry = DateTime.UtcNow.AddMinutes(2) };
            if (sprite != null) used += sprite.ByteSize;
            // Evicts the least recently used entries until the total is at most 32 MiB and at most
            // 256 entries remain. Example: 30 MiB cached plus a new 4 MiB sprite is 34 MiB, so the
            // oldest entries go until 32 MiB or less is left. The new entry has the highest Use,
            // so it goes last.
            while (used > Budget || entries.Count > 256)
            {
                string oldest = null;
                foreach (var pair in entries)
                    if (oldest == null || pair.Value.Use < entries[oldest].Use) oldest = pair.Key;
                EmoteSprite evicted = entries[oldest].Sprite;
                if (evicted != null) { used -= evicted.ByteSize; evicted.Dispose(); }
                entries.Remove(oldest);
            }
            if (Updated != null) Updated();
        }

        /// <summary>
        /// In-flight fetches are not cancelled; they see disposed and discard their result.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            Updated = null;
            foreach (Item item in entries.Values) if (item.Sprite != null) item.Sprite.Dispose();
            entries.Clear();
        }

        private sealed class Item { internal EmoteSprite Sprite; internal long Use; internal DateTime Retry; }
    }

    /// <summary>
    /// Lays out chat parts left to right, wrapping at maxWidth, with at most four lines within
    /// maxHeight. Runs keep positions relative to the origin given to Draw.
    /// </summary>
    internal sealed class EmoteLayout
    {
        private readonly List<Run> runs;
        internal int Width;
        internal int Height;
        internal bool Animated;

        internal EmoteLayout(Graphics g, List<ChatPart> parts, EmoteImages images, Font font, StringFormat format, int maxWidth, int maxHeight, int emoteHeight)
        {
            runs = new List<Run>();
            float x = 0, top = 0, textHeight = (float)Math.Ceiling(font.GetHeight(g)), lineHeight = textHeight;
            int line = 1, lineStart = 0;
            bool stopped = false;
            // Centres each run of the current line vertically in the line's height, then widens
            // Width and sets Height.
            Action finish = delegate
            {
                for (int i = lineStart; i < runs.Count; i++)
                {
                    RectangleF box = runs[i].Box;
                    box.Y = top + (lineHeight - box.Height) / 2;
                    runs[i].Box = box;
                }
                Width = Math.Max(Width, (int)Math.Ceiling(x));
                Height = (int)Math.Ceiling(top + lineHeight);
            };
            // Wraps when a run would pass maxWidth, unless it starts the line, so an oversized run
            // still gets a line. Example: maxWidth 100, x 80, w 30 wraps. Once stopped, every
            // later call is ignored.
            Action<string, EmoteSprite, float, float> place = delegate(string text, EmoteSprite sprite, float w, float h)
            {
                if (stopped) return;
                bool space = sprite == null && string.IsNullOrWhiteSpace(text);
                if (x > 0 && x + w > maxWidth)
                {
                    finish();
                    // Stops rather than start a fifth line or one whose bottom would exceed
                    // maxHeight.
                    if (line >= 4 || top + lineHeight + h > maxHeight) { stopped = true; return; }
                    top += lineHeight; lineHeight = textHeight; x = 0; line++; lineStart = runs.Count;
                }
                // Whitespace-only text is dropped at the start of any line, including the first.
                if (space && x == 0) return;
                lineHeight = Math.Max(lineHeight, h);
                runs.Add(new Run { Text = text, Sprite = sprite, Box = new RectangleF(x, top, w, h) });
                x += w;
                if (sprite != null && sprite.Animated) Animated = true;
            };
            foreach (ChatPart part in parts)
            {
                EmoteSprite sprite = images.Get(part.Url);
                if (sprite != null)
                {
                    // Emote height is capped by the space left, and width follows the sprite's
                    // aspect ratio. Example: emoteHeight 28 with a 112x56 sprite gives width 56,
                    // kept between 1 and maxWidth.
                    float h = Math.Min(emoteHeight, maxHeight - top);
                    float w = Math.Min(maxWidth, Math.Max(1, h * sprite.Width / sprite.Height));
                    place(null, sprite, w, h);
                }
                else
                {
                    string text = part.Text;
                    float width = g.MeasureString(text, font, PointF.Empty, format).Width;
                    if (width <= maxWidth) place(text, null, width, textHeight);
                    else
                    {
                        // Text wider than a line is placed one text element at a time, so it can
                        // break mid-word without splitting surrogate pairs or combining marks.
                        var elements = StringInfo.GetTextElementEnumerator(text);
                        while (!stopped && elements.MoveNext()) { string element = elements.GetTextElement(); place(element, null, g.MeasureString(element, font, PointF.Empty, format).Width, textHeight); }
                    }
                }
                if (stopped) break;
            }
            finish();
            // The first line is never refused, so it can be taller than maxHeight.
            Height = Math.Min(maxHeight, Height);
        }

        /// <summary>
        /// alpha from 0 to 255 fades only the images; text uses the brush as given. age selects
        /// each sprite's frame.
        /// </summary>
        internal void Draw(Graphics g, PointF origin, Font font, Brush brush, StringFormat format, int alpha, long age)
        {
            using (var attributes = new ImageAttributes())
            {
                // Matrix33 scales the alpha channel; at 255 the attributes stay unset.
                if (alpha < 255) attributes.SetColorMatrix(new ColorMatrix { Matrix33 = alpha / 255f });
                foreach (Run run in runs)
                {
                    RectangleF box = run.Box;
                    box.Offset(origin);
                    if (run.Sprite == null) g.DrawString(run.Text, font, brush, box.Location, format);
                    else
                    {
                        Bitmap frame = run.Sprite.Frame(age);
                        g.DrawImage(frame, Rectangle.Round(box), 0, 0, frame.Width, frame.Height, GraphicsUnit.Pixel, attributes);
                    }
                }
            }
        }

        private sealed class Run { internal string Text; internal EmoteSprite Sprite; internal RectangleF Box; }
    }

    /// <summary>
    /// One decoded emote image with its own 32 bpp bitmaps, one for each frame, so no stream or
    /// byte array stays tied to them. SkiaSharp's codec reads every format, PNG, GIF, JPEG and
    /// WebP, still or animated.
    /// </summary>
    internal sealed class EmoteSprite : IDisposable
    {
        private readonly Bitmap[] frames;
        /// <summary>
        /// Milliseconds each frame stays; a delay of 10 ms or less counts as 100 ms, as browsers
        /// show such GIFs.
        /// </summary>
        private readonly int[] delays;
        private readonly long loop;

        private EmoteSprite(Bitmap[] frames, int[] delays)
        {
            this.frames = frames;
            this.delays = delays;
            foreach (int delay in delays) loop += delay;
        }

        internal int Width { get { return frames[0].Width; } }
        internal int Height { get { return frames[0].Height; } }
        internal bool Animated { get { return frames.Length > 1; } }
        internal long ByteSize { get { return (long)Width * Height * 4 * frames.Length; } }

        /// <summary>
        /// Throws on anything it cannot decode.
        /// </summary>
        internal static EmoteSprite Decode(byte[] bytes)
        {
            using (var data = SKData.CreateCopy(bytes))
            using (var codec = SKCodec.Create(data))
            {
                if (codec == null) throw new ArgumentException("No es una imagen.", "bytes");
                // A still image lists no frames. Bgra8888 unpremultiplied is the byte layout of a
                // 32 bpp ARGB bitmap.
                SKCodecFrameInfo[] info = codec.FrameInfo;
                var target = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
                var area = new Rectangle(0, 0, target.Width, target.Height);
                var frames = new Bitmap[Math.Max(1, info.Length)];
                var delays = new int[frames.Length];
                for (int i = 0; i < frames.Length; i++)
                {
                    int required = info.Length > 0 ? info[i].RequiredFrame : -1;
                    frames[i] = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppArgb);
                    BitmapData pixels = frames[i].LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try
                    {
                        // A frame drawn over an earlier one starts from that frame's raw bytes.
                        if (required >= 0)
                        {
                            BitmapData earlier = frames[required].LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            var copy = new byte[earlier.Stride * target.Height];
                            Marshal.Copy(earlier.Scan0, copy, 0, copy.Length);
                            frames[required].UnlockBits(earlier);
                            Marshal.Copy(copy, 0, pixels.Scan0, copy.Length);
                        }
                        var result = codec.GetPixels(target, pixels.Scan0, pixels.Stride, new SKCodecOptions(i, required));
                        if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) throw new InvalidOperationException(result.ToString());
                    }
                    finally { frames[i].UnlockBits(pixels); }
                    int delay = info.Length > 0 ? info[i].Duration : 0;
                    delays[i] = delay > 10 ? delay : 100;
                }
                return new EmoteSprite(frames, delays);
            }
        }

        /// <summary>
        /// The frame shown at age milliseconds, looping through the frames by their delays.
        /// </summary>
        internal Bitmap Frame(long age)
        {
            if (frames.Length == 1) return frames[0];
            long at = Math.Max(0, age) % loop;
            for (int i = 0; i < frames.Length; i++)
            {
                if (at < delays[i]) return frames[i];
                at -= delays[i];
            }
            return frames[frames.Length - 1];
        }

        public void Dispose()
        {
            foreach (Bitmap frame in frames) frame.Dispose();
        }
    }

    /// <summary>
    /// A preview message with one emote per platform and a text part whose null Url makes Get
    /// return null, so it draws as text.
    /// </summary>
    internal static class EmotePreview
    {
        internal static ChatPart[] Sample(bool twitch)
        {
            return new[] { twitch ? new ChatPart("Kappa", "https://static-cdn.jtvnw.net/emoticons/v2/25/default/dark/2.0") : new ChatPart("KEKW", "https://files.kick.com/emotes/37226/fullsize"), new ChatPart(" Clap ", null) };
        }
    }
}
