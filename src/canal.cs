/*
 * Checks a Kick or Twitch channel choice, stores it as a two-line UTF-8 file in the user's local
 * application data, and shows a dialog that collects it. ChannelSettings can only be built through
 * TryParse, so every instance, whether typed into the dialog or read back from disk, has passed
 * the same checks and holds a lower-case name. ChannelSetup calls TryParse when the user submits,
 * keeps the result in Selection and closes with OK, and the caller then saves it. Load runs the
 * stored lines through TryParse again, so a hand-edited or damaged file gives null rather than a
 * bad channel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MelveZo
{
    /// <summary>
    /// Immutable platform and channel pair; the private constructor is called only from TryParse,
    /// so no unchecked instance exists.
    /// </summary>
    public sealed class ChannelSettings
    {
        public string Platform { get; private set; }
        public string Channel { get; private set; }

        private ChannelSettings(string platform, string channel)
        {
            Platform = platform;
            Channel = channel;
        }

        /// <summary>
        /// One path serves both Load and Save, so a saved choice is found on the next start.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "MelveZo", "ChatPortable", "canal.txt");
            }
        }

        /// <summary>
        /// Returns true with a lower-case channel, or false with a Spanish message for the user in
        /// error and result left null. It accepts a bare name, an @-prefixed name, or a link to the
        /// chosen platform's channel page or popout chat page.
        /// </summary>
        public static bool TryParse(string platform, string input, out ChannelSettings result, out string error)
        {
            result = null;
            error = "";
            // Platform must be exactly lower-case kick or twitch; the first line of the saved file
            // is checked against this same rule on Load.
            if (platform != "kick" && platform != "twitch") { error = "Elige Kick o Twitch."; return false; }

            var value = (input ?? "").Trim();
            var twitch = platform == "twitch";
            var domain = twitch ? "twitch.tv" : "kick.com";
            if (value.Length == 0) { error = "Escribe el nombre de tu canal o pega su enlace."; return false; }
            // Same limit as the dialog text box's MaxLength.
            if (value.Length > 2048) { error = "El enlace es demasiado largo. Escribe solo el nombre del canal."; return false; }

            // A slash, dot, backslash or colon cannot appear in a valid name, so any of them sends
            // the input down the link route instead.
            if (value.IndexOfAny(new[] { '/', '.', '\\', ':' }) >= 0)
            {
                var normalized = value.IndexOf("://", StringComparison.Ordinal) < 0 ? "https://" + value : value;
                Uri uri;
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri) ||
                    (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                    !uri.IsDefaultPort || uri.UserInfo.Length != 0 || value.IndexOf('\\') >= 0 ||
                    (uri.DnsSafeHost != domain && uri.DnsSafeHost != "www." + domain &&
                     !(twitch && uri.DnsSafeHost == "m.twitch.tv")))
                {
                    error = "Elige la plataforma del enlace o pega un enlace de " + domain + ".";
                    return false;
                }
                var path = uri.AbsolutePath.Trim('/');
                var parts = path.Split('/');
                if (parts.Length == 1) value = parts[0];
                else if (parts.Length == 3 && parts[0].Equals("popout", StringComparison.OrdinalIgnoreCase) &&
                         parts[2].Equals("chat", StringComparison.OrdinalIgnoreCase)) value = parts[1];
                else { error = "Pega el enlace al canal, como " + domain + "/tucanal."; return false; }
            }
            else if (value.StartsWith("@", StringComparison.Ordinal)) value = value.Substring(1);

            // Final check for every route. Twitch allows 1 to 25 letters, digits and underscores;
            // Kick also allows hyphens, up to 64. \A and \z anchor the whole string, so a trailing
            // newline cannot slip through.
            if (!Regex.IsMatch(value, twitch ? @"\A[A-Za-z0-9_]{1,25}\z" : @"\A[A-Za-z0-9_-]{1,64}\z"))
            {
                error = twitch ? "Usa el nombre de Twitch con letras, números o guion bajo."
                               : "Usa el nombre de Kick con letras, números o guiones.";
                return false;
            }
            // Lower-casing makes Foo and foo the same channel once saved.
            result = new ChannelSettings(platform, value.ToLowerInvariant());
            return true;
        }

        /// <summary>
        /// Null means no valid saved choice, which Main treats as a first run.
        /// </summary>
        public static ChannelSettings Load() { return ReadFrom(ConfigPath); }
        public void Save() { WriteTo(ConfigPath); }
        /// <summary>
        /// Any problem gives null: missing file, file over 1024 bytes, not exactly two lines, or
        /// lines that fail TryParse. Only IO and access errors are caught.
        /// </summary>
        internal static ChannelSettings ReadFrom(string path)
        {
            try
            {
                // The size cap keeps a large unrelated file from being read into memory.
                if (!File.Exists(path) || new FileInfo(path).Length > 1024) return null;
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                string error; ChannelSettings value;
                return lines.Length == 2 && TryParse(lines[0], lines[1], out value, out error) ? value : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>
        /// Writes to a uniquely named temp file beside the target and then swaps it in, so a reader
        /// never sees a half-written file. IO errors reach the caller, and the finally block
        /// deletes the temp file if it is still there.
        /// </summary>
        internal void WriteTo(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF-8 without a byte-order mark, read back as UTF-8 by ReadFrom.
                File.WriteAllLines(temp, new[] { Platform, Channel }, new UTF8Encoding(false));
                // File.Replace needs an existing target, so a first save uses Move. If Move fails
                // because the file appeared in the meantime, it falls back to Replace; any other
                // Move failure is rethrown.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else { try { File.Move(temp, path); } catch (IOException) { if (!File.Exists(path)) throw; File.Replace(temp, path, null); } }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Modal dialog for platform and channel; a valid submit sets Selection and closes with OK,
    /// while Cancel or closing the window leaves Selection null.
    /// </summary>
    public sealed class ChannelSetup : Form
    {
        /// <summary>
        /// Background and Field also fill the two buttons; Muted is for labels and hints.
        /// </summary>
        private static readonly Color Background = Color.FromArgb(20, 25, 36);
        private static readonly Color Field = Color.FromArgb(33, 41, 56);
        private static readonly Color Muted = Color.FromArgb(188, 198, 214);
        private static readonly Color Accent = Color.FromArgb(255, 198, 79);
        private readonly RadioButton kick = new RadioButton();
        private readonly RadioButton twitch = new RadioButton();
        private readonly TextBox channel = new TextBox();
        private readonly Label feedback = new Label();

        public ChannelSettings Selection { get; private set; }

        /// <summary>
        /// current pre-fills platform and name; null starts with Kick and an empty box.
        /// </summary>
        public ChannelSetup(ChannelSettings current)
        {
            Text = "MelveZo · Configurar canal";
            Font = new Font("Segoe UI", 10F);
            BackColor = Background;
            ForeColor = Color.White;
            AutoScaleMode = AutoScaleMode.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = true;
            ClientSize = new Size(480, 326);
            // Uses the executable's own icon for the window; skipped when the path is empty.
            if (Application.ExecutablePath.Length > 0) Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 16), ColumnCount = 1, RowCount = 7, Margin = Padding.Empty, TabIndex = 0 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Row 5 holds the feedback label and takes all spare height; every other row sizes to
            // its content.
            for (var i = 0; i < 7; i++) layout.RowStyles.Add(i == 5 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            Controls.Add(layout);

            var heading = new Label { Text = "¿Qué canal quieres leer?", AutoSize = true, Font = new Font(Font.FontFamily, 18F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 14) };
            layout.Controls.Add(heading, 0, 0);
            layout.Controls.Add(MakeLabel("Plataforma"), 0, 1);
            var platformPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 12), TabIndex = 1, AccessibleName = "Plataforma" };
            SetRadio(kick, "&Kick", 0);
            SetRadio(twitch, "&Twitch", 1);
            platformPanel.Controls.Add(kick); platformPanel.Controls.Add(twitch);
            // Kick is checked whenever current is not Twitch, so exactly one option always starts
            // selected.
            twitch.Checked = current != null && current.Platform == "twitch"; kick.Checked = !twitch.Checked;
            layout.Controls.Add(platformPanel, 0, 2);
            layout.Controls.Add(MakeLabel("&Nombre o enlace del canal"), 0, 3);
            channel.AccessibleName = "Nombre o enlace del canal"; channel.Dock = DockStyle.Fill; channel.TabIndex = 2;
            channel.MaxLength = 2048; channel.BackColor = Field; channel.ForeColor = Color.White;
            channel.Font = new Font(Font.FontFamily, 12F); channel.BorderStyle = BorderStyle.FixedSingle;
            channel.Margin = new Padding(0, 3, 0, 3); channel.Text = current == null ? "" : current.Channel;
            layout.Controls.Add(channel, 0, 4);

            feedback.Dock = DockStyle.Fill; feedback.Margin = new Padding(0, 4, 0, 6);
            layout.Controls.Add(feedback, 0, 5);
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty, TabIndex = 3 };
            var open = MakeButton("Abrir chat", Accent, Background); var cancel = MakeButton("Cancelar", Field, Color.White);
            open.TabIndex = 0; cancel.TabIndex = 1;
            // Open sets no DialogResult itself; Submit sets it only after validation, so an
            // invalid entry keeps the dialog open.
            open.Click += (sender, args) => Submit();
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(open); buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 6);
            // Enter triggers Open and Esc triggers Cancel.
            AcceptButton = open; CancelButton = cancel;
            // Editing the text or switching platform replaces any earlier error with the selected
            // platform's example.
            channel.TextChanged += (sender, args) => ShowExample();
            twitch.CheckedChanged += (sender, args) => ShowExample();
            ShowExample();
            // On first display, focus goes to the channel box with its text selected, so typing
            // replaces a pre-filled name.
            Shown += (sender, args) => { channel.Select(); channel.SelectAll(); };
        }

        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, ForeColor = Muted, Margin = new Padding(0, 0, 0, 3) };
        }

        private static void SetRadio(RadioButton radio, string text, int tabIndex)
        {
            radio.Text = text; radio.AutoSize = true; radio.Padding = new Padding(1, 3, 12, 3);
            radio.Margin = new Padding(0, 0, 6, 0); radio.ForeColor = Color.White; radio.TabIndex = tabIndex;
        }

        private static Button MakeButton(string text, Color background, Color foreground)
        {
            var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                      FlatStyle = FlatStyle.Flat, BackColor = background, ForeColor = foreground,
                                      Padding = new Padding(14, 5, 14, 5), Margin = new Padding(7, 0, 0, 0),
                                      UseVisualStyleBackColor = false };
            button.FlatAppearance.BorderColor = Color.FromArgb(91, 103, 120);
            return button;
        }

        /// <summary>
        /// Shows a muted example link for the selected platform and copies it into the text box's
        /// accessible description for screen readers.
        /// </summary>
        private void ShowExample()
        {
            feedback.ForeColor = Muted;
            feedback.Text = twitch.Checked ? "Por ejemplo, twitch.tv/tucanal" : "Por ejemplo, kick.com/tucanal";
            channel.AccessibleDescription = feedback.Text;
        }

        /// <summary>
        /// Validates against the selected platform; on failure it shows the error in a warning
        /// colour, copies it for screen readers and returns focus to the box without closing.
        /// </summary>
        private void Submit()
        {
            string error;
            ChannelSettings parsed;
            if (!ChannelSettings.TryParse(twitch.Checked ? "twitch" : "kick", channel.Text, out parsed, out error))
            {
                feedback.ForeColor = Color.FromArgb(255, 174, 154);
                feedback.Text = error; channel.AccessibleDescription = error; channel.Select();
                return;
            }
            Selection = parsed;
            // Setting DialogResult on a modal form closes it and makes ShowDialog return OK.
            DialogResult = DialogResult.OK;
        }
    }
}
