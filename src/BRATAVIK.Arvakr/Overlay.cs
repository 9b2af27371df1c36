/*
 * Shows a small topmost progress window on its own thread while the host process starts up. Open
 * starts a background thread whose Pump registers a window class, creates a layered popup and runs
 * a message loop. A timer drives repainting, hover tracking, docking onto the host's main window
 * and the decision to close. Other threads report progress only by writing the volatile fields
 * that Draw reads, through SetTotal, SetMod, SetActivity, SetError, EnterGameStage and Ping. The
 * window closes on Close, when a deadline passes, or once the host window has been quiet and
 * responsive for several polls; its close button ends the whole process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace BRATAVIK.Arvakr
{
    internal static class Overlay
    {
        /// <summary>
        /// Win32 window styles, message ids and flag values that are passed straight to the
        /// imported user32 and gdi32 functions below.
        /// </summary>
        const uint WS_POPUP = 0x80000000u, WS_VISIBLE = 0x10000000u;
        const uint WS_EX_TOPMOST = 0x08u, WS_EX_TOOLWINDOW = 0x80u, WS_EX_LAYERED = 0x00080000u, WS_EX_APPWINDOW = 0x00040000u;
        const uint WS_EX_NOACTIVATE = 0x08000000u;
        const uint CS_VREDRAW = 0x0001, CS_HREDRAW = 0x0002;
        const uint WM_NULL = 0, WM_PAINT = 0x000F, WM_CLOSE = 0x0010, WM_DESTROY = 0x0002, WM_TIMER = 0x0113, WM_ERASEBKGND = 0x0014;
        const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
        const uint LWA_ALPHA = 0x02;
        const int GWL_EXSTYLE = -20, SW_HIDE = 0, SW_SHOWMINNOACTIVE = 7;
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        const uint SMTO_BLOCK = 0x0001, SMTO_ABORTIFHUNG = 0x0002;
        const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string moduleName);
        [DllImport("kernel32.dll")] static extern uint GetCurrentProcessId();
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("user32.dll")] static extern void DisableProcessWindowsGhosting();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern ushort RegisterClassEx(ref WNDCLASSEX wc);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool UnregisterClass(string className, IntPtr instance);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr hwnd, int key, byte alpha, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax);
        [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG msg);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr DispatchMessage(ref MSG msg);
        [DllImport("user32.dll")] static extern void PostQuitMessage(int exitCode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeoutMs, out IntPtr result);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsDelegate callback, IntPtr param);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
        [DllImport("user32.dll")] static extern bool UpdateWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);

        [DllImport("user32.dll")] static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern bool EndPaint(IntPtr hwnd, ref PAINTSTRUCT ps);
        [DllImport("user32.dll")] static extern int FillRect(IntPtr hdc, ref RECT rect, IntPtr brush);
        [DllImport("user32.dll")] static extern int FrameRect(IntPtr hdc, ref RECT rect, IntPtr brush);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int DrawText(IntPtr hdc, string text, int count, ref RECT rect, uint format);
        [DllImport("user32.dll")] static extern IntPtr SetTimer(IntPtr hwnd, IntPtr id, uint elapseMs, IntPtr callback);
        [DllImport("user32.dll")] static extern bool KillTimer(IntPtr hwnd, IntPtr id);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr LoadCursor(IntPtr instance, IntPtr cursorName);
        [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT rect);

        [DllImport("gdi32.dll")] static extern IntPtr CreateSolidBrush(int color);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int w, int h);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFont(int height, int width, int escapement, int orientation, int weight,
            uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision,
            uint quality, uint pitchAndFamily, string faceName);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern IntPtr CreatePen(int style, int width, int color);
        [DllImport("gdi32.dll")] static extern bool MoveToEx(IntPtr hdc, int x, int y, IntPtr previous);
        [DllImport("gdi32.dll")] static extern bool LineTo(IntPtr hdc, int x, int y);
        [DllImport("gdi32.dll")] static extern int SetBkMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] static extern int SetTextColor(IntPtr hdc, int color);

        delegate bool EnumWindowsDelegate(IntPtr hwnd, IntPtr param);
        /// <summary>
        /// Read once, so EnumProc can keep only windows that belong to this same process.
        /// </summary>
        static readonly uint CurrentPid = GetCurrentProcessId();

        [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)]
        struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam, lParam; public uint time; public POINT pt; }
        [StructLayout(LayoutKind.Sequential)]
        struct PAINTSTRUCT {
            public IntPtr hdc; public bool fErase; public RECT rcPaint; public bool fRestore, fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
        }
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

        const string ClassName = "ArvakrOverlay";

        /// <summary>
        /// Written by the internal setters from threads other than the overlay thread, and read by
        /// the window thread when drawing, which is why these fields are volatile.
        /// </summary>
        static volatile int _done, _total, _errors;
        static volatile string _subject = string.Empty, _errorText = string.Empty;
        static volatile bool _gameStage, _closeRequested;
        static volatile bool _closeHot, _closePressed;
        static volatile bool _minHot, _minPressed, _minimized;
        static volatile bool _stopping;
        /// <summary>
        /// Set only by Pump on the overlay thread, and reset to zero when the loop exits, so Close
        /// posts nothing to a destroyed window.
        /// </summary>
        static IntPtr _hwnd;
        /// <summary>
        /// Found lazily by EnumProc and never cleared afterwards, so Reposition stops enumerating
        /// once it is known.
        /// </summary>
        static IntPtr _gameHwnd;
        static Thread _thread;

        /// <summary>
        /// Started by Open; every timestamp here (activity, deadline, bar animation) is
        /// milliseconds on this stopwatch.
        /// </summary>
        static readonly Stopwatch Life = new Stopwatch();
        static long _lastActivityMs;
        /// <summary>
        /// Number of consecutive polls in which the host window answered WM_NULL in time;
        /// GameSettled resets it to 0 on any miss.
        /// </summary>
        static int _responsiveStreak;
        /// <summary>
        /// The rectangle last applied to the window, so Reposition calls SetWindowPos only when the
        /// target actually moves or resizes.
        /// </summary>
        static RECT _placed;

        const int WidthFloating = 470;
        const int WidthDockedMin = 470;
        const int WidthDockedMax = 720;
        /// <summary>
        /// The taller height leaves room for the wrapped error text, which Draw places between y=86
        /// and h-10 (42 px at 138).
        /// </summary>
        const int HeightPlain = 100;   const int HeightWithError = 138;
        const int Pad = 18;
        /// <summary>
        /// Milliseconds without a Ping or status update before GameSettled starts probing the host
        /// window.
        /// </summary>
        const long QuietToClose = 8000;
        const int TimerId = 1;
        /// <summary>
        /// Timer period of 33 ms, about 30 redraws per second.
        /// </summary>
        const int FrameMs = 33;
        /// <summary>
        /// Repositioning and the settled check run every 10th tick, about every 330 ms at 33 ms per
        /// tick.
        /// </summary>
        const int PollEveryTicks = 10;
        /// <summary>
        /// Lower bound on the configured timeout; a configured 5 becomes 10, giving a 10000 ms
        /// deadline.
        /// </summary>
        const int TimeoutSecondsMin = 10;
        /// <summary>
        /// With a poll about every 330 ms, six answers in a row take roughly two seconds of steady
        /// responsiveness.
        /// </summary>
        const int ResponsiveStreakToClose = 6;

        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr IDC_ARROW = new IntPtr(32512);

        /// <summary>
        /// Kept in static fields so the delegates stay alive for as long as native code holds the
        /// function pointers made from them.
        /// </summary>
        static WndProcDelegate _wndProc;
        static EnumWindowsDelegate _enumProc;

        static IntPtr _brushGround, _brushBorder, _brushTrack, _brushFill, _brushAlert;
        static IntPtr _fontStatus, _fontSub;
        static IntPtr _penClose, _penCloseHot;
        /// <summary>
        /// Off-screen buffer: a memory DC with a bitmap of the client size selected into it, plus
        /// the bitmap it displaced, which must be put back before deletion.
        /// </summary>
        static IntPtr _memDc, _memBmp, _oldBmp;
        static int _bufWidth, _bufHeight;

        static int _tick;
        static long _deadlineMs;

        /// <summary>
        /// Colours are packed by Rgb into COLORREF order, red in the low byte.
        /// </summary>
        static readonly int ColorGround = Rgb(0x14, 0x11, 0x0E);
        static readonly int ColorBorder = Rgb(0x3A, 0x32, 0x2A);
        static readonly int ColorTrack = Rgb(0x24, 0x1F, 0x1A);
        static readonly int ColorFill = Rgb(0xD8, 0xA2, 0x4A);
        static readonly int ColorText = Rgb(0xE8, 0xDC, 0xC6);
        static readonly int ColorTextDim = Rgb(0x9A, 0x8F, 0x7E);
        static readonly int ColorAlert = Rgb(0xE0, 0x6C, 0x4A);

        const uint SRCCOPY = 0x00CC0020;
        const uint DT_RIGHT = 0x00000002, DT_VCENTER = 0x00000004, DT_WORDBREAK = 0x00000010;
        const uint DT_SINGLELINE = 0x00000020, DT_NOPREFIX = 0x00000800, DT_END_ELLIPSIS = 0x00008000;
        /// <summary>
        /// Single-line, vertically centred text with '&amp;' drawn literally instead of as an
        /// accelerator prefix.
        /// </summary>
        const uint DtLine = DT_SINGLELINE | DT_VCENTER | DT_NOPREFIX;
        const int FW_NORMAL = 400, FW_SEMIBOLD = 600;
        const uint DEFAULT_CHARSET = 1, CLEARTYPE_QUALITY = 5;

        const int PS_SOLID = 0;
        const int TRANSPARENT = 1;

        /// <summary>
        /// Errors are logged and swallowed, so a failed start leaves the host running with no
        /// overlay while the setters keep working on their fields.
        /// </summary>
        internal static void Open()
        {
            try
            {
                // The deadline is absolute on the Life stopwatch, which starts on the next line,
                // so it counts from this call.
                _deadlineMs = Math.Max(TimeoutSecondsMin, ArvakrPatcher.TimeoutSeconds.Value) * 1000L;
                Life.Start();
                if (ArvakrPatcher.KeepWindowAlive.Value)
                    DisableProcessWindowsGhosting();
                // A background thread does not keep the process alive on its own; the window and
                // its message loop both live on this thread.
                _thread = new Thread(Pump) { IsBackground = true, Name = "Arvakr overlay" };
                _thread.Start();
            }
            catch (Exception ex)
            {
                try { ArvakrPatcher.Log?.LogWarning("Could not start the overlay: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Draw shows a proportional bar and a done/total tally only while this is positive; zero
        /// or less gives the sliding indeterminate bar.
        /// </summary>
        internal static void SetTotal(int total) { _total = total; }
        /// <summary>
        /// Refreshes the activity time without changing any displayed text, delaying the
        /// quiet-based close.
        /// </summary>
        internal static void Ping() { _lastActivityMs = Life.ElapsedMilliseconds; }

        /// <summary>
        /// done is the count already finished, shown against the total; a null name is stored as
        /// empty so DrawText always gets a string.
        /// </summary>
        internal static void SetMod(string name, int done)
        {
            _subject = name ?? string.Empty;
            _done = done;
            _lastActivityMs = Life.ElapsedMilliseconds;
        }

        /// <summary>
        /// Forces the bar to full when a total was known, then switches Draw to the indeterminate
        /// bar, a different headline and the waiting counter.
        /// </summary>
        internal static void EnterGameStage()
        {
            if (_total > 0) _done = _total;
            _subject = string.Empty;
            _lastActivityMs = Life.ElapsedMilliseconds;
            _gameStage = true;
        }

        internal static void SetActivity(string source)
        {
            _subject = source ?? string.Empty;
            _lastActivityMs = Life.ElapsedMilliseconds;
        }

        /// <summary>
        /// count replaces the previous count rather than adding to it, and the latest message
        /// replaces earlier text. A positive count also makes Target pick the taller height, so the
        /// window grows on the next poll.
        /// </summary>
        internal static void SetError(int count, string source, string message)
        {
            // With an empty message only the source is shown; otherwise the two are joined as
            // "source: message".
            _errorText = string.IsNullOrEmpty(message) ? source : source + ": " + message;
            _errors = count;
        }

        /// <summary>
        /// Safe to call from any thread: it only sets a flag and posts a message, and the timer
        /// also sees the flag if the window did not exist yet when this ran.
        /// </summary>
        internal static void Close()
        {
            _closeRequested = true;
            var hwnd = _hwnd;
            if (hwnd != IntPtr.Zero)
            {
                // WM_CLOSE goes to DefWindowProc, which destroys the window; WM_DESTROY then posts
                // the quit message that ends Pump's loop.
                try { PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero); } catch { }
            }
        }

        /// <summary>
        /// Runs on the overlay thread for the whole life of the window; when it returns, for
        /// whatever reason, the finally block frees every GDI object and the class.
        /// </summary>
        static void Pump()
        {
            ushort atom = 0;
            IntPtr instance = IntPtr.Zero;
            try
            {
                instance = GetModuleHandle(null);
                // Both delegates must be stored before use, because native code keeps the window
                // procedure pointer for the window's lifetime.
                _wndProc = WindowProc;
                _enumProc = EnumProc;

                var window = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(WNDCLASSEX)),
                    style = CS_HREDRAW | CS_VREDRAW,
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_wndProc),
                    hInstance = instance,
                    hCursor = LoadCursor(IntPtr.Zero, IDC_ARROW),
                    hbrBackground = IntPtr.Zero,
                    lpszClassName = ClassName,
                };

                // A zero atom means registration failed; the finally block then skips
                // UnregisterClass.
                atom = RegisterClassEx(ref window);
                if (atom == 0) return;

                // At this point the host window is normally not yet known, so the first placement
                // is usually centred on the primary screen.
                var area = Target();
                _hwnd = CreateWindowEx(
                    WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_APPWINDOW | WS_EX_NOACTIVATE,
                    ClassName, "Arvakr",
                    WS_POPUP | WS_VISIBLE,
                    area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top,
                    IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);

                if (_hwnd == IntPtr.Zero) return;
                _placed = area;
                // Alpha 240 out of 255 makes the whole layered window slightly translucent.
                SetLayeredWindowAttributes(_hwnd, 0, 240, LWA_ALPHA);

                SetTimer(_hwnd, (IntPtr)TimerId, FrameMs, IntPtr.Zero);

                while (true)
                {
                    // GetMessage returns 0 for WM_QUIT and -1 on error; either one ends the loop.
                    int r = GetMessage(out var msg, IntPtr.Zero, 0, 0);
                    if (r == 0) break;
                    if (r == -1) break;
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            }
            catch { }
            finally
            {
                // Cleared first so a concurrent Close sees no window and posts nothing.
                _hwnd = IntPtr.Zero;
                try { ReleaseGdi(); if (atom != 0) UnregisterClass(ClassName, instance); } catch { }
                try
                {
                    // The console is shown again only if it was hidden, and then only when errors
                    // were reported or the setting asks for it.
                    if (HostConsole.Hidden && (_errors > 0 || ArvakrPatcher.RestoreConsole.Value))
                        HostConsole.Show();
                }
                catch { }
            }
        }

        /// <summary>
        /// Any exception in a handler is swallowed and the message falls through to DefWindowProc,
        /// so no managed exception crosses into native code.
        /// </summary>
        static IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // Returning nonzero marks the background as erased; nothing is cleared, and Draw
                // fills every pixel so the window does not flicker.
                if (msg == WM_ERASEBKGND) return (IntPtr)1;
                if (msg == WM_LBUTTONDOWN) { OnMouseDown(hwnd, lParam); return IntPtr.Zero; }
                if (msg == WM_LBUTTONUP) { OnMouseUp(hwnd, lParam); return IntPtr.Zero; }
                if (msg == WM_TIMER) { OnTimer(hwnd); return IntPtr.Zero; }
                if (msg == WM_PAINT) { OnPaint(hwnd); return IntPtr.Zero; }
                if (msg == WM_DESTROY)
                {
                    // The timer is killed before the quit message so no further ticks arrive
                    // during teardown.
                    KillTimer(hwnd, (IntPtr)TimerId);
                    PostQuitMessage(0);
                    return IntPtr.Zero;
                }
            }
            catch { }
            return DefWindowProc(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Only records which button was pressed; the action waits for the release in OnMouseUp.
        /// </summary>
        static void OnMouseDown(IntPtr hwnd, IntPtr lParam)
        {
            if (_stopping) return;
            if (!ClientWidth(hwnd, out int width)) return;
            MousePoint(lParam, out int x, out int y);
            // The close button is tested first, so at most one pressed flag is set per click.
            if (CloseButtonShown() && Inside(CloseRect(width), x, y)) { _closePressed = true; return; }
            if (MinButtonShown() && Inside(MinRect(width), x, y)) _minPressed = true;
        }

        /// <summary>
        /// Both flags are cleared before anything is checked, so releasing anywhere cancels the
        /// press, and an action runs only when press and release land on the same button.
        /// </summary>
        static void OnMouseUp(IntPtr hwnd, IntPtr lParam)
        {
            bool wasClose = _closePressed, wasMin = _minPressed;
            _closePressed = false; _minPressed = false;
            if (!wasClose && !wasMin) return;
            if (!ClientWidth(hwnd, out int width)) return;
            MousePoint(lParam, out int x, out int y);
            if (wasClose && Inside(CloseRect(width), x, y)) { StopGame(hwnd); return; }
            if (wasMin && Inside(MinRect(width), x, y)) MinimizeToTaskbar(hwnd);
        }

        /// <summary>
        /// Runs every FrameMs on the window thread; closing takes priority over everything else,
        /// then minimise handling, hover tracking, the periodic poll and finally a repaint request.
        /// </summary>
        static void OnTimer(IntPtr hwnd)
        {
            // Either an explicit Close or the deadline; the posted WM_CLOSE leads to WM_DESTROY
            // and the end of the message loop.
            if (_closeRequested || Life.ElapsedMilliseconds >= _deadlineMs)
            {
                PostMessage(hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            _tick++;

            if (_minimized)
            {
                // While minimised to the taskbar, hover and painting are skipped; once restored,
                // the window is put back over its target straight away instead of waiting for the
                // next poll.
                if (IsIconic(hwnd))
                {
                    _closeHot = false; _minHot = false;
                    return;
                }
                _minimized = false;
                Reposition(hwnd);
            }

            if (CloseButtonShown() || MinButtonShown())
            {
                // The timer works out hover from the cursor position mapped to window coordinates
                // instead of from mouse-move messages; with the popup style the window and client
                // origins coincide.
                if (GetCursorPos(out POINT cursor) && GetWindowRect(hwnd, out RECT window))
                {
                    int width = window.Right - window.Left;
                    int x = cursor.X - window.Left;
                    int y = cursor.Y - window.Top;
                    _closeHot = CloseButtonShown() && Inside(CloseRect(width), x, y);
                    _minHot = MinButtonShown() && Inside(MinRect(width), x, y);
                }
            }
            else { _closeHot = false; _minHot = false; }

            // With PollEveryTicks at 10 this runs about every 330 ms and re-asserts the topmost
            // position if that setting is on.
            if (_tick % PollEveryTicks == 0)
            {
                Reposition(hwnd);
                if (ArvakrPatcher.AlwaysOnTop.Value)
                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);

                if (GameSettled())
                {
                    // Close posts WM_CLOSE, and returning skips the repaint of a window that is
                    // about to be destroyed.
                    Close();
                    return;
                }
            }

            // Passing false leaves the background unerased; the WM_PAINT that follows redraws the
            // whole client area.
            InvalidateRect(hwnd, IntPtr.Zero, false);
        }

        // Quiet for a while and answering messages several polls in a row is taken
        // as the signal that startup finished.
        static bool GameSettled()
        {
            // Nothing is probed until QuietToClose has passed since the last activity, and none of
            // this happens while the host window is still unknown.
            if (Life.ElapsedMilliseconds - _lastActivityMs < QuietToClose) return false;
            var target = _gameHwnd;
            if (target == IntPtr.Zero) return false;
            // SendMessageTimeout returns nonzero only when the window handled WM_NULL within 120
            // ms, so a hung or slow window resets the streak to 0.
            _responsiveStreak = SendMessageTimeout(target, WM_NULL, IntPtr.Zero, IntPtr.Zero,
                SMTO_ABORTIFHUNG | SMTO_BLOCK, 120, out _) != IntPtr.Zero ? _responsiveStreak + 1 : 0;
            return _responsiveStreak >= ResponsiveStreakToClose;
        }

        /// <summary>
        /// Looks up the host window if it is not known yet, then moves or resizes only when the
        /// target rectangle differs from the last one applied.
        /// </summary>
        static void Reposition(IntPtr hwnd)
        {
            if (_gameHwnd == IntPtr.Zero)
                EnumWindows(_enumProc, IntPtr.Zero);

            var area = Target();
            if (area.Left == _placed.Left && area.Top == _placed.Top
                && area.Right == _placed.Right && area.Bottom == _placed.Bottom) return;
            _placed = area;
            SetWindowPos(hwnd, IntPtr.Zero, area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top,
                SWP_NOZORDER | SWP_NOACTIVATE);
        }

        /// <summary>
        /// Docks when the host window is known, docking is enabled, its rectangle can be read and
        /// it is larger than 320x240; otherwise the window is centred on the primary screen.
        /// </summary>
        static RECT Target()
        {
            int height = _errors > 0 ? HeightWithError : HeightPlain;
            if (_gameHwnd != IntPtr.Zero && ArvakrPatcher.DockToGame.Value && GetWindowRect(_gameHwnd, out var game))
            {
                int width = game.Right - game.Left;
                int windowHeight = game.Bottom - game.Top;
                if (width > 320 && windowHeight > 240)
                {
                    // Half the host width, clamped to 470..720. Example: a 1920x1080 host at (0,0)
                    // gives 720 wide, left (1920-720)/2 = 600 and top (int)(1080*0.76) - 50 = 770
                    // for the plain height.
                    int panel = Math.Max(WidthDockedMin, Math.Min(WidthDockedMax, width / 2));
                    int left = game.Left + (width - panel) / 2;
                    int top = game.Top + (int)(windowHeight * 0.76) - height / 2;
                    return new RECT { Left = left, Top = top, Right = left + panel, Bottom = top + height };
                }
            }

            int screenWidth = GetSystemMetrics(SM_CXSCREEN);
            int screenHeight = GetSystemMetrics(SM_CYSCREEN);
            // On a 1920x1080 primary screen the floating window sits at (1920-470)/2 = 725 and
            // (1080-100)/2 = 490.
            int centeredLeft = (screenWidth - WidthFloating) / 2;
            int centeredTop = (screenHeight - height) / 2;
            return new RECT { Left = centeredLeft, Top = centeredTop, Right = centeredLeft + WidthFloating, Bottom = centeredTop + height };
        }

        // Unity's main window shares our process; its window class is the reliable handle.
        static bool EnumProc(IntPtr hwnd, IntPtr param)
        {
            try
            {
                // Skips its own window, windows of other processes, hidden windows and windows of
                // any other class; returning false stops EnumWindows at the first match.
                if (hwnd == _hwnd) return true;
                GetWindowThreadProcessId(hwnd, out uint pid);
                if (pid != CurrentPid) return true;
                if (!IsWindowVisible(hwnd)) return true;
                // The class name is read into 64 characters and compared exactly with the expected
                // class name.
                var cls = new StringBuilder(64);
                if (GetClassName(hwnd, cls, cls.Capacity) == 0) return true;
                if (cls.ToString() != "UnityWndClass") return true;
                _gameHwnd = hwnd;
                return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The read of the setting is guarded so a failure hides the button instead of throwing
        /// during a paint or click; both buttons also disappear once stopping starts.
        /// </summary>
        static bool CloseButtonShown()
        {
            try { return !_stopping && ArvakrPatcher.ShowCloseButton.Value; } catch { return false; }
        }

        static bool MinButtonShown()
        {
            try { return !_stopping && ArvakrPatcher.ShowMinimizeButton.Value; } catch { return false; }
        }

        /// <summary>
        /// 24x24 buttons in client coordinates with the right edge as anchor. For w=470 close spans
        /// x 436..460 and minimise spans 408..432, both at y 8..32.
        /// </summary>
        static RECT CloseRect(int w) { return new RECT { Left = w - 34, Top = 8, Right = w - 10, Bottom = 32 }; }
        static RECT MinRect(int w) { return new RECT { Left = w - 62, Top = 8, Right = w - 38, Bottom = 32 }; }

        /// <summary>
        /// Splits lParam into the low word (x) and the high word (y); the casts to short keep
        /// negative coordinates negative.
        /// </summary>
        static void MousePoint(IntPtr lParam, out int x, out int y)
        {
            int v = lParam.ToInt32();
            x = (short)(v & 0xFFFF);
            y = (short)((v >> 16) & 0xFFFF);
        }

        /// <summary>
        /// Left and top edges are inside, right and bottom edges outside, matching how RECT is used
        /// elsewhere.
        /// </summary>
        static bool Inside(RECT r, int x, int y) { return x >= r.Left && x < r.Right && y >= r.Top && y < r.Bottom; }

        static bool ClientWidth(IntPtr hwnd, out int w)
        {
            w = 0;
            if (!GetClientRect(hwnd, out RECT r)) return false;
            w = r.Right - r.Left;
            return true;
        }

        /// <summary>
        /// Clears hover, flags the minimised state for OnTimer, then swaps the tool-window style
        /// for the app-window style while the window is hidden so it shows a taskbar button, and
        /// shows it minimised without taking focus.
        /// </summary>
        static void MinimizeToTaskbar(IntPtr hwnd)
        {
            _minHot = false; _closeHot = false;
            _minimized = true;
            ShowWindow(hwnd, SW_HIDE);
            int style = GetWindowLong(hwnd, GWL_EXSTYLE);
            style &= ~(int)WS_EX_TOOLWINDOW;
            style |= (int)WS_EX_APPWINDOW;
            SetWindowLong(hwnd, GWL_EXSTYLE, style);
            ShowWindow(hwnd, SW_SHOWMINNOACTIVE);
        }

        /// <summary>
        /// Ends the whole process with exit code 0. Before that it repaints at once so the headline
        /// shows the stopping text without buttons, and pauses 250 ms so that text can be seen; the
        /// message loop is blocked for that time.
        /// </summary>
        static void StopGame(IntPtr hwnd)
        {
            _stopping = true;
            _closeHot = false;
            try { ArvakrPatcher.Log?.LogMessage("Startup stopped from the loading bar."); } catch { }
            try { InvalidateRect(hwnd, IntPtr.Zero, false); UpdateWindow(hwnd); } catch { }
            try { Thread.Sleep(250); } catch { }
            TerminateProcess(GetCurrentProcess(), 0);
        }

        /// <summary>
        /// Draws into the off-screen buffer and copies it to the screen in one BitBlt; if no buffer
        /// could be made, it draws directly on the paint DC instead.
        /// </summary>
        static void OnPaint(IntPtr hwnd)
        {
            PAINTSTRUCT ps;
            IntPtr screen = BeginPaint(hwnd, out ps);
            // Without a DC there is nothing to draw into; the finally block does not run here, so
            // EndPaint is not called in this case.
            if (screen == IntPtr.Zero) return;
            try
            {
                GetClientRect(hwnd, out RECT bounds);
                int w = bounds.Right - bounds.Left, h = bounds.Bottom - bounds.Top;
                EnsureGdi(screen, w, h);
                IntPtr target = _memDc != IntPtr.Zero ? _memDc : screen;
                Draw(target, w, h);
                if (target != screen) BitBlt(screen, 0, 0, w, h, _memDc, 0, 0, SRCCOPY);
            }
            catch { }
            finally { EndPaint(hwnd, ref ps); }
        }

        /// <summary>
        /// Draws the whole panel from a snapshot of the shared fields: background and border, the
        /// progress track, the headline, the error badge, the buttons, a right-hand counter, the
        /// subject line and, when errors exist, the wrapped error text.
        /// </summary>
        static void Draw(IntPtr hdc, int w, int h)
        {
            var all = new RECT { Left = 0, Top = 0, Right = w, Bottom = h };
            FillRect(hdc, ref all, _brushGround);
            FrameRect(hdc, ref all, _brushBorder);

            bool stage = _gameStage;
            int total = _total, done = _done;
            // A proportional bar is drawn only before the game stage and only with a positive
            // total; otherwise the bar slides.
            bool counting = !stage && total > 0;

            var track = new RECT { Left = Pad, Top = 64, Right = w - Pad, Bottom = 76 };
            FillRect(hdc, ref track, _brushTrack);
            int trackWidth = track.Right - track.Left;

            if (counting)
            {
                // Capped at a full track. Example: w=470 gives a 434 px track, and done 3 of total
                // 12 fills 108 px.
                int fill = (int)(trackWidth * Math.Min(1d, done / (double)total));
                if (fill > 0)
                {
                    var bar = new RECT { Left = track.Left, Top = track.Top, Right = track.Left + fill, Bottom = track.Bottom };
                    FillRect(hdc, ref bar, _brushFill);
                }
            }
            else
            {
                // A bar a quarter of the track wide slides left to right, starting fully to the
                // left of the track. With a 434 px track the segment is 108, the cycle 542 px, and
                // at 4 ms per pixel one pass takes 2168 ms; clipping to the track hides the parts
                // outside it.
                int segment = trackWidth / 4;
                int cycle = trackWidth + segment;
                int start = (int)((Life.ElapsedMilliseconds / 4) % cycle) - segment;
                int left = Math.Max(track.Left, track.Left + start);
                int right = Math.Min(track.Right, track.Left + start + segment);
                if (right > left)
                {
                    var bar = new RECT { Left = left, Top = track.Top, Right = right, Bottom = track.Bottom };
                    FillRect(hdc, ref bar, _brushFill);
                }
            }

            SetBkMode(hdc, TRANSPARENT);
            int errors = _errors;
            // The headline stops short of whichever buttons are shown: minimise starts at w-62 and
            // close at w-34, so the text ends at w-70 or w-42.
            int rightEdge = MinButtonShown() ? w - 70 : (CloseButtonShown() ? w - 42 : w - Pad);

            SelectObject(hdc, _fontStatus);
            SetTextColor(hdc, ColorText);
            // When errors exist the headline gives up 90 px on the right to the error badge drawn
            // below.
            var headline = new RECT { Left = Pad, Top = 14, Right = rightEdge - (errors > 0 ? 90 : 0), Bottom = 34 };
            // Precedence is stopping, then game stage, then counting, then the starting text.
            DrawText(hdc, _stopping ? "Stopping Valheim..." : stage ? "Starting Valheim" : counting ? "Loading mods" : "Starting mods...", -1, ref headline, DtLine);

            SelectObject(hdc, _fontSub);
            if (errors > 0)
            {
                SetTextColor(hdc, ColorAlert);
                var badge = new RECT { Left = rightEdge - 90, Top = 16, Right = rightEdge, Bottom = 34 };
                DrawText(hdc, errors + (errors == 1 ? " error" : " errors"), -1, ref badge,
                    DT_RIGHT | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
            }

            if (MinButtonShown())
            {
                var mr = MinRect(w);
                if (_minHot) FillRect(hdc, ref mr, _brushTrack);
                IntPtr oldPen = SelectObject(hdc, _minHot ? _penCloseHot : _penClose);
                int y = mr.Bottom - 9;
                MoveToEx(hdc, mr.Left + 7, y, IntPtr.Zero);
                LineTo(hdc, mr.Right - 7, y);
                SelectObject(hdc, oldPen);
            }
            if (CloseButtonShown())
            {
                var cb = CloseRect(w);
                if (_closeHot) FillRect(hdc, ref cb, _brushTrack);
                // The close glyph is two crossing diagonals; the pen that was selected before is
                // restored afterwards.
                IntPtr oldPen = SelectObject(hdc, _closeHot ? _penCloseHot : _penClose);
                MoveToEx(hdc, cb.Left + 8, cb.Top + 8, IntPtr.Zero);
                LineTo(hdc, cb.Right - 8, cb.Bottom - 8);
                MoveToEx(hdc, cb.Right - 9, cb.Top + 8, IntPtr.Zero);
                LineTo(hdc, cb.Left + 7, cb.Bottom - 8);
                SelectObject(hdc, oldPen);
            }

            SetTextColor(hdc, ColorTextDim);
            if (counting)
            {
                var tally = new RECT { Left = w - Pad - 100, Top = 36, Right = w - Pad, Bottom = 54 };
                DrawText(hdc, done + " / " + total, -1, ref tally, DT_RIGHT | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
            }
            else if (stage)
            {
                // After 2 seconds without activity a whole-seconds counter appears; 8540 ms of
                // quiet shows "waiting 8s".
                long quiet = Life.ElapsedMilliseconds - _lastActivityMs;
                if (quiet >= 2000)
                {
                    var spent = new RECT { Left = w - Pad - 110, Top = 36, Right = w - Pad, Bottom = 54 };
                    DrawText(hdc, "waiting " + (quiet / 1000) + "s", -1, ref spent, DT_RIGHT | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
                }
            }
            // Ends 116 px from the right edge so it does not run into the tally or the waiting
            // counter, and longer text is cut with an ellipsis.
            var subject = new RECT { Left = Pad, Top = 36, Right = w - Pad - 116, Bottom = 54 };
            DrawText(hdc, _subject, -1, ref subject, DT_VCENTER | DT_SINGLELINE | DT_END_ELLIPSIS | DT_NOPREFIX);

            if (errors > 0)
            {
                SetTextColor(hdc, ColorAlert);
                // Fills the extra rows of the taller error layout and wraps at word breaks.
                var err = new RECT { Left = Pad, Top = 86, Right = w - Pad, Bottom = h - 10 };
                DrawText(hdc, _errorText, -1, ref err, DT_WORDBREAK | DT_NOPREFIX);
            }
        }

        /// <summary>
        /// Brushes, fonts and pens are created once, on the first paint; the buffer is rebuilt
        /// whenever the client size changes, for example when the error rows raise the height from
        /// 100 to 138.
        /// </summary>
        static void EnsureGdi(IntPtr hdc, int w, int h)
        {
            if (_brushGround == IntPtr.Zero)
            {
                _brushGround = CreateSolidBrush(ColorGround);
                _brushBorder = CreateSolidBrush(ColorBorder);
                _brushTrack = CreateSolidBrush(ColorTrack);
                _brushFill = CreateSolidBrush(ColorFill);
                _brushAlert = CreateSolidBrush(ColorAlert);

                // A negative height asks for a character height in pixels rather than a cell
                // height.
                _fontStatus = CreateFont(-15, 0, 0, 0, FW_SEMIBOLD, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
                _fontSub = CreateFont(-12, 0, 0, 0, FW_NORMAL, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, 0, "Segoe UI");
                _penClose = CreatePen(PS_SOLID, 2, ColorTextDim);
                _penCloseHot = CreatePen(PS_SOLID, 2, ColorText);
            }

            if (_memDc != IntPtr.Zero && _bufWidth == w && _bufHeight == h) return;

            ReleaseBuffer();
            _memDc = CreateCompatibleDC(hdc);
            if (_memDc == IntPtr.Zero) return;
            _memBmp = CreateCompatibleBitmap(hdc, w, h);
            // If the bitmap cannot be made, the DC is dropped too, so _memDc stays zero and
            // OnPaint draws directly on the screen.
            if (_memBmp == IntPtr.Zero) { DeleteDC(_memDc); _memDc = IntPtr.Zero; return; }
            _oldBmp = SelectObject(_memDc, _memBmp);
            _bufWidth = w; _bufHeight = h;
        }

        /// <summary>
        /// Puts the original bitmap back into the memory DC before deleting it, then deletes the
        /// bitmap, so no object is deleted while still selected.
        /// </summary>
        static void ReleaseBuffer()
        {
            if (_memDc != IntPtr.Zero)
            {
                if (_oldBmp != IntPtr.Zero) SelectObject(_memDc, _oldBmp);
                DeleteDC(_memDc);
            }
            if (_memBmp != IntPtr.Zero) DeleteObject(_memBmp);
            _oldBmp = _memBmp = _memDc = IntPtr.Zero;
            _bufWidth = _bufHeight = 0;
        }

        /// <summary>
        /// Runs only on the overlay thread in Pump's finally block, after the window is gone;
        /// zeroing the handles lets EnsureGdi create them again if needed.
        /// </summary>
        static void ReleaseGdi()
        {
            ReleaseBuffer();
            foreach (var handle in new[] { _brushGround, _brushBorder, _brushTrack, _brushFill, _brushAlert,
                                           _fontStatus, _fontSub, _penClose, _penCloseHot })
                if (handle != IntPtr.Zero) DeleteObject(handle);
            _brushGround = _brushBorder = _brushTrack = _brushFill = _brushAlert = IntPtr.Zero;
            _fontStatus = _fontSub = IntPtr.Zero;
            _penClose = _penCloseHot = IntPtr.Zero;
        }

        /// <summary>
        /// Packs the channels as 0x00BBGGRR; Rgb(0x14, 0x11, 0x0E) gives 0x0E1114.
        /// </summary>
        static int Rgb(int r, int g, int b) { return r | (g << 8) | (b << 16); }
    }
}
