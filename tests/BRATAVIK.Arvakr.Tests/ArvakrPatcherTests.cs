using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;
using BRATAVIK.Arvakr.Valheim;
using Xunit;

namespace BRATAVIK.Arvakr.Tests
{
    public class ArvakrPatcherTests
    {
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);

        /// <summary>
        /// Reads a private static field of Overlay by name. If the field is renamed, GetField
        /// returns null and the test throws.
        /// </summary>
        static T Overlaid<T>(string field) =>
            (T)typeof(Overlay).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        static void WaitUntil(Func<bool> done, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(50);
            // Asserted after the loop, so a timeout fails the test instead of passing silently.
            Assert.True(done());
        }

        static bool Placed(int left, int top, int width, int height) =>
            GetWindowRect(Overlaid<IntPtr>("_hwnd"), out var r) && (r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top) == (left, top, width, height);

        // The overlay opens once per process, so the whole start is one run.
        [Fact]
        public void OverlayFollowsTheStartAndClosesOnceTheGameSettles()
        {
            // A fresh current folder, so the config path points at a new file on each run.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("arvakr").FullName);
            string cfg = Path.Combine("BepInEx", "config", "BRATAVIK.Arvakr.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "[Overlay]\nShowMinimizeButton = false\n");

            ArvakrPatcher.Initialize();

            // Settings: an edited value is used, a missing one is written with its default.
            Assert.False(ArvakrPatcher.ShowMinimizeButton.Value);
            Assert.True(ArvakrPatcher.ShowCloseButton.Value);
            Assert.Contains("TimeoutSeconds = 300", File.ReadAllText(cfg));
            Assert.True(HostConsole.Hidden);

            // No game window yet: centred on the 1920x1080 screen.
            WaitUntil(() => Placed(725, 490, 470, 100), 5);

            // The loading bar.
            var log = Logger.CreateLogSource("BepInEx");
            log.LogInfo("1 plugin to load");
            Assert.Equal(1, Overlaid<int>("_total"));
            log.LogInfo("2 plugins to load");
            log.LogInfo("Loading [Alpha 1.0]");
            Assert.Equal((2, "Alpha 1.0", 0), (Overlaid<int>("_total"), Overlaid<string>("_subject"), Overlaid<int>("_done")));
            log.LogInfo("Loading [Beta]");
            Assert.Equal(("Beta", 1), (Overlaid<string>("_subject"), Overlaid<int>("_done")));

            // Before the game stage another line only counts as activity.
            long pinged = Overlaid<long>("_lastActivityMs");
            Thread.Sleep(50);
            log.LogInfo("Chainloader started");
            Assert.Equal("Beta", Overlaid<string>("_subject"));
            Assert.True(Overlaid<long>("_lastActivityMs") >= pinged + 50);

            // Errors: Error and Fatal count, a warning doesn't; the panel grows for the text.
            log.LogWarning("Slow plugin");
            Assert.Equal(0, Overlaid<int>("_errors"));
            log.LogError("Error loading [Gamma] : bad image");
            log.Log(LogLevel.Fatal, "Out of memory");
            // The error text keeps only the latest error, prefixed with its source.
            Assert.Equal((2, "BepInEx: Out of memory"), (Overlaid<int>("_errors"), Overlaid<string>("_errorText")));
            // (1920 − 470) / 2 = 725 and (1080 − 138) / 2 = 471: still centred, only taller.
            WaitUntil(() => Placed(725, 471, 470, 138), 5);

            // With docking off the game window is still found, for the settled check, but the bar stays centred.
            ArvakrPatcher.DockToGame.Value = false;
            Program.OpenGameWindow();
            WaitUntil(() => Overlaid<IntPtr>("_gameHwnd") != IntPtr.Zero, 5);
            Assert.True(Placed(725, 471, 470, 138));

            // Docked over Unity's window: half its width, low in it.
            ArvakrPatcher.DockToGame.Value = true;
            // OpenGameWindow puts the game at 100,100, 1280 by 720: the bar is 640 wide, and its
            // left is 100 + (1280 − 640) / 2 = 420.
            WaitUntil(() => Placed(420, 578, 640, 138), 5);

            // The game stage: the count completes and the active source becomes the subject.
            log.LogMessage("Chainloader startup complete");
            Assert.True(Overlaid<bool>("_gameStage"));
            Assert.Equal((2, ""), (Overlaid<int>("_done"), Overlaid<string>("_subject")));
            Logger.CreateLogSource("Unity Log").LogInfo("Main scene loaded");
            Assert.Equal("Unity Log", Overlaid<string>("_subject"));

            // Quiet for 8 s with the game window answering: it closes, and shows the console after the errors.
            var quiet = Stopwatch.StartNew();
            WaitUntil(() => Overlaid<IntPtr>("_hwnd") == IntPtr.Zero, 20);
            // Measured from the last logged line, so closing must wait for at least 8 s of quiet.
            Assert.True(quiet.ElapsedMilliseconds >= 8000);
            // RestoreConsole is off by default, so the console returns only because of the errors
            // above.
            WaitUntil(() => !HostConsole.Hidden, 5);
        }
    }
}
