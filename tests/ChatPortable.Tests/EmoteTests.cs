/*
 * Checks how EmoteCatalog merges 7TV, BetterTTV and FrankerFaceZ emote sets, how
 * ChatPart.ForDisplay splits words, and how EmoteImages filters hosts and fetches. It also covers
 * EmoteSprite's decoding and frame timing and EmoteLayout's sizing. The static constructor points
 * EmoteCatalog's shared HTTP client at one FakeHandler whose replies, keyed by full URL, serve the
 * three catalog tests; a URL with no entry throws and acts as a service that is down. The expected
 * URLs show the choices made: the 2x file or size 2 is preferred, and a channel set overrides a
 * global one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xunit;

namespace MelveZo.Tests {
    public class EmoteTests {
        /// <summary>
        /// Bytes for the animated decode theory, and also the sprite served to the layout test.
        /// </summary>
        const string AnimatedWebP = "UklGRoQAAABXRUJQVlA4WAoAAAACAAAAAwAAAQAAQU5JTQYAAAAAAAAAAABBTk1GKAAAAAAAAAAAAAMAAAEAAMgAAAJWUDhMDwAAAC8DQAAABxD9j/4HIqL/AQBBTk1GKAAAAAAAAAAAAAEAAAEAACwBAABWUDhMDwAAAC8BQAAABxDR//4HIqL/AQA=";
        const string Seven = "https://7tv.io/v3/", Better = "https://api.betterttv.net/3/cached/", Franker = "https://api.frankerfacez.com/v1/";
        /// <summary>Installs the fake network for EmoteCatalog before any test of this class runs.</summary>
        static EmoteTests() {
            // EmoteCatalog keeps its client in a static field, so the target is null and the type
            // names the class.
            var web = new FakeHandler().Into(Reflect.Get<HttpClient>(null, "client", typeof(EmoteCatalog)));
            // Global sets that other tests loaded without this handler are forgotten.
            typeof(EmoteCatalog).GetField("globals", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // Each 7TV emote lists 1x and 2x files; the catalog picks 2x, giving .../2x.webp URLs.
            const string files = "\"data\":{\"host\":{\"files\":[{\"name\":\"1x.webp\"},{\"name\":\"2x.webp\"}]}}";
            // FrankerFaceZ room for Twitch id 456, served both by id and by login. Its Dup offers
            // only size 1 with a protocol-relative URL, while its Shared offers size 2.
            const string room = "{\"room\":{\"twitch_id\":456,\"set\":99},\"sets\":{\"99\":{\"emoticons\":[" +
                "{\"name\":\"Dup\",\"urls\":{\"1\":\"//cdn.frankerfacez.com/emote/99/1\"}},{\"name\":\"Shared\",\"urls\":{\"2\":\"//cdn.frankerfacez.com/emote/98/2\"}}]}}}";
            web.Replies[Franker + "set/global"] = "{\"default_sets\":[3],\"sets\":{\"3\":{\"emoticons\":[{\"name\":\"Shared\",\"urls\":{\"1\":\"https://cdn.frankerfacez.com/emote/1/1\"}}]}}}";
            // "Nope" has an id with a space and never reaches a result: the Twitch count of 3
            // leaves it out.
            web.Replies[Better + "emotes/global"] = "[{\"id\":\"54fa8f\",\"code\":\"(ditto)\"},{\"id\":\"bad id\",\"code\":\"Nope\"}]";
            web.Replies[Seven + "emote-sets/global"] = "{\"emotes\":[{\"id\":\"g7\",\"name\":\"Shared\"," + files + "}]}";
            web.Replies[Seven + "users/twitch/456"] = "{\"emote_set\":{\"emotes\":[{\"id\":\"s7\",\"name\":\"Dup\"," + files + "}]}}";
            web.Replies[Seven + "users/kick/123"] = "{\"emote_set\":{\"emotes\":[{\"id\":\"k7\",\"name\":\"KickOnly\"," + files + "}]}," +
                "\"user\":{\"connections\":[{\"platform\":\"KICK\",\"id\":\"123\"},{\"platform\":\"TWITCH\",\"id\":\"456\"}]}}";
            web.Replies[Franker + "room/id/456"] = web.Replies[Franker + "room/melvezo"] = room;
            // BetterTTV's channel for 456 answers 404 and 7TV's user 789 answers 500; loading must
            // go on past both.
            web.Codes[Better + "users/twitch/456"] = HttpStatusCode.NotFound;
            web.Codes[Seven + "users/twitch/789"] = HttpStatusCode.InternalServerError;
            // No FrankerFaceZ room is registered for 789, so that request throws as offline.
            web.Replies[Better + "users/twitch/789"] = "{\"channelEmotes\":[{\"id\":\"b1\",\"code\":\"OnlyBetter\"}],\"sharedEmotes\":[]}";
        }

        [Theory]
        [InlineData("twitch", "melvezo", "456")]
        [InlineData("twitch", "melvezo", null)]
        public async Task TwitchChannelSetsMergeOverGlobals(string platform, string login, string id) {
            // With a null id, Twitch id 456 can only come from the FrankerFaceZ room looked up by
            // login, and both cases end with the same three codes.
            var codes = await EmoteCatalog.LoadAsync(platform, login, id);
            // Dup: the 7TV channel set wins over the FrankerFaceZ room. Shared: the room's size-2
            // URL wins over both global sets. (ditto) is a BetterTTV global built as 2x from its
            // id.
            Assert.Equal("https://cdn.7tv.app/emote/s7/2x.webp", codes["Dup"]);
            Assert.Equal("https://cdn.frankerfacez.com/emote/98/2", codes["Shared"]);
            Assert.Equal("https://cdn.betterttv.net/emote/54fa8f/2x", codes["(ditto)"]);
            Assert.Equal(3, codes.Count);
        }

        [Fact]
        public async Task KickUsesTheTwitchConnectionOfItsRecord() {
            // The 7TV Kick record yields KickOnly and a TWITCH connection 456, which leads to the
            // FrankerFaceZ room. Dup there has only size 1, so .../99/1 is used with https added.
            var codes = await EmoteCatalog.LoadAsync("kick", "foo", "123");
            Assert.Equal("https://cdn.7tv.app/emote/k7/2x.webp", codes["KickOnly"]);
            Assert.Equal("https://cdn.frankerfacez.com/emote/99/1", codes["Dup"]);
        }

        [Fact]
        public async Task FailingServicesDoNotStopTheOthers() {
            // 7TV fails with 500 and the FrankerFaceZ room has no reply, yet BetterTTV's channel
            // set still loads, and Shared falls back to the 7TV global g7.
            var codes = await EmoteCatalog.LoadAsync("twitch", "otro", "789");
            Assert.Equal("https://cdn.betterttv.net/emote/b1/2x", codes["OnlyBetter"]);
            Assert.Equal("https://cdn.7tv.app/emote/g7/2x.webp", codes["Shared"]);
        }

        [Fact]
        public void ForDisplayResolvesWordsAndKeepsSpaces() {
            var catalog = new Dictionary<string, string> { { "Kappa", "k.png" } };
            // Text parts split into words and whitespace runs, and the double space is kept as its
            // own part. Null and empty parts drop out. A word found in the catalog gets its URL,
            // and a part that already has a URL keeps it.
            var parts = ChatPart.ForDisplay(new[] { new ChatPart("hi  Kappa"), null, new ChatPart(""), new ChatPart("KEKW", "u.png") }, catalog);
            Assert.Equal(new[] { "hi", "  ", "Kappa", "KEKW" }, parts.ConvertAll(p => p.Text));
            Assert.Equal(new[] { null, null, "k.png", "u.png" }, parts.ConvertAll(p => p.Url));
        }

        [Theory]
        [InlineData("https://files.kick.com/emotes/1/fullsize", true)]
        [InlineData("http://cdn.7tv.app/emote/a/2x.webp", false)]
        [InlineData("https://cdn.7tv.app:8443/emote/a", false)]
        [InlineData("https://user@cdn.7tv.app/emote/a", false)]
        [InlineData("https://evil.cdn.7tv.app/emote/a", false)]
        public void OnlyTheEmoteHostsAreFetched(string url, bool allowed) {
            // Only https on the default port, without user info and on the exact host passes; a
            // subdomain of an allowed host is refused.
            Assert.Equal(allowed, EmoteImages.IsEmoteUrl(url));
        }

        /// <summary>Half-transparent pixels keep their colour, so the bitmap is filled unpremultiplied.</summary>
        [Fact]
        public void DecodesStillPngAndWebP() {
            // 6x3 pixels of red at alpha 128, stored unpremultiplied so the encoders keep the full
            // red value.
            using (var bitmap = new SKBitmap(new SKImageInfo(6, 3, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
            using (var pixmap = bitmap.PeekPixels()) {
                bitmap.Erase(new SKColor(255, 0, 0, 128));
                foreach (SKData encoded in new[] { pixmap.Encode(SKEncodedImageFormat.Png, 100), pixmap.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 100)) })
                using (encoded)
                using (var sprite = EmoteSprite.Decode(encoded.ToArray())) {
                    Assert.False(sprite.Animated);
                    // One frame at 4 bytes per pixel: 6*3*4 = 72.
                    Assert.Equal(6 * 3 * 4, sprite.ByteSize);
                    // A still image ignores the time passed to Frame; the pixel comes back as ARGB
                    // 128,255,0,0.
                    Assert.Equal(Color.FromArgb(128, 255, 0, 0).ToArgb(), sprite.Frame(12345).GetPixel(2, 1).ToArgb());
                }
            }
            // Bytes that are no image make Decode throw.
            Assert.ThrowsAny<Exception>(() => EmoteSprite.Decode(new byte[] { 1, 2, 3, 4, 5 }));
        }

        /// <summary>
        /// 4x2 red, then its left half in blue over it: the WebP for 200 ms and 300 ms, the GIF for
        /// 10 ms, shown as 100 ms, and 300 ms.
        /// </summary>
        [Theory]
        [InlineData(AnimatedWebP, 200)]
        [InlineData("R0lGODlhBAACAIEAAP8AAAAAAAAAAAAAACH/C05FVFNDQVBFMi4wAwEAAAAh+QQAAQAAACwAAAAABAACAAAIBwABCBwoMCAAIfkEAB4AAAAsAAAAAAIAAgCB/wAAAAD/AAAAAAAACAYAAwgMEBAAOw==", 100)]
        public void AnimatedImagesLoopByFrameDelays(string image, int second) {
            using (var sprite = EmoteSprite.Decode(Convert.FromBase64String(image))) {
                Assert.True(sprite.Animated);
                // Two frames of 4x2 at 4 bytes per pixel: 4*2*4*2 = 64.
                Assert.Equal(4 * 2 * 4 * 2, sprite.ByteSize);
                // second is the first frame's length, so one ms before it the first frame still
                // shows.
                Assert.Equal(Color.Red.ToArgb(), sprite.Frame(second - 1).GetPixel(1, 1).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), sprite.Frame(second).GetPixel(1, 1).ToArgb());
                // The second frame covers only the left half, so (3,1) keeps the first frame's
                // red.
                Assert.Equal(Color.Red.ToArgb(), sprite.Frame(second).GetPixel(3, 1).ToArgb());
                // Time wraps at the loop length. WebP: 200+300 = 500, so 510 ms is 10 ms in. GIF:
                // 100+300 = 400, so 410 ms is 10 ms in. Both show the first frame.
                Assert.Equal(Color.Red.ToArgb(), sprite.Frame(second + 310).GetPixel(1, 1).ToArgb());
            }
        }

        /// <summary>A fetched animated sprite is placed beside the text, within the width.</summary>
        [Fact]
        public void LayoutPlacesAFetchedSpriteBesideText() {
            const string url = "https://cdn.7tv.app/emote/sprite/2x.webp";
            // EmoteImages also keeps a static client, swapped here; the sprite URL is answered
            // from Files as raw bytes.
            var web = new FakeHandler().Into(Reflect.Get<HttpClient>(null, "client", typeof(EmoteImages)));
            web.Files[url] = Convert.FromBase64String(AnimatedWebP);
            using (var images = new EmoteImages())
            using (var bitmap = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 12F, GraphicsUnit.Pixel)) {
                var loaded = new ManualResetEventSlim();
                images.Updated += loaded.Set;
                // The first Get has nothing loaded and returns null; the test waits up to 5 s for
                // Updated, which fires once the sprite is available.
                Assert.Null(images.Get(url));
                Assert.True(loaded.Wait(5000));
                var parts = new List<ChatPart> { new ChatPart("hola "), new ChatPart("Clap", url) };
                var layout = new EmoteLayout(g, parts, images, font, StringFormat.GenericTypographic, 200, 100, 28);
                // With one short line, the layout height equals the last argument, 28.
                Assert.Equal(28, layout.Height);
                // Text plus sprite is at least 57 pixels wide and must stay within the width limit
                // of 200.
                Assert.InRange(layout.Width, 57, 200);
                Assert.True(layout.Animated);
                // Draw runs once over the laid-out parts; the test only requires that it does not
                // throw.
                layout.Draw(g, PointF.Empty, font, Brushes.White, StringFormat.GenericTypographic, 128, 0);
            }
        }
    }
}
