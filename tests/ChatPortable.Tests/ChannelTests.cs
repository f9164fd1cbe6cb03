/*
 * Checks ChannelSettings.TryParse, the file round trip through WriteTo and ReadFrom, and the
 * ChannelSetup dialog. TryParse must accept plain names, padded or @-prefixed names and channel
 * links, giving the channel in lowercase. Any refusal must give a null result and a Spanish
 * message. ReadFrom must give null for damaged files. The dialog test drives the form from its
 * Shown handler and reads private controls by name through Reflect.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MelveZo.Tests {
    public class ChannelTests {
        [Theory]
        [InlineData("kick", "Foo_Bar", "foo_bar")]
        [InlineData("kick", " @Foo-Bar ", "foo-bar")]
        [InlineData("kick", "kick.com/Streamer", "streamer")]
        [InlineData("twitch", "https://www.twitch.tv/popout/Streamer/chat?popout=", "streamer")]
        [InlineData("twitch", "m.twitch.tv/streamer", "streamer")]
        public void AcceptsNamesAndLinks(string platform, string input, string channel) {
            ChannelSettings result; string error;
            Assert.True(ChannelSettings.TryParse(platform, input, out result, out error));
            Assert.Equal(platform, result.Platform);
            Assert.Equal(channel, result.Channel);
        }

        [Theory]
        [InlineData("twitch", "kick.com/streamer", "Elige la plataforma del enlace o pega un enlace de twitch.tv.")]
        [InlineData("kick", "kick.com/streamer/videos", "Pega el enlace al canal, como kick.com/tucanal.")]
        [InlineData("twitch", "mal-nombre", "Usa el nombre de Twitch con letras, números o guion bajo.")]
        [InlineData("kick", "  ", "Escribe el nombre de tu canal o pega su enlace.")]
        [InlineData("youtube", "streamer", "Elige Kick o Twitch.")]
        public void RefusesWithSpanishErrors(string platform, string input, string message) {
            ChannelSettings result; string error;
            Assert.False(ChannelSettings.TryParse(platform, input, out result, out error));
            Assert.Null(result);
            Assert.Equal(message, error);
        }

        [Fact]
        public void RefusesInputOverTheBoxLimit() {
            ChannelSettings result; string error;
            // 2049 characters is one over the limit. The error asks for the name alone.
            Assert.False(ChannelSettings.TryParse("kick", new string('a', 2049), out result, out error));
            Assert.Equal("El enlace es demasiado largo. Escribe solo el nombre del canal.", error);
        }

        [Fact]
        public void SavedChoiceReadsBackAndDamagedFilesGiveNull() {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string path = Path.Combine(folder, "canal.txt");
            ChannelSettings value; string error;
            ChannelSettings.TryParse("twitch", "@Melvezo", out value, out error);
            value.WriteTo(path);
            // Writing the same choice twice must still leave only one file in the folder, which
            // Assert.Single checks.
            value.WriteTo(path);
            ChannelSettings read = ChannelSettings.ReadFrom(path);
            Assert.Equal("twitch", read.Platform);
            Assert.Equal("melvezo", read.Channel);
            Assert.Single(Directory.GetFiles(folder));
            // Each of these reads back as null: a file with only the platform, an unknown
            // platform, or a 1030-character name.
            foreach (string damaged in new[] { "twitch", "youtube\nmelvezo", "kick\n" + new string('a', 1030) }) {
                File.WriteAllText(path, damaged);
                Assert.Null(ChannelSettings.ReadFrom(path));
            }
            Directory.Delete(folder, true);
        }

        /// <summary>The dialog closes with OK only for a valid entry, and shows the error otherwise.</summary>
        [Fact]
        public void DialogKeepsBadInputAndReturnsTheChoice() {
            using (var setup = new ChannelSetup(null)) {
                var twitch = Reflect.Get<RadioButton>(setup, "twitch");
                var box = Reflect.Get<TextBox>(setup, "channel");
                string shown = null;
                setup.Shown += (s, e) => {
                    ((Button)setup.AcceptButton).PerformClick();
                    shown = Reflect.Get<Label>(setup, "feedback").Text;
                    twitch.Checked = true;
                    box.Text = "twitch.tv/popout/Melvezo/chat";
                    ((Button)setup.AcceptButton).PerformClick();
                };
                Assert.Equal(DialogResult.OK, setup.ShowDialog());
                Assert.Equal("Escribe el nombre de tu canal o pega su enlace.", shown);
                Assert.Equal("twitch", setup.Selection.Platform);
                Assert.Equal("melvezo", setup.Selection.Channel);
            }
        }
    }
}
