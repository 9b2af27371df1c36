// Stand-in for Valheim started through BepInEx 5 (not the game, nor BepInEx): it plays the
// host's part so that the patcher and its overlay run here. The current folder is the game's.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;

namespace BRATAVIK.Arvakr.Valheim
{
    internal static class Program
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WNDCLASSEX {
            public uint cbSize, style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszMenuName, lpszClassName;
            public IntPtr hIconSm;
        }
        delegate IntPtr WndProcDelegate(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        const uint WS_VISIBLE = 0x10000000u;
        static readonly WndProcDelegate GameProc = DefWindowProc; // kept alive while Windows may call it

        static void Main()
        {
            Logger.Listeners.Add(new ConsoleListener());
            ArvakrPatcher.Initialize();
            OpenGameWindow();

            var log = Logger.CreateLogSource("BepInEx");
            log.LogMessage("Chainloader started");
            var plugins = Directory.GetFiles(Directory.CreateDirectory(Path.Combine("BepInEx", "plugins")).FullName, "*.dll")
                .OrderBy(file => file, StringComparer.Ordinal).ToArray();
            log.LogInfo(plugins.Length == 1 ? "1 plugin to load" : plugins.Length + " plugins to load");
            foreach (var file in plugins)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                log.LogInfo("Loading [" + name + "]");
                try { Assembly.LoadFile(file); }
                catch (Exception ex) { log.LogError("Error loading [" + name + "] : " + ex.Message); }
                // The pause lets the overlay be seen stepping. The BepInEx chainloader adds no
                // such delay.
                Thread.Sleep(500);
            }
            log.LogMessage("Chainloader startup complete");

            var unity = Logger.CreateLogSource("Unity Log");
            unity.LogInfo("Loading main scene");
            Thread.Sleep(3000);
            unity.LogInfo("Main scene loaded");
            Thread.Sleep(15000); // long enough for the overlay to see the game settle and close
        }

        // Unity's main window: the overlay docks over it once it finds it.
        internal static IntPtr OpenGameWindow()
        {
            var window = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(GameProc),
                lpszClassName = "UnityWndClass",
            };
            RegisterClassEx(ref window);
            return CreateWindowEx(0, "UnityWndClass", "Valheim", WS_VISIBLE, 100, 100, 1280, 720,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        // BepInEx's console.
        sealed class ConsoleListener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs) =>
                Console.WriteLine("[" + eventArgs.Level + ":" + eventArgs.Source.SourceName + "] " + eventArgs.Data);

            public void Dispose() { }
        }
    }
}
