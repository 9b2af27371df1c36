using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;

namespace BRATAVIK.Arvakr
{
    /// <summary>
    /// BepInEx 5 preloader patcher: patches nothing, but starts early enough to hide the
    /// console and show the loading bar while the chainloader and the game start.
    /// </summary>
    public static class ArvakrPatcher
    {
        /// <summary>
        /// Empty, so the preloader hands no assembly to Patch; the class is here only for
        /// Initialize, which runs before the chainloader.
        /// </summary>
        public static IEnumerable<string> TargetDLLs { get; } = new string[0];

        internal static ManualLogSource Log { get; private set; }
        internal static ConfigEntry<int> TimeoutSeconds { get; private set; }
        internal static ConfigEntry<bool> KeepWindowAlive { get; private set; }
        internal static ConfigEntry<bool> AlwaysOnTop { get; private set; }
        internal static ConfigEntry<bool> DockToGame { get; private set; }
        internal static ConfigEntry<bool> ShowCloseButton { get; private set; }
        internal static ConfigEntry<bool> ShowMinimizeButton { get; private set; }
        internal static ConfigEntry<bool> RestoreConsole { get; private set; }

        public static void Patch(AssemblyDefinition assembly) { /* nothing to patch */ }

        public static void Initialize()
        {
            Log = Logger.CreateLogSource("Arvakr");
            var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "BRATAVIK.Arvakr.cfg"), true);
            TimeoutSeconds = config.Bind("Overlay", "TimeoutSeconds", 300, "Seconds after which the loading bar closes, whatever the game does (at least 10).");
            KeepWindowAlive = config.Bind("Overlay", "KeepWindowAlive", true, "Keep Windows from greying out the game window as not responding while it starts.");
            AlwaysOnTop = config.Bind("Overlay", "AlwaysOnTop", true, "Keep the loading bar above other windows.");
            DockToGame = config.Bind("Overlay", "DockToGame", true, "Move the loading bar over the game window once it appears, instead of the screen's centre.");
            ShowCloseButton = config.Bind("Overlay", "ShowCloseButton", true, "Show a close button that stops the game.");
            ShowMinimizeButton = config.Bind("Overlay", "ShowMinimizeButton", true, "Show a button that minimizes the loading bar to the taskbar.");
            RestoreConsole = config.Bind("Console", "RestoreConsole", false, "Show the BepInEx console again when the loading bar closes (it always is after an error).");
            // From here on every log line, from BepInEx and later from the game, also feeds the
            // overlay.
            Logger.Listeners.Add(new OverlayFeed());
            HostConsole.Hide();
            Overlay.Open();
        }

        // Turns what BepInEx and the chainloader log into the loading bar's state.
        sealed class OverlayFeed : ILogListener
        {
            /// <summary>
            /// Matches both "1 plugin to load" and "2 plugins to load", and only at the start of
            /// the line.
            /// </summary>
            static readonly Regex TotalLine = new Regex(@"^(\d+) plugins? to load");
            /// <summary>
            /// Greedy up to the last ']': "Loading [Alpha 1.0]" gives "Alpha 1.0".
            /// </summary>
            static readonly Regex LoadingLine = new Regex(@"^Loading \[(.*)\]");

            int _errors, _loaded;
            bool _gameStage;

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                // Null data or a null source becomes empty, so the checks below never meet null.
                string text = eventArgs.Data?.ToString() ?? string.Empty, source = eventArgs.Source?.SourceName ?? string.Empty;
                // Checked first and without a return, so an error line still goes on to the
                // progress checks below.
                if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0) Overlay.SetError(++_errors, source, text);

                var match = TotalLine.Match(text);
                if (match.Success) { Overlay.SetTotal(int.Parse(match.Groups[1].Value)); return; }
                match = LoadingLine.Match(text);
                // Passes how many were loaded before this one: 0 for the first, 1 for the second.
                if (match.Success) { Overlay.SetMod(match.Groups[1].Value, _loaded++); return; }
                // Exact text. Once seen, the game stage never ends, and every later line names its
                // source as the activity.
                if (text == "Chainloader startup complete") { _gameStage = true; Overlay.EnterGameStage(); }
                else if (_gameStage) Overlay.SetActivity(source);
                else Overlay.Ping();
            }

            public void Dispose() { }
        }
    }
}
