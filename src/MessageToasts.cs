/*
 * Keeps a short list of recent chat messages and draws them as fading cards into one borderless
 * top-most window. The window's whole image is painted off-screen and handed to
 * UpdateLayeredWindow with per-pixel alpha. ShowMessage, SetEmotes, SetArea and the emote image
 * updates all end in RenderCards, which lays the cards out newest-first and repaints everything. A
 * 40 ms timer drops expired cards and repaints only while a card is fading or an emote is
 * animated. When no card is left, ClearMessages stops the timer and hides the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MelveZo {
public sealed class MessageToasts : Form {
	/// <summary>
	/// A card lives 5000 ms, and its last 260 ms are the fade-out.
	/// </summary>
	const int LifetimeMs = 5000, FadeMs = 260, MaxCards = 5;
	[StructLayout(LayoutKind.Sequential)]
	struct BitmapInfo {
		public uint HeaderSize; public int Width, Height; public ushort Planes; public ushort Bits;
		public uint Compression, ImageSize; public int XRes, YRes; public uint Used, Important, Colors;
	}
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct Blend {
		public byte Op, Flags, ConstantAlpha, AlphaFormat;
	}
	[DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
	[DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
	[DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
	[DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
	[DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo bitmap, uint usage, out IntPtr bits, IntPtr section, uint offset);
	[DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
	[DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
	[DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr screenDC, ref Point location, ref Size size,
		IntPtr memory, ref Point source, uint colorKey, ref Blend blend, uint flags);

	sealed class Card {
		internal string Author;
		internal ChatPart[] Source;
		internal List<ChatPart> Parts;
		internal long Received;
	}
	sealed class PlacedCard {
		internal Card Card;
		internal Rectangle Bounds;
		internal EmoteLayout Body;
	}

	readonly List<Card> cards = new List<Card>();
	readonly EmoteImages images = new EmoteImages();
	/// <summary>
	/// Replaced as a whole by SetEmotes and never changed in place.
	/// </summary>
	Dictionary<string, string> catalog = new Dictionary<string, string>(StringComparer.Ordinal);
	readonly Stopwatch clock = Stopwatch.StartNew();
	readonly Timer timer = new Timer();
	readonly Font authorFont, textFont;
	readonly StringFormat authorFormat, textFormat;
	readonly Bitmap measureBitmap = new Bitmap(1, 1);
	readonly float scale;
	Rectangle area;
	bool animating;
	int opacity = 92;

	public MessageToasts() {
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		TopMost = true;
		AutoScaleMode = AutoScaleMode.None;
		Text = "MelveZo · Mensajes recientes";
		using var measure = Graphics.FromHwnd(IntPtr.Zero);
		// The scale is clamped to 1..3, so at 144 DPI it is 1.5 and Px(13) gives ceil(19.5) = 20.
		scale = Math.Max(1F, Math.Min(3F, measure.DpiX / 96F));
		authorFont = new Font("Segoe UI", Px(14F), FontStyle.Bold, GraphicsUnit.Pixel);
		textFont = new Font("Segoe UI", Px(18F), FontStyle.Regular, GraphicsUnit.Pixel);
		authorFormat = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
		textFormat = new StringFormat(StringFormat.GenericTypographic);
		textFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
		// Emote images can finish loading after a card is drawn, so the cards are repainted then.
		images.Updated += () => { if (cards.Count != 0) RenderCards(clock.ElapsedMilliseconds); };
		timer.Interval = 40;
		timer.Tick += (_, _) => {
			long now = clock.ElapsedMilliseconds;
			// Repaints only when a card expired, an emote is animated, or some card is 4740 ms or
			// older and so inside its fade. Otherwise the tick is idle.
			bool removed = cards.RemoveAll(c => now - c.Received >= LifetimeMs) > 0;
			if (removed || animating || cards.Exists(c => now - c.Received >= LifetimeMs - FadeMs)) RenderCards(now);
		};
	}

	int Px(float number) { return (int)Math.Ceiling(number * scale); }

	protected override bool ShowWithoutActivation { get { return true; } }
	protected override CreateParams CreateParams {
		get {
			var value = base.CreateParams;
			// ExStyle is set here because these bits must be present when the window handle is
			// created.
			value.ExStyle |= Native.Layered | Native.Transparent | 0x00000080 | Native.NoActivate;
			value.ExStyle &= ~0x00040000;
			return value;
		}
	}

	public void SetArea(Rectangle screenBounds, int opacityPercent) {
		// The opacity is clamped to 25..100, and a call that changes nothing skips the repaint.
		int value = Math.Max(25, Math.Min(100, opacityPercent));
		if (screenBounds == area && value == opacity) return;
		area = screenBounds; opacity = value;
		if (cards.Count > 0) RenderCards(clock.ElapsedMilliseconds);
	}

	public void ShowMessage(string nick, string text) {
		if (!string.IsNullOrWhiteSpace(text)) ShowMessage(nick, new[] { new ChatPart(text, null) });
	}

	public void SetEmotes(Dictionary<string, string> emotes) {
		catalog = emotes;
		// Each card keeps its raw parts in Source, so a new emote set can rebuild every display
		// list.
		foreach (var card in cards) card.Parts = ChatPart.ForDisplay(card.Source, catalog);
		if (cards.Count != 0) RenderCards(clock.ElapsedMilliseconds);
	}

	public void ShowMessage(string nick, ChatPart[] parts) {
		if (IsDisposed || Disposing || parts == null || parts.Length == 0) return;
		long now = clock.ElapsedMilliseconds;
		// Expired cards are pruned first, so the limit of five counts only live cards. The oldest
		// card is then dropped to make room.
		cards.RemoveAll(c => now - c.Received >= LifetimeMs);
		if (cards.Count >= MaxCards) cards.RemoveAt(0);
		cards.Add(new Card {
			Author = string.IsNullOrWhiteSpace(nick) ? "Kick" : Limited(nick.Trim(), 64),
			Source = parts,
			Parts = ChatPart.ForDisplay(parts, catalog),
			Received = now
		});
		RenderCards(now);
		timer.Start();
	}
	/// <summary>
	/// Cuts by text elements, not chars, so a surrogate pair or combining sequence is never split.
	/// </summary>
	static string Limited(string value, int max) {
		if (value.Length <= max) return value;
		TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(value);
		// This walks up to max+1 elements. If the string has no more than max, it is returned
		// whole. Otherwise ElementIndex is the start of element max+1, so exactly max elements are
		// kept.
		for (int i = 0; i <= max; i++) if (!enumerator.MoveNext()) return value;
		return value.Substring(0, enumerator.ElementIndex) + "…";
	}

	public void ClearMessages() {
		cards.Clear();
		animating = false;
		timer.Stop();
		if (Visible) Hide();
	}

	public void RefreshZOrder() {
		// Does nothing while the window is hidden.
		if (Visible) SetWindowPos(Handle, Native.Topmost, 0, 0, 0, 0, Native.KeepPlace);
	}

	void RenderCards(long now) {
		// With no cards left this hides the window and stops the timer. The timer's own expiry
		// path relies on this.
		if (cards.Count == 0) { ClearMessages(); return; }
		if (area.Width < Px(70F) || area.Height < Px(54F)) { if (Visible) Hide(); return; }
		int width = Math.Min(area.Width, Px(580F)), padX = Px(13F), padY = Px(8F), gap = Px(6F), usedHeight = 0;
		int textWidth = width - 2 * padX;
		var layout = new List<PlacedCard>(cards.Count);
		animating = false;
		using (var g = Graphics.FromImage(measureBitmap)) {
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
			int authorHeight = (int)Math.Ceiling(authorFont.GetHeight(g)) + Px(2F);
			int lineHeight = (int)Math.Ceiling(textFont.GetHeight(g));
			// The loop walks from newest to oldest and stacks downward from the top. It stops at
			// the first card that cannot fit its author line, one text line and padding, so older
			// cards fall off at the bottom.
			for (int index = cards.Count - 1; index >= 0; index--) {
				var card = cards[index];
				int available = area.Height - usedHeight;
				if (available < authorHeight + lineHeight + 2 * padY) break;
				SizeF authorSize = g.MeasureString(card.Author, authorFont, new SizeF(textWidth, authorHeight + 2F), authorFormat);
				var body = new EmoteLayout(g, card.Parts, images, textFont, textFormat, textWidth,
					available - 2 * padY - authorHeight, Px(31F));
				animating = animating || body.Animated;
				int height = 2 * padY + authorHeight + body.Height;
				// The card hugs its content but stays at least Px(96) wide and at most the window
				// width. The x position width - cardWidth right-aligns it.
				int cardWidth = Math.Min(width, Math.Max(Px(96F), (int)Math.Ceiling(Math.Max(authorSize.Width, body.Width)) + 2 * padX + Px(3F)));
				layout.Add(new PlacedCard {
					Card = card, Body = body,
					Bounds = new Rectangle(width - cardWidth, usedHeight, cardWidth, height)
				});
				usedHeight += height + gap;
			}
			if (layout.Count == 0) { if (Visible) Hide(); return; }
			var size = new Size(width, usedHeight - gap);
			// The window is anchored to the top-right corner of the area.
			var location = new Point(area.Right - width, area.Top);
			if (Bounds.Location != location || Bounds.Size != size) Bounds = new Rectangle(location, size);
			Blit(size, location, canvas => {
				foreach (var placed in layout) {
					// Alpha is the remaining life scaled over FadeMs and clamped to 0..255. At age
					// 4870 it is 130*255/260 = 127, and any age under 4740 gives 255.
					int fade = (int)Math.Min(255, Math.Max(0L, (LifetimeMs - (now - placed.Card.Received)) * 255L / FadeMs));
					PaintCard(canvas, placed, padX, padY, authorHeight, fade);
				}
			});
		}
		if (!Visible) Show();
		RefreshZOrder();
	}

	void PaintCard(Graphics canvas, PlacedCard placed, int padX, int padY, int authorHeight, int fade) {
		Rectangle r = placed.Bounds;
		using (var path = Rounded(r, Px(11F)))
		using (var background = new SolidBrush(Color.FromArgb(fade * 245 / 255, 22, 23, 30)))
		using (var border = new Pen(Color.FromArgb(fade * 115 / 255, 148, 130, 93)))
		using (var author = new SolidBrush(Color.FromArgb(fade, 255, 203, 92)))
		using (var foreground = new SolidBrush(Color.FromArgb(fade, 254, 251, 244))) {
			canvas.FillPath(background, path);
			canvas.DrawPath(border, path);
			var authorRect = new RectangleF(r.Left + padX, r.Top + padY, r.Width - 2 * padX, authorHeight);
			var bodyRect = new RectangleF(authorRect.Left, authorRect.Bottom, authorRect.Width,
				r.Height - 2 * padY - authorHeight + 1F);
			canvas.DrawString(placed.Card.Author, authorFont, author, authorRect, authorFormat);
			GraphicsState state = canvas.Save();
			// The clip keeps body overflow inside the card, and Restore removes it before the next
			// card.
			canvas.SetClip(bodyRect);
			placed.Body.Draw(canvas, bodyRect.Location, textFont, foreground, textFormat, fade,
				clock.ElapsedMilliseconds - placed.Card.Received);
			canvas.Restore(state);
		}
	}

	static GraphicsPath Rounded(Rectangle rect, int radius) {
		// The half-pixel inset and the one pixel less in size keep the one-pixel border inside the
		// rectangle.
		float x = rect.X + .5F, y = rect.Y + .5F, w = rect.Width - 1F, h = rect.Height - 1F;
		// The diameter is capped at the shorter side so the corner arcs never overlap on a small
		// card.
		float diameter = Math.Min(radius * 2F, Math.Min(w, h));
		var path = new GraphicsPath();
		path.AddArc(x, y, diameter, diameter, 180, 90);
		path.AddArc(x + w - diameter, y, diameter, diameter, 270, 90);
		path.AddArc(x + w - diameter, y + h - diameter, diameter, diameter, 0, 90);
		path.AddArc(x, y + h - diameter, diameter, diameter, 90, 90);
		path.CloseFigure();
		return path;
	}

	void Blit(Size size, Point location, Action<Graphics> draw) {
		IntPtr screen = GetDC(IntPtr.Zero), memory = IntPtr.Zero, bitmap = IntPtr.Zero, previous = IntPtr.Zero;
		try {
			memory = CreateCompatibleDC(screen);
			if (memory == IntPtr.Zero) return;
			// A negative height makes the DIB rows run top-down. This matches the GDI+ Bitmap that
			// wraps the same bits with a stride of width*4.
			var info = new BitmapInfo { HeaderSize = 40, Width = size.Width, Height = -size.Height, Planes = 1, Bits = 32 };
			bitmap = CreateDIBSection(screen, ref info, 0, out IntPtr bits, IntPtr.Zero, 0);
			if (bitmap == IntPtr.Zero || bits == IntPtr.Zero) return;
			previous = SelectObject(memory, bitmap);
			using (var premul = new Bitmap(size.Width, size.Height, size.Width * 4,
				PixelFormat.Format32bppPArgb, bits)) {
				using (var g = Graphics.FromImage(premul)) {
					// The buffer is cleared to transparent so areas outside the cards stay
					// see-through.
					g.Clear(Color.Transparent);
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
					draw(g);
					// The flush makes sure GDI+ has written every pixel before the bits are handed
					// to UpdateLayeredWindow.
					g.Flush(FlushIntention.Sync);
				}
			}
			var source = Point.Empty;
			// Opacity becomes a constant alpha over the whole window, so 92% gives 92*255/100 =
			// 234.
			var blend = new Blend { ConstantAlpha = (byte)(opacity * 255 / 100), AlphaFormat = 1 };
			UpdateLayeredWindow(Handle, screen, ref location, ref size, memory, ref source, 0, ref blend, 2);
		} finally {
			// Handles are freed in reverse order. The old object is selected back first because
			// GDI cannot delete a bitmap that is still selected into a DC.
			if (previous != IntPtr.Zero && previous != new IntPtr(-1)) SelectObject(memory, previous);
			if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
			if (memory != IntPtr.Zero) DeleteDC(memory);
			if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing) {
			// Only managed resources owned by this form are freed. All GDI handles are already
			// released in Blit.
			timer.Dispose(); images.Dispose(); measureBitmap.Dispose();
			authorFont.Dispose(); textFont.Dispose();
			authorFormat.Dispose(); textFormat.Dispose();
		}
		base.Dispose(disposing);
	}
}
}
