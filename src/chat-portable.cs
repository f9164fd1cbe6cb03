/*
 * Starts the chat window as a single instance per user session, after confirming the WebView2
 * runtime is present and a channel is chosen. A named mutex detects a running copy; a second
 * launch finds that copy's window by its caption, posts it the registered reopen message and
 * exits. On first run the setup dialog collects a channel, which must save before the overlay
 * opens, and the overlay is told whether this was a first run. Native declares the user32
 * functions and constants used for window handling.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MelveZo
{
    internal static class Program
    {
        internal const string Caption = "MelveZo · Chat para stream";
        /// <summary>
        /// Registered by name, so every process gets the same message number and the first and
        /// second instance agree on it.
        /// </summary>
        internal static readonly int Reopen = Native.RegisterWindowMessage("MelveZo.ChatPortable.Reopen.v1");

        [STAThread]
        static void Main()
        {
            bool created;
            // Local\ scopes the mutex to the current session; holding it inside using keeps it
            // owned until the app exits.
            using (new Mutex(true, @"Local\MelveZo-ChatPortable-v1", out created))
            {
                if (!created)
                {
                    // Found by exact window title, so this depends on the running window's caption
                    // equalling Caption.
                    IntPtr existing = Native.FindWindow(null, Caption);
                    if (existing != IntPtr.Zero) Native.PostMessage(existing, Reopen, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Without the runtime it exits before any dialog, after offering to open the
                // download page.
                if (!HasWebView()) return;
                ChannelSettings settings = ChannelSettings.Load();
                // A missing or invalid saved file counts as a first run.
                bool firstRun = settings == null;
                if (firstRun)
                {
                    using (var setup = new ChannelSetup(null))
                    {
                        if (setup.ShowDialog() != DialogResult.OK) return;
                        settings = setup.Selection;
                        // If saving fails, the app quits after the warning instead of running with
                        // an unsaved choice.
                        if (!SaveChannel(settings)) return;
                    }
                }
                using (var form = new Overlay(settings, firstRun)) Application.Run(form);
            }
        }

        /// <summary>
        /// Returns false after warning the user when the profile folder cannot be written; other
        /// exception types are not caught.
        /// </summary>
        internal static bool SaveChannel(ChannelSettings settings)
        {
            try { settings.Save(); return true; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            MessageBox.Show("Windows no pudo guardar el canal en tu perfil.", Caption,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        static bool HasWebView()
        {
            try
            {
                // An installed runtime reports a version string; a missing one throws, handled
                // below.
                return !String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show("El chat usa Microsoft Edge WebView2. ¿Abrir la descarga oficial de Microsoft?",
                                    Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    Process.Start("https://developer.microsoft.com/microsoft-edge/webview2/");
                }
                return false;
            }
        }
    }

    /// <summary>
    /// P/Invoke declarations for user32 window functions, with their constants as static members.
    /// </summary>
    internal static class Native
    {
        internal const int ExtendedStyle = -20, Layered = 0x00080000, Transparent = 0x20, NoActivate = 0x08000000;
        internal const uint KeepPlace = 0x0013;
        internal static readonly IntPtr Topmost = new IntPtr(-1);
        /// <summary>
        /// Sequential layout matches the four-int rectangle that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
        [DllImport("user32.dll")] internal static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] internal static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] internal static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint color, byte alpha, uint flags);
        [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int w, int h, uint flags);
        [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, Keys key);
        [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int RegisterWindowMessage(string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] internal static extern bool ReleaseCapture();
        [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] internal static extern IntPtr GetWindow(IntPtr hwnd, uint command);
        [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);
        [DllImport("user32.dll")] internal static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint flags);
    }
}
