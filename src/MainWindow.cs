/*
 * Builds and runs a small borderless, topmost control window that drives a RecorderService and
 * mirrors its state in the window, a tray icon with its context menu, and an optional on-screen
 * recording frame. Buttons, global hotkeys and tray items all end in the same few methods:
 * StartRecording, TogglePause, StopRecording and ShowSettings. Each method checks shared guard
 * flags before acting. Recorder events, a 250 ms timer and window messages feed UpdateState and
 * UpdateTrayStatus, which rebuild every label from the recorder's current state. Closing while a
 * recording is active is deferred until the save completes. Cleanup runs once, on Closed, and
 * releases hotkeys, session notifications, tray objects and the recorder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WF = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;

namespace BelsaNor {
    public sealed class MainWindow : Window {
        private readonly RecorderService recorder;
        private RecorderSettings settings;
        private readonly TextBlock timerText, statusText, detailsText, hintText;
        private readonly Button recordButton, pauseButton, stopButton, settingsButton, pinButton;
        private readonly DispatcherTimer timer;
        private readonly WF.NotifyIcon tray;
        private HwndSource source;
        private IntPtr hwnd;
        /// <summary>
        /// Set once the user agrees to quit during a recording; it blocks new starts and settings,
        /// and CloseAfterRecording closes the window when the recorder is idle again.
        /// </summary>
        private bool closeAfterSave;
        /// <summary>
        /// Lets OnClosing pass through unchecked; only CloseAfterRecording sets it, right before
        /// its own Close call.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Set first thing in Cleanup, so recorder callbacks and dispatcher work queued after close
        /// return without touching disposed objects.
        /// </summary>
        private bool disposed;
        private bool settingsOpen;
        /// <summary>
        /// True only while the close confirmation dialog is open, so a second close request or a
        /// hotkey cannot start or close anything underneath it.
        /// </summary>
        private bool confirmingClose;
        /// <summary>
        /// True from a Start call until Completed, StartCancelled or Failed arrives; while set, the
        /// recorder may already report Idle even though no result has been delivered yet.
        /// </summary>
        private bool awaitingRecordingResult;
        /// <summary>
        /// Asked whether to quit while recording; the internal constructor can supply it, and
        /// otherwise the message-box based ConfirmClose is used.
        /// </summary>
        private readonly Func<RecorderState, bool> confirmClose;
        /// <summary>
        /// One tray icon per recorder state, built once in the constructor and disposed in Cleanup;
        /// UpdateTrayStatus indexes it directly, so every state it can produce needs a key.
        /// </summary>
        private readonly Dictionary<RecorderState, Icon> trayIcons = new Dictionary<RecorderState, Icon>();
        private readonly WF.ToolStripLabel trayStatus;
        private readonly WF.ToolStripMenuItem trayAction, trayStop;
        /// <summary>
        /// The last icon state and text pushed to the tray, kept so the 250 ms timer only touches
        /// the NotifyIcon when something changed.
        /// </summary>
        private RecorderState? displayedTrayState;
        private string displayedTrayStatus;
        /// <summary>
        /// Remaining timer ticks before the hint line reverts from a flashed notice to the default
        /// hint.
        /// </summary>
        private int noticeTicks;
        /// <summary>
        /// Message of the most recent start or recording failure; cleared on the next start, it
        /// switches the idle status to an error label and blocks the save-then-quit path in
        /// OnClosing.
        /// </summary>
        private string lastError;
        private RecordingIndicatorWindow indicatorWindow;
        /// <summary>
        /// Monitor name the current indicator window was created for; a different configured
        /// monitor forces a new window.
        /// </summary>
        private string indicatorMonitor;
        /// <summary>
        /// Keeps the "indicator unavailable" notice to one flash per indicator window.
        /// </summary>
        private bool indicatorWarningShown;
        private WF.ToolStripMenuItem indicatorMenuItem;


        /// <summary>
        /// Uses the built-in ConfirmClose dialog for the quit question.
        /// </summary>
        public MainWindow() : this(null) {}

        /// <summary>
        /// Settings are loaded and the theme is applied before any control is built, because the
        /// controls take their brushes from Theme.
        /// </summary>
        internal MainWindow(Func<RecorderState, bool> closeConfirmation) {
            confirmClose = closeConfirmation ?? ConfirmClose;
            settings = RecorderSettings.Load();
            Theme.Apply(settings.ThemeName);
            Title = "brasaTia Recorder";
            Width = 356;
            Height = 180;
            ResizeMode = ResizeMode.NoResize;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            FontFamily = new FontFamily("Malgun Gothic");
            UseLayoutRounding = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Places the window 24 px in from the top-right corner of the work area, but never
            // left of the work area; for a work area spanning 0 to 1920, Left is 1920 - 356 - 24 =
            // 1540.
            Left = Math.Max(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Right - Width - 24);
            Top = SystemParameters.WorkArea.Top + 24;
            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(iconPath)) Icon = BitmapFrame.Create(new Uri(iconPath));
            var root = new Border { CornerRadius = new CornerRadius(15), Background = Theme.Background, BorderBrush = Theme.Border, BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(3) };
            Content = root;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(29) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(51) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(39) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            root.Child = grid;
            var header = new Grid { Background = Brushes.Transparent };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(27) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
            // Drags only when the press lands on a text block or on the bare header, so the header
            // buttons still get their clicks; DragMove throws InvalidOperationException when the
            // left button is no longer down, and that case is ignored.
            header.MouseLeftButtonDown += (sender, e) => { if (e.ChangedButton == MouseButton.Left && (e.Source is TextBlock || e.OriginalSource == header)) { try { DragMove(); } catch (InvalidOperationException) { } } };
            if (Icon != null) header.Children.Add(new Image { Source = Icon, Width = 19, Height = 19, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
            var title = Theme.Label("brasaTia Recorder", 12, Theme.Foreground);
            title.FontWeight = FontWeights.SemiBold;
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            pinButton = HeaderButton("\uE718", "항상 위에 표시 켜짐");
            Grid.SetColumn(pinButton, 2);
            header.Children.Add(pinButton);
            pinButton.Foreground = Theme.Accent;
            // Flips Topmost and recolours the pin glyph and tooltip to match the new value.
            pinButton.Click += (sender, args) => { Topmost = !Topmost; pinButton.Foreground = Topmost ? Theme.Accent : Theme.Muted; pinButton.ToolTip = Topmost ? "항상 위에 표시 켜짐" : "항상 위에 표시 꺼짐"; };
            var mini = HeaderButton("\uE921", "트레이로 숨기기 · Ctrl+Shift+F8로 다시 표시");
            Grid.SetColumn(mini, 3);
            header.Children.Add(mini);
            // Hides the window without closing it; the tray icon, hotkey id 3 and the tray menu
            // bring it back through ShowFloating.
            mini.Click += (sender, args) => { Hide(); tray.ShowBalloonTip(2000, "brasaTia Recorder", "트레이 아이콘을 누르거나 Ctrl+Shift+F8을 누르면 창을 다시 표시합니다.", WF.ToolTipIcon.Info); };
            var quit = HeaderButton("\uE8BB", "종료 · 녹화 중이면 확인 후 저장");
            quit.Margin = new Thickness(0); Grid.SetColumn(quit, 4); header.Children.Add(quit);
            // Goes through Close, so OnClosing still asks for confirmation and defers the close
            // while a recording is active.
            quit.Click += (sender, args) => Close();
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            var timerRow = new Grid();
            timerRow.ColumnDefinitions.Add(new ColumnDefinition());
            timerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
            timerText = Theme.Label("00:00:00", 28, Theme.Foreground);
            timerText.FontFamily = new FontFamily("Consolas");
            timerRow.Children.Add(timerText);
            var stateRow = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            statusText = Theme.Label("● 준비", 11, Theme.Accent);
            statusText.HorizontalAlignment = HorizontalAlignment.Right;
            detailsText = Theme.Label("", 10, Theme.Muted);
            detailsText.Margin = new Thickness(0, 3, 0, 0);
            stateRow.Children.Add(statusText);
            stateRow.Children.Add(detailsText);
            Grid.SetColumn(stateRow, 1);
            timerRow.Children.Add(stateRow);
            Grid.SetRow(timerRow, 1);
            grid.Children.Add(timerRow);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            recordButton = Theme.Button("● 녹화 시작", "녹화 시작 · Ctrl+Shift+F9", 114);
            recordButton.Background = Theme.Recording; recordButton.Foreground = Brushes.White;
            recordButton.Click += (sender, args) => StartRecording();

            pauseButton = Theme.Button("Ⅱ", "일시정지 / 재개 · Ctrl+Shift+F9", 42);
            pauseButton.FontSize = 16;
            pauseButton.Click += (sender, args) => TogglePause();
            stopButton = Theme.Button("■", "녹화 종료 및 저장 · Ctrl+Shift+F10", 42);
            stopButton.Click += (sender, args) => StopRecording();
            var folderButton = Theme.Button("\uE8B7", "녹화 저장 폴더 열기", 38);
            folderButton.FontFamily = new FontFamily("Segoe MDL2 Assets"); folderButton.FontSize = 15;
            folderButton.Content = Theme.FolderGlyph();
            folderButton.Click += (sender, args) => App.OpenFolder(settings.SaveFolder);
            settingsButton = Theme.Button("\uE713", "녹화 설정", 38);
            settingsButton.FontFamily = new FontFamily("Segoe MDL2 Assets"); settingsButton.FontSize = 15;
            settingsButton.Margin = new Thickness(0);
            settingsButton.Click += (sender, args) => ShowSettings();
            buttons.Children.Add(recordButton); buttons.Children.Add(pauseButton); buttons.Children.Add(stopButton); buttons.Children.Add(folderButton); buttons.Children.Add(settingsButton);
            Grid.SetRow(buttons, 2);
            grid.Children.Add(buttons);

            hintText = Theme.Label("드래그로 이동 · Ctrl+Shift+F9 녹화/일시정지", 9, Theme.Muted);
            hintText.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetRow(hintText, 3);
            grid.Children.Add(hintText);

            // Each recorder event handler clears awaitingRecordingResult before refreshing the UI,
            // so the record button and tray state see the final result.
            recorder = new RecorderService();
            recorder.StateChanged += UpdateState;
            recorder.AudioStatusChanged += message => { if (!disposed) { Flash(message); UpdateState(); } };
            recorder.MicrophoneStatusChanged += message => {
                if (!disposed) { Flash(message); UpdateState(); }
            };
            // After a successful save, notifies in the window and the tray, then lets
            // CloseAfterRecording finish a quit that was waiting for this file.
            recorder.Completed += file => {
                if (disposed) return;
                awaitingRecordingResult = false;
                UpdateState();
                Flash("저장 완료 · 폴더 버튼으로 확인하세요");
                tray.ShowBalloonTip(3000, "녹화 저장 완료", Path.GetFileName(file), WF.ToolTipIcon.Info);
                CloseAfterRecording();
            };
            // A cancelled start counts as a finished result, so a pending quit can go ahead just
            // as after a completed save.
            recorder.StartCancelled += () => {
                awaitingRecordingResult = false;
                UpdateState();
                CloseAfterRecording();
            };
            // A failure clears closeAfterSave, so a pending quit is dropped; the window is brought
            // forward before the error box is shown.
            recorder.Failed += error => { if (disposed) return; awaitingRecordingResult = false; lastError = error; closeAfterSave = false; UpdateState(); ShowFloating(); App.Log(new Exception(error)); MessageBox.Show(this, error, "녹화 오류", MessageBoxButton.OK, MessageBoxImage.Hand); };

            tray = new WF.NotifyIcon();
            // Uses app.ico when it exists, otherwise a clone of the system application icon, so
            // that disposing every icon in Cleanup never disposes the shared system icon.
            trayIcons.Add(RecorderState.Idle, File.Exists(iconPath) ? new Icon(iconPath) : (Icon)SystemIcons.Application.Clone());
            // The non-idle icons are the idle icon with a state badge drawn on top by
            // CreateTrayIcon.
            foreach (var state in new[] { RecorderState.Starting, RecorderState.Recording, RecorderState.Paused, RecorderState.Finalizing })
                trayIcons.Add(state, CreateTrayIcon(trayIcons[RecorderState.Idle], state));
            // Left-click only; right-click is left to the context menu.
            tray.MouseClick += (sender, e) => { if (e.Button == WF.MouseButtons.Left) Dispatcher.BeginInvoke((Action)ShowFloating); };
            var menu = new WF.ContextMenuStrip();
            trayStatus = new WF.ToolStripLabel();
            menu.Items.Add(trayStatus);
            menu.Items.Add(new WF.ToolStripSeparator());
            menu.Items.Add("녹화창 표시", null, (sender, args) => Dispatcher.BeginInvoke((Action)ShowFloating));
            // The same item starts, pauses or resumes; its text is rewritten in UpdateTrayStatus,
            // and the action is queued on the dispatcher rather than run inside the menu event.
            trayAction = new WF.ToolStripMenuItem("녹화 시작", null, (sender, args) => Dispatcher.BeginInvoke((Action)ToggleRecording));
            trayStop = new WF.ToolStripMenuItem("녹화 종료 및 저장", null, (sender, args) => Dispatcher.BeginInvoke((Action)StopRecording));
            menu.Items.Add(trayAction);
            menu.Items.Add(trayStop);
            // Refreshes the status label and item states every time the menu opens, so it is never
            // one timer tick stale.
            menu.Opening += (sender, args) => UpdateTrayStatus();
            menu.Items.Add("저장 폴더 열기", null, (sender, args) => App.OpenFolder(settings.SaveFolder));
            indicatorMenuItem = new WF.ToolStripMenuItem("녹화 영역 표시") { CheckOnClick = true, Checked = settings.ShowRecordingIndicator };
            // The checked value is read immediately and then applied on the dispatcher; this
            // handler also fires when ShowSettings sets Checked, which saves the settings once
            // more with the same value.
            indicatorMenuItem.CheckedChanged += (sender, args) => {
                bool enabled = indicatorMenuItem.Checked;
                Dispatcher.BeginInvoke((Action)(() => {
                    if (disposed) return;
                    settings.ShowRecordingIndicator = enabled;
                    // A save failure is only logged, so the choice still applies for this session.
                    try { settings.Save(); } catch (Exception exception) { App.Log(exception); }
                    UpdateIndicator();
                }));
            };
            menu.Items.Add(indicatorMenuItem);
            menu.Items.Add(new WF.ToolStripSeparator());
            menu.Items.Add("프로그램 종료", null, (sender, args) => Dispatcher.BeginInvoke((Action)Close));
            tray.ContextMenuStrip = menu;

            // Drives the elapsed-time display, notice expiry and tray status four times a second,
            // independent of recorder events.
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += OnTick; timer.Start();
            // Hotkeys and session notifications need the native handle, so they are registered in
            // SourceInitialized; Cleanup runs on Closed, after OnClosing has allowed the close.
            SourceInitialized += OnSourceInitialized; Closing += OnClosing; Closed += (sender, args) => Cleanup();
            UpdateState();
            // The tray icon is shown last, after UpdateState has set its first icon and text.
            tray.Visible = true;
        }

        /// <summary>
        /// Produces the small transparent glyph buttons in the header.
        /// </summary>
        private Button HeaderButton(string icon, string label) { var button = Theme.Button(icon, label, 24); button.Height = 25; button.Background = Brushes.Transparent; button.Foreground = Theme.Muted; button.FontFamily = new FontFamily("Segoe MDL2 Assets"); button.FontSize = 10; return button; }

        /// <summary>
        /// Registers three hotkey ids with the window handle; WindowProc maps id 1 to
        /// ToggleRecording, 2 to StopRecording and 3 to ShowFloating, and Cleanup unregisters ids 1
        /// to 3.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs args) {
            hwnd = new WindowInteropHelper(this).Handle;
            source = HwndSource.FromHwnd(hwnd);
            source.AddHook(WindowProc);
            bool registered = NativeMethods.RegisterHotKey(hwnd, 1, 0x4006u, 0x78);
            registered &= NativeMethods.RegisterHotKey(hwnd, 2, 0x4006u, 0x79);
            registered &= NativeMethods.RegisterHotKey(hwnd, 3, 0x4006u, 0x77);
            // Registration results are combined, so one notice covers any hotkey that failed,
            // without saying which one.
            if (!registered) Flash("일부 단축키를 다른 앱이 사용 중입니다");
            // Session notifications are needed for the lock message handled in WindowProc.
            NativeMethods.WTSRegisterSessionNotification(hwnd, 0);
            NativeMethods.SetWindowDisplayAffinity(hwnd, SettingsWindow.ExcludeFromCapture);
        }

        /// <summary>
        /// Handles hotkeys and, while a recording is starting, running or paused, stops and saves
        /// it on suspend, session lock or display change; other messages fall through unhandled.
        /// </summary>
        private IntPtr WindowProc(IntPtr handle, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            const int HotKey = 0x0312;
            const int PowerBroadcast = 0x0218;
            const int Suspend = 4;
            const int SessionChange = 0x02B1;
            const int SessionLock = 7;
            if (msg == HotKey) { handled = true; if (wParam.ToInt32() == 1) ToggleRecording(); else if (wParam.ToInt32() == 2) StopRecording(); else if (wParam.ToInt32() == 3) ShowFloating(); }
            const int DisplayChanged = 0x007E;
            bool systemPowerChange = (msg == PowerBroadcast && wParam.ToInt32() == Suspend);
            bool sessionChange = (msg == SessionChange && wParam.ToInt32() == SessionLock);
            // A display change ends the recording even if the monitor being recorded is
            // unaffected.
            if (systemPowerChange || sessionChange || msg == DisplayChanged) {
                if (recorder.State == RecorderState.Recording || recorder.State == RecorderState.Paused || recorder.State == RecorderState.Starting) {
                    // The reason is chosen by message type, and the suspend wording is the
                    // fallback, since only three messages reach this branch.
                    string reason = msg == SessionChange ? "Windows 화면이 잠겼습니다."
                        : msg == DisplayChanged ? "디스플레이 설정이 변경되었습니다."
                        : "PC가 절전 모드로 전환됩니다.";
                    App.Log("자동 녹화 종료: " + reason);
                    StopRecording();
                    Flash(reason + " 녹화를 저장합니다.");
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Starting requires the recorder to be idle and no dialog, pending quit or outstanding
        /// result; the record button, tray item and hotkey all pass through this one check.
        /// </summary>
        private void StartRecording() {
            if (settingsOpen || closeAfterSave || confirmingClose || awaitingRecordingResult || disposed || recorder.State != RecorderState.Idle) return;
            // Set before Start so that an event raised during Start already sees a result pending;
            // if Start throws, it is reset and no event will arrive.
            lastError = null; awaitingRecordingResult = true;
            try { recorder.Start(settings); }
            catch (Exception exception) { awaitingRecordingResult = false; lastError = exception.Message; App.Log(exception); ShowFloating(); MessageBox.Show(this, exception.Message, "녹화를 시작할 수 없습니다", MessageBoxButton.OK, MessageBoxImage.Hand); UpdateState(); }
        }
        /// <summary>
        /// Acts only in Recording or Paused; any other state is a silent no-op, and a failure is
        /// logged and shown.
        /// </summary>
        private void TogglePause() { if (confirmingClose || closeAfterSave || disposed) return; try { if (recorder.State == RecorderState.Recording) recorder.Pause(); else if (recorder.State == RecorderState.Paused) recorder.Resume(); } catch (Exception exception) { App.Log(exception); MessageBox.Show(this, exception.Message, "brasaTia Recorder"); } }
        /// <summary>
        /// One entry point for the toggle hotkey and the tray item: idle starts, and anything else
        /// goes to TogglePause.
        /// </summary>
        private void ToggleRecording() { if (recorder.State == RecorderState.Idle) StartRecording(); else TogglePause(); }
        /// <summary>
        /// Stops only in Starting, Recording or Paused; if Stop throws, a pending quit is dropped
        /// so the window stays open.
        /// </summary>
        private void StopRecording() { if (recorder.State == RecorderState.Recording || recorder.State == RecorderState.Paused || recorder.State == RecorderState.Starting) { try { recorder.Stop(); } catch (Exception exception) { App.Log(exception); MessageBox.Show(this, exception.Message, "저장 오류"); closeAfterSave = false; } } }
        /// <summary>
        /// Opens settings modally, only while idle; settingsOpen and the disabled tray item keep
        /// hotkeys and the menu from starting a recording or changing the indicator setting while
        /// the dialog is open; the finally block restores both even if the dialog throws.
        /// </summary>
        private void ShowSettings() { if (settingsOpen || closeAfterSave || disposed || recorder.State != RecorderState.Idle) return; settingsOpen = true; if (indicatorMenuItem != null) indicatorMenuItem.Enabled = false; try { var window = new SettingsWindow(settings) { Owner = this }; if (window.ShowDialog() == true) { settings = window.Settings; if (indicatorMenuItem != null) indicatorMenuItem.Checked = settings.ShowRecordingIndicator; UpdateState(); } } finally { settingsOpen = false; if (indicatorMenuItem != null) indicatorMenuItem.Enabled = true; } }

        /// <summary>
        /// Rebuilds every button, label and tooltip from the recorder state and settings, then
        /// refreshes the tray, the indicator and the timer text.
        /// </summary>
        private void UpdateState() {
            // Recorder events may arrive off the UI thread; in that case the method re-posts
            // itself to the dispatcher instead of touching controls.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)UpdateState); return; }
            if (disposed) return;
            var state = recorder.State; bool idle = state == RecorderState.Idle;
            // The record button stays disabled while a result is pending, even if the recorder
            // already reports Idle.
            recordButton.IsEnabled = idle && !awaitingRecordingResult && !closeAfterSave; recordButton.Content = state == RecorderState.Starting ? "준비 중…" : "● 녹화 시작";
            pauseButton.IsEnabled = state == RecorderState.Recording || state == RecorderState.Paused; pauseButton.Content = state == RecorderState.Paused ? "▶" : "Ⅱ";
            stopButton.IsEnabled = state == RecorderState.Recording || state == RecorderState.Paused || state == RecorderState.Starting; settingsButton.IsEnabled = idle;
            // Idle shows ready or error depending on lastError; any state not listed explicitly
            // falls to the saving label.
            statusText.Text = idle ? (lastError == null ? "● 준비" : "● 오류") : state == RecorderState.Paused ? "● 일시정지" : state == RecorderState.Recording ? "● 녹화 중" : state == RecorderState.Starting ? "● 준비 중" : "● 저장 중";
            statusText.Foreground = state == RecorderState.Paused ? Theme.Warning : state == RecorderState.Recording ? Theme.Recording : Theme.Accent;
            // Any resolution other than 1080p or 720p is shown as the native-size label.
            string resolution = settings.Resolution == "1080p" ? "FHD" : settings.Resolution == "720p" ? "HD" : "원본";
            string audio = settings.CaptureSystemAudio ? (settings.CaptureMicrophone ? "소리+마이크" : "소리 켬") : (settings.CaptureMicrophone ? "마이크 켬" : "무음");
            bool audioWarning = false;
            if (settings.CaptureSystemAudio && !idle) {
                if (recorder.AudioState == AudioConnectionState.Connecting) audio = "연결 중";
                else if (recorder.AudioState == AudioConnectionState.Unavailable || recorder.AudioState == AudioConnectionState.Failed) { audio = "소리 확인"; audioWarning = true; }
            }
            // Checked after system audio, so a microphone problem or connection in progress
            // replaces the system-audio text; both warnings share one colour.
            if (settings.CaptureMicrophone && !idle) {
                if (recorder.MicrophoneState == AudioConnectionState.Connecting) audio = "마이크 연결 중";
                else if (recorder.MicrophoneState == AudioConnectionState.Unavailable || recorder.MicrophoneState == AudioConnectionState.Failed) { audio = "마이크 확인"; audioWarning = true; }
            }
            detailsText.TextTrimming = TextTrimming.CharacterEllipsis;
            detailsText.Text = resolution + " · " + settings.FrameRate + "fps · " + audio;
            detailsText.Foreground = audioWarning ? Theme.Warning : Theme.Muted;
            // Idle shows the configured audio options; during a recording it shows the recorder's
            // live status strings instead.
            detailsText.ToolTip = idle
                ? (settings.CaptureSystemAudio ? "시스템 소리 켬" : "시스템 소리 끔") + "\n"
                  + (settings.CaptureMicrophone ? "마이크 켬 · 음량 " + settings.MicrophoneVolume + "%" : "마이크 끔")
                : recorder.AudioStatus + "\n" + recorder.MicrophoneStatus;
            UpdateTrayStatus();
            UpdateIndicator();
            timerText.Text = FormatTime(recorder.Elapsed);
        }
        /// <summary>
        /// Shows the frame only during Recording or Paused with the setting on; otherwise it hides
        /// the existing window but keeps it for reuse.
        /// </summary>
        private void UpdateIndicator() {
            bool active = recorder.State == RecorderState.Recording || recorder.State == RecorderState.Paused;
            if (disposed || !active || !settings.ShowRecordingIndicator) {
                if (indicatorWindow != null) indicatorWindow.HideIndicator();
                return;
            }
            try {
                // The frame window is tied to one monitor, so it is replaced when the configured
                // monitor name changes, compared without regard to case.
                if (indicatorWindow == null || !string.Equals(indicatorMonitor, settings.MonitorDeviceName, StringComparison.OrdinalIgnoreCase)) {
                    if (indicatorWindow != null) indicatorWindow.Dispose();
                    indicatorWindow = RecordingIndicatorWindow.CreateForMonitor(settings.MonitorDeviceName);
                    indicatorMonitor = settings.MonitorDeviceName;
                    indicatorWarningShown = false;
                }
                // ShowRecording receives whether the recording is paused.
                indicatorWindow.ShowRecording(recorder.State == RecorderState.Paused);
                // The unavailable notice is flashed at most once per indicator window.
                if (!indicatorWindow.IsAvailable && !indicatorWarningShown) {
                    indicatorWarningShown = true;
                    Flash("이 화면에서는 녹화 영역 표시를 사용할 수 없습니다");
                }
            } catch (Exception exception) {
                App.Log(exception);
                if (indicatorWindow != null) indicatorWindow.HideIndicator();
            }
        }
        /// <summary>
        /// Hours are total hours and are not wrapped into days: 1 day 2 h 3 min 4 s gives
        /// TotalHours 26 and the text "26:02:04".
        /// </summary>
        private static string FormatTime(TimeSpan elapsed) { return ((int)elapsed.TotalHours).ToString("00") + ":" + elapsed.Minutes.ToString("00") + ":" + elapsed.Seconds.ToString("00"); }
        /// <summary>
        /// The notice countdown decrements only while positive and restores the default hint
        /// exactly when it reaches zero.
        /// </summary>
        private void OnTick(object sender, EventArgs args) { timerText.Text = FormatTime(recorder.Elapsed); if (noticeTicks > 0 && --noticeTicks == 0) hintText.Text = "드래그로 이동 · Ctrl+Shift+F9 녹화/일시정지"; UpdateTrayStatus(); }
        /// <summary>
        /// 32 ticks of the 250 ms timer keep a notice on screen for about 8 seconds; a new flash
        /// restarts the count.
        /// </summary>
        private void Flash(string text) { noticeTicks = 32; hintText.Text = text; }
        /// <summary>
        /// Shows, restores and activates the window from hidden or minimised; after Cleanup it does
        /// nothing.
        /// </summary>
        internal void ShowFloating() { if (disposed) return; if (!IsVisible) Show(); if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; Activate(); }
        /// <summary>
        /// Idle with a result still pending is reported as saving, and that combination is mapped
        /// to the Finalizing icon; elapsed time is appended only in Recording, Paused and
        /// Finalizing.
        /// </summary>
        private void UpdateTrayStatus() {
            if (disposed) return;
            RecorderState state = recorder.State;
            string status = state == RecorderState.Starting ? "녹화 준비 중"
                : state == RecorderState.Recording ? "녹화 중"
                : state == RecorderState.Paused ? "일시정지"
                : state == RecorderState.Finalizing ? "저장 중"
                : awaitingRecordingResult ? "저장 중" : (lastError == null ? "준비" : "녹화 오류");
            if (state == RecorderState.Idle && awaitingRecordingResult) state = RecorderState.Finalizing;
            if (state == RecorderState.Recording || state == RecorderState.Paused || state == RecorderState.Finalizing)
                status += "  " + FormatTime(recorder.Elapsed);
            // The tray icon and tooltip text are set only when they differ from what was last
            // shown.
            if (displayedTrayState != state) {
                tray.Icon = trayIcons[state];
                displayedTrayState = state;
            }
            if (displayedTrayStatus != status) {
                trayStatus.Text = status;
                tray.Text = "brasaTia Recorder · " + status;
                displayedTrayStatus = status;
            }
            trayAction.Text = state == RecorderState.Paused ? "녹화 재개" : state == RecorderState.Recording ? "일시정지" : "녹화 시작";
            // The toggle item is disabled in Starting and Finalizing, and while a dialog or
            // pending quit is active.
            trayAction.Enabled = !settingsOpen && !closeAfterSave && !confirmingClose && (state == RecorderState.Idle || state == RecorderState.Recording || state == RecorderState.Paused);
            trayStop.Enabled = state == RecorderState.Starting || state == RecorderState.Recording || state == RecorderState.Paused;
        }
        /// <summary>
        /// Draws a state badge on a 32×32 copy of the base icon: a white disc at (14,14) of size 18
        /// with a coloured disc of size 14 inside, plus a pause bars, a download arrow or an arc
        /// glyph depending on state.
        /// </summary>
        private static Icon CreateTrayIcon(Icon original, RecorderState state) {
            using (Bitmap bitmap = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap)) {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.DrawIcon(original, new Rectangle(0, 0, 32, 32));
                // Paused uses one colour, Recording another, and every other state, Starting and
                // Finalizing included, shares the third.
                Color indicator = state == RecorderState.Paused ? Color.FromArgb(172, 94, 0)
                    : state == RecorderState.Recording ? Color.FromArgb(208, 33, 49)
                    : Color.FromArgb(29, 91, 165);
                graphics.FillEllipse(System.Drawing.Brushes.White, 14, 14, 18, 18);
                using (SolidBrush brush = new SolidBrush(indicator)) graphics.FillEllipse(brush, 16, 16, 14, 14);
                if (state == RecorderState.Paused) {
                    graphics.FillRectangle(System.Drawing.Brushes.White, 20, 19, 2, 8);
                    graphics.FillRectangle(System.Drawing.Brushes.White, 24, 19, 2, 8);
                } else if (state == RecorderState.Finalizing) {
                    using (Pen pen = new Pen(Color.White, 1.6f)) {
                        graphics.DrawLines(pen, new Point[] { new Point(19, 22), new Point(23, 26), new Point(27, 22) });
                        graphics.DrawLine(pen, 23, 18, 23, 26);
                    }
                } else if (state == RecorderState.Starting) {
                    using (Pen pen = new Pen(Color.White, 1.6f)) graphics.DrawArc(pen, 19, 19, 8, 8, -90, 250);
                }
                // GetHicon creates an unmanaged handle that Icon.FromHandle does not own; the
                // clone keeps its own copy, so the handle is destroyed in finally.
                IntPtr handle = bitmap.GetHicon();
                try { using (Icon icon = System.Drawing.Icon.FromHandle(handle)) return (Icon)icon.Clone(); }
                finally { NativeMethods.DestroyIcon(handle); }
            }
        }
        /// <summary>
        /// Picks the message for saving, starting or recording, and defaults to No; when the window
        /// is hidden the box has no owner.
        /// </summary>
        private bool ConfirmClose(RecorderState state) {
            string message = state == RecorderState.Finalizing
                ? "녹화 파일을 저장하고 있습니다. 저장이 끝나면 프로그램을 종료할까요?"
                : state == RecorderState.Starting
                    ? "녹화를 준비하고 있습니다. 준비를 중단하고 프로그램을 종료할까요?"
                    : "녹화가 진행 중입니다. 녹화를 끝내고 파일을 저장한 뒤 프로그램을 종료할까요?";
            // Only a Yes answer counts as confirmation.
            return (IsVisible
                ? MessageBox.Show(this, message, "brasaTia Recorder 종료", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No)
                : MessageBox.Show(message, "brasaTia Recorder 종료", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No))
                == MessageBoxResult.Yes;
        }
        /// <summary>
        /// Cancels every close except the one CloseAfterRecording allows, while a dialog or pending
        /// quit is open, or when idle with no result pending; in that last case the window closes
        /// at once.
        /// </summary>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            if (allowClose) return;
            if (confirmingClose || closeAfterSave || settingsOpen) { e.Cancel = true; return; }
            RecorderState state = recorder.State;
            // Idle with no pending result means nothing to save, so the close proceeds without
            // asking.
            if (state == RecorderState.Idle && !awaitingRecordingResult) return;
            e.Cancel = true;
            confirmingClose = true;
            bool confirmed;
            // Idle with a result pending is presented as saving; confirmingClose is reset even if
            // the dialog throws.
            try { confirmed = confirmClose(state == RecorderState.Idle ? RecorderState.Finalizing : state); }
            finally { confirmingClose = false; }
            // Declining, or an earlier failure recorded in lastError, leaves the window open with
            // no quit pending.
            if (!confirmed || lastError != null) return;
            closeAfterSave = true;
            // Already idle means only the pending result is awaited; in Finalizing the save is
            // already running, so only Recording, Paused and Starting are stopped here.
            if (recorder.State == RecorderState.Idle) CloseAfterRecording();
            else if (recorder.State != RecorderState.Finalizing) StopRecording();
            Flash("녹화 파일을 저장한 뒤 종료합니다");
        }

        /// <summary>
        /// Closes only when a quit is pending and no result is outstanding; the check repeats on
        /// the dispatcher because the state can change before the posted call runs.
        /// </summary>
        private void CloseAfterRecording() {
            if (!closeAfterSave || awaitingRecordingResult || disposed) return;
            Dispatcher.BeginInvoke((Action)(() => {
                if (!closeAfterSave || disposed || recorder.State != RecorderState.Idle) return;
                // allowClose lets this Close pass through OnClosing without a second confirmation.
                allowClose = true;
                Close();
            }));
        }

        /// <summary>
        /// Runs once; hotkey ids 1 to 3 match OnSourceInitialized, the menu is taken from the tray
        /// before the tray is disposed, and the recorder is disposed last, after everything that
        /// reads its state.
        /// </summary>
        private void Cleanup() { if (disposed) return; disposed = true; timer.Stop(); for (int i = 1; i <= 3; i++) NativeMethods.UnregisterHotKey(hwnd, i); NativeMethods.WTSUnRegisterSessionNotification(hwnd); if (source != null) source.RemoveHook(WindowProc); if (indicatorWindow != null) { indicatorWindow.Dispose(); indicatorWindow = null; } tray.Visible = false; var menu = tray.ContextMenuStrip; tray.Dispose(); menu.Dispose(); foreach (Icon icon in trayIcons.Values) icon.Dispose(); recorder.Dispose(); }
    }
}
