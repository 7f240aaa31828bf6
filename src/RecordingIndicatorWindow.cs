/*
 * A borderless, transparent, topmost frame over the bounds of the monitor being recorded. It is
 * never activated and not in the taskbar, and it excludes itself from capture, so it shows only on
 * screen. When the monitor is gone or the exclusion fails it stays hidden and reports itself
 * unavailable, so it can never end up in a saved video.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using WF = System.Windows.Forms;

namespace BelsaNor {
    public sealed class RecordingIndicatorWindow : Window, IDisposable {
        private const uint ExcludeFromCapture = 0x11;
        private readonly Border frame;

        private RecordingIndicatorWindow(WF.Screen screen) {
            Title = "녹화 영역 표시";
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowActivated = false;
            ShowInTaskbar = false;
            Focusable = false;
            IsHitTestVisible = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            frame = new Border { BorderThickness = new Thickness(4), BorderBrush = Theme.Recording };
            Content = frame;
            if (screen == null) return;
            IntPtr handle = new WindowInteropHelper(this).EnsureHandle();
            // Screen bounds are device pixels; the window is placed in device-independent units.
            Matrix fromDevice = HwndSource.FromHwnd(handle).CompositionTarget.TransformFromDevice;
            Point topLeft = fromDevice.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
            Point bottomRight = fromDevice.Transform(new Point(screen.Bounds.Right, screen.Bounds.Bottom));
            Left = topLeft.X; Top = topLeft.Y; Width = bottomRight.X - topLeft.X; Height = bottomRight.Y - topLeft.Y;
            IsAvailable = NativeMethods.SetWindowDisplayAffinity(handle, ExcludeFromCapture);
        }

        /// <summary>
        /// False when the monitor was not found or the window could not be excluded from capture;
        /// ShowRecording then keeps it hidden.
        /// </summary>
        public bool IsAvailable { get; private set; }

        /// <summary>
        /// An empty or blank name means the primary screen, as RecorderService reads it.
        /// </summary>
        public static RecordingIndicatorWindow CreateForMonitor(string deviceName) {
            WF.Screen found = null;
            foreach (WF.Screen screen in WF.Screen.AllScreens)
                if (string.IsNullOrWhiteSpace(deviceName) ? screen.Primary : string.Equals(screen.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase)) found = screen;
            return new RecordingIndicatorWindow(found);
        }

        /// <summary>
        /// Draws the frame in the Recording colour, or the Warning colour while paused.
        /// </summary>
        public void ShowRecording(bool paused) {
            if (!IsAvailable) return;
            frame.BorderBrush = paused ? Theme.Warning : Theme.Recording;
            if (!IsVisible) Show();
        }

        public void HideIndicator() { if (IsVisible) Hide(); }

        public void Dispose() { Close(); }
    }
}
