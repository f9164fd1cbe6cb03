/*
 * Runs a borderless, always-on-top chat window with two modes: a locked mode where the window is
 * fully transparent and click-through and new messages and channel notices appear only as
 * MessageToasts pop-ups, and an editing mode where the window is visible with Chat and Actividad
 * tabs and can be dragged and resized. Connect wires an IChatSource's events to OnNewMessage,
 * OnChannelEvent and LoadEmotes, and SetMode switches the window's extended styles and opacity
 * together. Global hotkeys, the tray icon and a menu rebuilt on each opening all go through
 * SetMode, ToggleVisibility and ShowForEditing. Position, size, opacity and capture exclusion are
 * read from a six-line file before layout and saved after initialization, and a timer keeps the
 * window above other topmost windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace MelveZo {
	internal sealed class Overlay : Form {
		private static readonly Color Surface = Color.FromArgb(24, 25, 32);
		private static readonly Color Paper = Color.FromArgb(247, 245, 238);
		private static readonly Color Accent = Color.FromArgb(255, 197, 75);
		private const int ModeKey = 0x51;
		private const int HideKey = 0x52;
		private const int ExStyleIndex = -20;
		/// <summary>
		/// Extended window styles: layered allows whole-window alpha, and the no-activate plus
		/// transparent pair makes the locked window ignore focus and let clicks pass through.
		/// </summary>
		private const int LayeredStyle = 0x80000, NoActivateStyle = 0x8000000, TransparentStyle = 0x20, TopmostStyle = 0x8;
		private const uint HotKeyModifiers = 0x4003;
		private const uint NoSize = 0x1, NoMove = 0x2, NoActivate = 0x10, FrameChanged = 0x20;
		private const uint AlphaFlag = 0x2;
		private const uint WindowAbove = 3;
		private const int ExcludeFromCapture = 0x11;
		private const int HotKeyMessage = 0x312;
		private const int NcLButtonDown = 0xA1;
		private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"MelveZo", "ChatPortable");
		private readonly Panel content = new Panel();
		private readonly MessageToasts bubbles = new MessageToasts();
		private readonly Panel pages = new Panel(), tabs = new Panel();
		private readonly Button chatTab, eventsTab;
		private readonly RichTextBox eventHistory = new RichTextBox();
		private readonly Queue<string> recentEvents = new Queue<string>();
		private readonly Panel bar = new Panel(), footer = new Panel();
		private readonly Label title = new Label(), hint = new Label(), grip = new Label();
		private readonly Button options, pass;
		private readonly ContextMenuStrip menu = new ContextMenuStrip();
		private readonly NotifyIcon tray = new NotifyIcon();
		private readonly Timer watchdog = new Timer();
		private IChatSource source;
		private UserControl chat;
		private ChannelSettings channel;
		/// <summary>
		/// locked means pop-up mode; paused is only meaningful while locked and is cleared by every
		/// SetMode call. initialized stays false until OnShown, so size, move and save handlers do
		/// nothing during construction.
		/// </summary>
		private bool locked = true, paused, canToggle, canHide, exclude, initialized;
		/// <summary>
		/// alpha is a percentage kept between 60 and 100. catalogVersion counts emote loads so that
		/// only the newest one is applied.
		/// </summary>
		private int alpha = 92, catalogVersion;
		private string emoteUserId;

		public Overlay(ChannelSettings settings, bool showHistory) {
			// Settings are loaded before the layout is built so the saved bounds replace the
			// default corner placement.
			locked = !showHistory;
			Text = Program.Caption;
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
			BackColor = Color.FromArgb(0x46, 0x49, 0x51);
			Padding = new Padding(1);
			Font = new Font("Segoe UI", 10F);
			MinimumSize = new Size(310, 200);
			Bounds = Corner(Screen.PrimaryScreen, new Size(365, 390));
			LoadSettings();

			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
				Margin = Padding.Empty };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
			Controls.Add(layout);

			bar.Dock = footer.Dock = DockStyle.Fill;
			bar.Margin = footer.Margin = Padding.Empty;
			bar.BackColor = footer.BackColor = Surface;
			layout.Controls.Add(bar, 0, 0);
			pages.Margin = tabs.Margin = Padding.Empty;
			pages.Dock = DockStyle.Fill;
			layout.Controls.Add(pages, 0, 1);
			eventHistory.Dock = DockStyle.Fill;
			eventHistory.ReadOnly = true;
			eventHistory.DetectUrls = false;
			eventHistory.BorderStyle = BorderStyle.None;
			eventHistory.BackColor = Color.FromArgb(17, 20, 24);
			eventHistory.ForeColor = Paper;
			eventHistory.Font = new Font("Segoe UI", 11F);
			eventHistory.Text = "Aquí aparecerán los avisos que lleguen durante esta sesión.";
			eventHistory.AccessibleName = "Actividad del canal";
			content.Dock = DockStyle.Fill;
			content.Controls.Add(eventHistory);
			tabs.Dock = DockStyle.Top;
			tabs.Height = 34;
			tabs.BackColor = Surface;
			StyleButton(chatTab = new Button(), "Chat", 76);
			StyleButton(eventsTab = new Button(), "Actividad", 108);
			chatTab.Dock = eventsTab.Dock = DockStyle.Left;
			chatTab.ForeColor = Accent;
			chatTab.Click += (s, e) => OpenPage(false);
			eventsTab.Click += (s, e) => OpenPage(true);
			// Docking works from the last-added control backwards, so chatTab, added last, sits at
			// the far left with eventsTab to its right.
			tabs.Controls.Add(eventsTab);
			tabs.Controls.Add(chatTab);
			// content fills the page and is added before tabs, so the tab strip docks to the top
			// first and content takes the remaining space.
			pages.Controls.Add(content);
			pages.Controls.Add(tabs);
			layout.Controls.Add(footer, 0, 2);

			var logo = new Panel { Width = 4, Dock = DockStyle.Left, BackColor = Accent };
			title.AutoEllipsis = true;
			title.ForeColor = Paper;
			title.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
			title.TextAlign = ContentAlignment.MiddleLeft;
			title.Padding = new Padding(12, 0, 0, 0);
			title.Dock = DockStyle.Fill;
			title.AccessibleName = "Arrastrar el chat";
			title.MouseDown += (s, e) => MoveOrResize(e, 2);
			// The title is added first, so the buttons and the accent strip dock to the edges
			// before it fills the space left in the bar.
			bar.Controls.Add(title);
			StyleButton(pass = new Button(), "Volver al juego", 112);
			pass.ForeColor = Accent;
			pass.Click += (s, e) => SetMode(true);
			StyleButton(options = new Button(), "•••", 44);
			options.AccessibleName = "Opciones del chat";
			options.Click += (s, e) => menu.Show(options, new Point(0, options.Height));
			bar.Controls.Add(pass);
			bar.Controls.Add(options);
			bar.Controls.Add(logo);

			hint.Font = new Font("Segoe UI", 9F);
			hint.Dock = DockStyle.Fill;
			hint.TextAlign = ContentAlignment.MiddleLeft;
			hint.ForeColor = Color.FromArgb(219, 218, 225);
			hint.Padding = new Padding(10, 0, 0, 0);
			footer.Controls.Add(hint);
			grip.Text = "◢";
			grip.AccessibleName = "Cambiar tamaño";
			grip.Font = new Font("Segoe UI", 10F);
			grip.ForeColor = Accent;
			grip.TextAlign = ContentAlignment.MiddleCenter;
			grip.Dock = DockStyle.Right;
			grip.Width = 32;
			grip.Cursor = Cursors.SizeNWSE;
			grip.MouseDown += (s, e) => MoveOrResize(e, 17);
			footer.Controls.Add(grip);

			tray.Icon = Icon;
			tray.Text = "MelveZo · Chat para stream";
			tray.ContextMenuStrip = menu;
			tray.DoubleClick += (s, e) => ShowForEditing();
			tray.Visible = true;
			menu.Opening += (sender, e) => { BuildMenu(); e.Cancel = false; };
			// Connect runs only after the tabs, title and menu exist, because it sets the title
			// text and calls OpenPage.
			Connect(settings);
			// Keeps the pop-up area matched to the window while it is moved or resized, but only
			// after OnShown has finished.
			LocationChanged += (s, e) => { if (initialized) bubbles.SetArea(Bounds, alpha); };
			SizeChanged += (s, e) => { if (initialized) bubbles.SetArea(Bounds, alpha); };
			watchdog.Interval = 650;
			watchdog.Tick += (s, e) => KeepAboveProjector();
		}
		private string PlatformLabel { get { return channel.Platform == "twitch" ? "Twitch" : "Kick"; } }

		private void Connect(ChannelSettings next) {
			if (source != null) {
				source.MessageArrived -= OnNewMessage;
				source.HostArrived -= OnChannelEvent;
				source.RoomIdentified -= LoadEmotes;
				content.Controls.Remove(chat);
				chat.Dispose();
			}
			channel = next;
			// Any platform value other than "twitch" gets the generic ChatView, which matches
			// PlatformLabel showing "Kick" for everything else.
			source = next.Platform == "twitch" ? new TwitchChatView(next.Channel) : new ChatView(next.Channel);
			chat = (UserControl)source;
			chat.Dock = DockStyle.Fill;
			chat.Margin = Padding.Empty;
			source.MessageArrived += OnNewMessage;
			source.HostArrived += OnChannelEvent;
			source.RoomIdentified += LoadEmotes;
			bubbles.ClearMessages();
			// Clears the previous channel's emotes at once; the load below and any later
			// RoomIdentified event fill in the new catalog.
			bubbles.SetEmotes(new Dictionary<string, string>(StringComparer.Ordinal));
			LoadEmotes(null);
			content.Controls.Add(chat);
			title.Text = PlatformLabel + " · " + channel.Channel;
			recentEvents.Clear();
			eventHistory.Text = "Aquí aparecerán los avisos que lleguen durante esta sesión.";
			OpenPage(false);
		}

		private void ChooseChannel() {
			ShowForEditing();
			using (var setup = new ChannelSetup(channel)) {
				if (setup.ShowDialog(this) != DialogResult.OK) return;
				ChannelSettings selected = setup.Selection;
				// Choosing the same platform and channel does nothing, and the view is replaced
				// only when Program.SaveChannel reports success.
				if (selected.Platform == channel.Platform && selected.Channel == channel.Channel) return;
				if (Program.SaveChannel(selected)) Connect(selected);
			}
		}

		private static void StyleButton(Button button, string caption, int width) {
			button.Text = caption;
			button.Width = width;
			button.Dock = DockStyle.Right;
			button.FlatStyle = FlatStyle.Flat;
			button.FlatAppearance.BorderSize = 0;
			button.FlatAppearance.MouseOverBackColor = Color.FromArgb(47, 46, 54);
			button.ForeColor = Paper;
			button.BackColor = Surface;
			button.Cursor = Cursors.Hand;
		}

		/// <summary>
		/// Places a window of the given size near the top-right of the screen's working area,
		/// shrinking it to fit. With a 0,0 1920×1040 area and 365×390: x = max(0, 1920−365−20) =
		/// 1535 and y = min(28, 1040−390) = 28.
		/// </summary>
		private static Rectangle Corner(Screen screen, Size size) {
			Rectangle area = screen.WorkingArea;
			size.Width = Math.Min(size.Width, area.Width);
			size.Height = Math.Min(size.Height, area.Height);
			return new Rectangle(Math.Max(area.Left, area.Right - size.Width - 20),
				Math.Min(area.Top + 28, area.Bottom - size.Height), size.Width, size.Height);
		}

		protected override bool ShowWithoutActivation { get { return true; } }

		protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyOpacity(); }

		/// <summary>
		/// Applies the locked styles when the handle is created, so a window that starts locked is
		/// click-through from its first frame.
		/// </summary>
		protected override CreateParams CreateParams {
			get {
				CreateParams p = base.CreateParams;
				p.ExStyle |= LayeredStyle;
				if (locked) p.ExStyle |= NoActivateStyle | TransparentStyle;
				return p;
			}
		}

		protected override void OnShown(EventArgs e) {
			base.OnShown(e);
			canToggle = Native.RegisterHotKey(Handle, ModeKey, HotKeyModifiers, Keys.C);
			canHide = Native.RegisterHotKey(Handle, HideKey, HotKeyModifiers, Keys.H);
			// Capture exclusion is only re-applied when it was saved as on; if Windows refuses,
			// the flag is cleared so the menu check and the next save show it as off.
			if (exclude) exclude = SetCaptureExclusion(true);
			// When the mode hotkey cannot be registered the window starts in editing mode, because
			// there would be no key to leave the invisible locked state.
			SetMode(locked && canToggle);
			initialized = true;
			watchdog.Start();
		}

		/// <summary>
		/// Every mode change clears paused and any visible pop-ups, then adds or removes the
		/// click-through styles on the live window.
		/// </summary>
		private void SetMode(bool next) {
			locked = next;
			paused = false;
			bubbles.ClearMessages();
			int styles = Native.GetWindowLong(Handle, ExStyleIndex) | LayeredStyle;
			const int clickStyles = NoActivateStyle | TransparentStyle;
			Native.SetWindowLong(Handle, ExStyleIndex, next ? styles | clickStyles : styles & ~clickStyles);
			ApplyOpacity();
			// The frame-changed flag makes Windows apply the new extended styles; the call also
			// re-asserts topmost without moving, sizing or activating the window.
			Native.SetWindowPos(Handle, Native.Topmost, 0, 0, 0, 0,
				NoMove | NoSize | NoActivate | FrameChanged);
			pass.Visible = options.Visible = grip.Visible = !next;
			title.Cursor = next ? Cursors.Default : Cursors.SizeAll;
			hint.Text = canToggle ? "Ctrl + Alt + C  ·  Volver al juego" : "Arrastra la cabecera para mover el chat";
			tray.Text = locked ? "MelveZo · Avisos de 5 segundos" : "MelveZo · Historial de " + PlatformLabel;
			if (!locked) OpenPage(false);
		}

		private void ApplyOpacity() {
			// While locked or paused the whole window is drawn at alpha 0 and only the pop-ups can
			// be seen. Otherwise the percentage is scaled to a byte, so 92 gives round(234.6) =
			// 235 and 60 gives 153.
			Native.SetLayeredWindowAttributes(Handle, 0,
				locked || paused ? (byte)0 : (byte)Math.Round(alpha * 2.55), AlphaFlag);
			if (bubbles != null) bubbles.SetArea(Bounds, alpha);
		}

		/// <summary>
		/// Each call takes a new version number. When the await finishes, the result is dropped if
		/// a newer load started, if the form was closed (OnFormClosed also increments the counter)
		/// or if the load threw, and the current catalog then stays as it is.
		/// </summary>
		private async void LoadEmotes(string userId) {
			emoteUserId = userId;
			int version = ++catalogVersion;
			Dictionary<string, string> catalog;
			try {
				catalog = await EmoteCatalog.LoadAsync(channel.Platform, channel.Channel, userId);
			} catch (Exception) {
				return;
			}
			if (version != catalogVersion || IsDisposed || Disposing) return;
			bubbles.SetEmotes(catalog);
			source.SetEmotes(catalog);
		}

		private void OnNewMessage(string nick, ChatPart[] text) {
			// Pop-ups appear only in unpaused locked mode; in editing mode the chat control shows
			// messages itself.
			if (!initialized || !locked || paused || IsDisposed) return;
			bubbles.ShowMessage(nick, text);
		}

		private void OpenPage(bool activity) {
			if (activity) eventHistory.BringToFront();
			else chat.BringToFront();
			chatTab.ForeColor = activity ? Paper : Accent;
			eventsTab.ForeColor = activity ? Accent : Paper;
		}

		private void OnChannelEvent(string titleText, string detail) {
			if (!initialized || IsDisposed || string.IsNullOrWhiteSpace(titleText) || string.IsNullOrWhiteSpace(detail)) return;
			// The history keeps at most the 200 newest notices, each stamped with the local hour
			// and minute, and the whole text is rebuilt from the queue and scrolled to the end on
			// every notice.
			recentEvents.Enqueue(DateTime.Now.ToString("HH:mm") + "   " + titleText + Environment.NewLine + detail);
			if (recentEvents.Count > 200) recentEvents.Dequeue();
			eventHistory.Text = string.Join(Environment.NewLine + Environment.NewLine, recentEvents.ToArray());
			eventHistory.SelectionStart = eventHistory.TextLength;
			eventHistory.ScrollToCaret();
			if (locked && !paused) bubbles.ShowMessage(titleText, detail);
		}

		/// <summary>
		/// Applies the capture affinity to the pop-up window first and then to this form. If only
		/// the first succeeds, the pop-ups go back to the opposite of next, the state both windows
		/// were in, so they still match, and false is returned.
		/// </summary>
		private bool SetCaptureExclusion(bool next) {
			uint flags = (uint)(next ? ExcludeFromCapture : 0);
			if (!Native.SetWindowDisplayAffinity(bubbles.Handle, flags)) return false;
			if (Native.SetWindowDisplayAffinity(Handle, flags)) return true;
			Native.SetWindowDisplayAffinity(bubbles.Handle, (uint)(next ? 0 : ExcludeFromCapture));
			return false;
		}

		/// <summary>
		/// Only in editing mode: releasing the label's mouse capture and posting a non-client
		/// button press with the given hit value lets the system run its own drag loop, so 2 from
		/// the title moves the window and 17 from the grip resizes it.
		/// </summary>
		private void MoveOrResize(MouseEventArgs e, int hit) {
			if (locked || e.Button != MouseButtons.Left) return;
			Native.ReleaseCapture();
			Native.SendMessage(Handle, NcLButtonDown, (IntPtr)hit, IntPtr.Zero);
		}

		private void ShowForEditing() {
			if (!Visible) Show();
			if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
			SetMode(false);
		}

		/// <summary>
		/// Works as a toggle: while paused it resumes locked mode, otherwise it locks and then
		/// pauses. paused has to be set after SetMode because SetMode clears it.
		/// </summary>
		private void ToggleVisibility() {
			if (paused) { SetMode(true); return; }
			SetMode(true);
			paused = true;
			tray.Text = "MelveZo · Avisos pausados";
		}

		private void BuildMenu() {
			while (menu.Items.Count > 0) menu.Items[0].Dispose();
			menu.Items.Add(locked ? "Abrir historial" : "Volver al juego", null, (s, e) => { if (locked) ShowForEditing(); else SetMode(true); } );
			ToolStripItem pause = menu.Items.Add(paused ? "Reanudar avisos" : "Pausar avisos", null, (s, e) => ToggleVisibility());
			if (canHide) ((ToolStripMenuItem)pause).ShortcutKeyDisplayString = "Ctrl+Alt+H";

			var opacity = new ToolStripMenuItem("Opacidad");
			foreach (int level in new[] { 60, 75, 85, 92, 100 }) {
				opacity.DropDownItems.Add(new ToolStripMenuItem(level + " %", null, (s, e) => {
					alpha = level; ApplyOpacity(); SaveSettings();
				}) { Checked = level == alpha });
			}
			menu.Items.Add(opacity);

			var place = new ToolStripMenuItem("Mover a pantalla");
			int screenNumber = 0;
			foreach (Screen screen in Screen.AllScreens) {
				place.DropDownItems.Add(new ToolStripMenuItem(
					"Pantalla " + (++screenNumber) + (screen.Primary ? " · principal" : ""), null, (s, e) => {
						Bounds = Corner(screen, Size);
						if (!Visible) Show();
						SaveSettings();
					}) { Checked = screen.DeviceName == Screen.FromControl(this).DeviceName });
			}
			menu.Items.Add(place);
			// Deferred through BeginInvoke so the menu has finished closing before the modal
			// channel dialog opens.
			menu.Items.Add("Cambiar de canal…", null, (s, e) => BeginInvoke(new Action(ChooseChannel)));
			bool twitch = channel.Platform == "twitch";
			// The test entries switch to locked mode first, since pop-ups are only visible there.
			menu.Items.Add("Probar emotes (local)", null, (s, e) => { SetMode(true); bubbles.ShowMessage("Prueba de emotes", EmotePreview.Sample(twitch)); } );
			menu.Items.Add(twitch ? "Probar una raid (local)" : "Probar un host (local)", null, (s, e) => {
				SetMode(true);
				bubbles.ShowMessage(twitch ? "Prueba de raid · Twitch" : "Prueba de host · Kick",
					"Canal de ejemplo · 12 espectadores");
			} );
			// The flag flips and is saved only when both windows accepted the new affinity;
			// otherwise a tray balloon reports the failure.
			menu.Items.Add(new ToolStripMenuItem("Excluir de la captura de pantalla", null, (s, e) => {
				if (SetCaptureExclusion(!exclude)) { exclude = !exclude; SaveSettings(); }
				else tray.ShowBalloonTip(3500, "Chat flotante",
					"Windows no pudo aplicar la exclusión de captura.", ToolTipIcon.Info);
			}) { Checked = exclude });
			// Reloads emotes with the last room id received, or null if none came.
			menu.Items.Add("Recargar chat", null, (s, e) => { LoadEmotes(emoteUserId); source.RefreshChat(); });
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add("Cerrar chat flotante", null, (s, e) => Close());
		}

		/// <summary>
		/// Runs on each 650 ms tick. In locked mode it only refreshes the pop-ups' stacking. In
		/// editing mode it walks the windows above this one and, if the foreground window is a
		/// topmost window that overlaps and sits above it, moves this form back on top without
		/// activating it. It does nothing while hidden, paused or while the menu is open.
		/// </summary>
		private void KeepAboveProjector() {
			if (!Visible || paused || menu.Visible) return;
			if (locked) { if (bubbles.Visible) bubbles.RefreshZOrder(); return; }
			IntPtr active = Native.GetForegroundWindow();
			if (active == IntPtr.Zero || active == Handle) return;
			Native.Rect value;
			if (!Native.GetWindowRect(active, out value) ||
				!Bounds.IntersectsWith(Rectangle.FromLTRB(value.Left, value.Top, value.Right, value.Bottom))) return;
			if ((Native.GetWindowLong(active, ExStyleIndex) & TopmostStyle) == 0) return;
			for (IntPtr window = Native.GetWindow(Handle, WindowAbove); window != IntPtr.Zero;
				window = Native.GetWindow(window, WindowAbove)) {
				if (window != active) continue;
				Native.SetWindowPos(Handle, Native.Topmost, 0, 0, 0, 0,
					NoMove | NoSize | NoActivate);
				return;
			}
		}

		protected override void WndProc(ref Message m) {
			// Before OnShown has finished, reopen and hotkey messages go to the default handling
			// instead.
			if (m.Msg == Program.Reopen && initialized) ShowForEditing();
			else if (m.Msg == HotKeyMessage && initialized) {
				// If the form is hidden, the mode hotkey reopens it in editing mode; otherwise it
				// switches between the two modes.
				if (m.WParam.ToInt32() == ModeKey) { if (!Visible) ShowForEditing(); else SetMode(!locked); }
				else if (m.WParam.ToInt32() == HideKey) ToggleVisibility();
			} else base.WndProc(ref m);
		}

		private string SettingsFile { get { return Path.Combine(folder, "ventana.txt"); } }

		/// <summary>
		/// Expects exactly six integer lines: left, top, width, height, opacity and the exclusion
		/// flag (1 means on). Size is raised to at least MinimumSize and then fitted into the
		/// working area of the nearest screen, so on a 0 to 1920 area a 365-wide window saved at X
		/// 1700 moves to 1555. A missing, unreadable or malformed file keeps the defaults.
		/// </summary>
		private void LoadSettings() {
			try {
				if (!File.Exists(SettingsFile)) return;
				var values = Array.ConvertAll(File.ReadAllLines(SettingsFile), int.Parse);
				if (values.Length != 6) return;
				var rectangle = new Rectangle(values[0], values[1], Math.Max(MinimumSize.Width, values[2]),
					Math.Max(MinimumSize.Height, values[3]));
				Rectangle area = Screen.FromRectangle(rectangle).WorkingArea;
				rectangle.Width = Math.Min(rectangle.Width, area.Width);
				rectangle.Height = Math.Min(rectangle.Height, area.Height);
				rectangle.X = Math.Max(area.Left, Math.Min(rectangle.X, area.Right - rectangle.Width));
				rectangle.Y = Math.Max(area.Top, Math.Min(rectangle.Y, area.Bottom - rectangle.Height));
				Bounds = rectangle;
				alpha = Math.Max(60, Math.Min(100, values[4]));
				exclude = values[5] == 1;
			} catch (IOException) { } catch (UnauthorizedAccessException) { }
			catch (FormatException) { } catch (OverflowException) { }
		}

		private void SaveSettings() {
			// Nothing is written before OnShown or while minimized or maximized, when Left, Top,
			// Width and Height do not describe the normal window.
			if (!initialized || WindowState != FormWindowState.Normal) return;
			try {
				Directory.CreateDirectory(folder);
				var temporary = SettingsFile + ".tmp";
				// Writes to a temporary file first and then replaces or moves it, so a failed
				// write leaves the earlier settings file intact.
				File.WriteAllLines(temporary, Array.ConvertAll(new[] { Left, Top, Width, Height, alpha, exclude ? 1 : 0 },
					x => x.ToString()));
				if (File.Exists(SettingsFile)) File.Replace(temporary, SettingsFile, null);
				else File.Move(temporary, SettingsFile);
			} catch (IOException) { } catch (UnauthorizedAccessException) { }
		}

		/// <summary>
		/// ResizeEnd fires after a drag-move as well as a resize, so both are saved.
		/// </summary>
		protected override void OnResizeEnd(EventArgs e) { base.OnResizeEnd(e); SaveSettings(); }

		protected override void OnFormClosed(FormClosedEventArgs e) {
			SaveSettings();
			watchdog.Stop();
			// Hotkeys are unregistered only if their registration succeeded.
			if (canToggle) Native.UnregisterHotKey(Handle, ModeKey);
			if (canHide) Native.UnregisterHotKey(Handle, HideKey);
			tray.Visible = false;
			source.MessageArrived -= OnNewMessage; source.HostArrived -= OnChannelEvent; source.RoomIdentified -= LoadEmotes;
			// Bumping the version makes any emote load still pending discard its result instead of
			// touching disposed controls.
			catalogVersion++;
			bubbles.Dispose(); tray.Dispose(); watchdog.Dispose(); menu.Dispose();
			base.OnFormClosed(e);
		}
	}
}
