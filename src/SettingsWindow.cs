/*
 * Builds a modal settings dialog entirely in code, fills every control from the passed settings,
 * and writes the controls back into `Settings` only when Save passes its checks. Choosing a
 * palette entry applies that theme at once as a preview, and a Closed handler restores the
 * starting theme unless the dialog ended with `DialogResult` true. The microphone list is rebuilt
 * by RefreshMicrophones, both at startup and from the refresh button. Save turns input errors into
 * exceptions, then logs each one and shows it in a message box while the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ScreenRecorderLib;
using Forms = System.Windows.Forms;

namespace BelsaNor {
  public sealed class SettingsWindow : Window {
    /// <summary>
    /// Passed to SetWindowDisplayAffinity once the window handle exists, here and in MainWindow,
    /// so neither window shows up in recordings.
    /// </summary>
    internal const uint ExcludeFromCapture = 0x11;

    /// <summary>
    /// Starts as the result of `initial.Copy()` and is written only by Save, so callers should read
    /// it after a true dialog result.
    /// </summary>
    public RecorderSettings Settings { get; private set; }

    private readonly ComboBox monitor, resolution, frameRate, bitrate, palette;
    /// <summary>
    /// Theme key active when the dialog opened, kept so the Closed handler can undo the live
    /// preview.
    /// </summary>
    private readonly string originalTheme;
    private readonly CheckBox audio, microphone, cursor, hardware, indicator;
    private readonly ComboBox microphoneDevice;
    private readonly Slider microphoneVolume;
    private readonly TextBlock microphoneHint;
    private readonly TextBox folder;

    public SettingsWindow(RecorderSettings initial) {
      Settings = initial.Copy();
      originalTheme = Theme.CurrentKey;
      Title = "brasaTia Recorder · 녹화 설정";
      Width = 446; Height = 750;
      // Caps the height at the work area minus 40, but never below 360; on a 1040-pixel work area
      // the 750 height fits, while on a 700-pixel one the cap is 660 and the ScrollViewer scrolls.
      MaxHeight = Math.Max(360, System.Windows.SystemParameters.WorkArea.Height - 40);
      ResizeMode = ResizeMode.NoResize;
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      Background = Theme.Background; Foreground = Theme.Foreground;
      FontFamily = new FontFamily("Malgun Gothic"); FontSize = 12;

      ScrollViewer scroll = new ScrollViewer {
        Background = Theme.Background, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
      };
      DockPanel shell = new DockPanel { Background = Theme.Background };
      // The bottom-docked stack holds Cancel/Apply and the footer, so the buttons stay visible
      // while only the scroll area moves.
      StackPanel fixedButtons = new StackPanel { Margin = new Thickness(22, 8, 22, 14) };
      DockPanel.SetDock(fixedButtons, Dock.Bottom);
      shell.Children.Add(fixedButtons);
      // Added after the docked buttons, so as the DockPanel's last child it fills the remaining
      // space.
      shell.Children.Add(scroll);
      Content = shell;
      StackPanel panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
      scroll.Content = panel;

      TextBlock title = Theme.Label("녹화 설정", 20, Theme.Foreground);
      title.FontWeight = FontWeights.Bold;
      panel.Children.Add(title);

      TextBlock guide = Theme.Label("화면·PC 소리·마이크 음성을 원하는 조합으로 저장합니다.", 11, Theme.Muted);
      guide.Margin = new Thickness(0, 5, 0, 17);
      panel.Children.Add(guide);

      panel.Children.Add(FieldLabel("레코더 배경색"));
      palette = CreateCombo();
      palette.Items.Add(new ThemeOption("White", "화이트"));
      palette.Items.Add(new ThemeOption("Sky", "스카이"));
      palette.Items.Add(new ThemeOption("Mint", "민트"));
      palette.Items.Add(new ThemeOption("Lavender", "라벤더"));
      palette.Items.Add(new ThemeOption("Navy", "다크 네이비"));
      // Picks the entry whose key matches the saved theme name; an unknown name leaves nothing
      // selected, and the next line then falls back to the first entry.
      foreach (ThemeOption option in palette.Items)
        if (option.Key == initial.ThemeName) palette.SelectedItem = option;
      if (palette.SelectedIndex < 0) palette.SelectedIndex = 0;
      // Each selection change applies that theme straight away, so the preview runs before
      // anything is saved.
      palette.SelectionChanged += delegate {
        ThemeOption option = palette.SelectedItem as ThemeOption;
        if (option != null) Theme.Apply(option.Key);
      };
      panel.Children.Add(palette);
      // Cancel, Escape and the close button all leave `DialogResult` not true, so each of them
      // restores the theme that was active on opening.
      Closed += delegate { if (DialogResult != true) Theme.Apply(originalTheme); };

      panel.Children.Add(FieldLabel("녹화할 모니터"));
      monitor = CreateCombo();
      // Numbers monitors from 1 in AllScreens order; with two screens where the second is primary,
      // the label reads as monitor 2, marked primary, with its bounds size.
      int index = 1;
      foreach (Forms.Screen screen in Forms.Screen.AllScreens) {
        MonitorOption option = new MonitorOption {
          DeviceName = screen.DeviceName,
          Label = "모니터 " + index + (screen.Primary ? " · 기본" : "") + "  ("
            + screen.Bounds.Width + " × " + screen.Bounds.Height + ")"
        };
        monitor.Items.Add(option);
        // Selects the screen with the saved device name, compared case-insensitively, or the
        // primary screen when no name was saved; a later match replaces an earlier one.
        if (string.Equals(screen.DeviceName, initial.MonitorDeviceName, StringComparison.OrdinalIgnoreCase)
          || (string.IsNullOrEmpty(initial.MonitorDeviceName) && screen.Primary))
          monitor.SelectedItem = option;
        index += 1;
      }
      // If the saved monitor is gone, the first screen is chosen so Save's monitor check can pass.
      if (monitor.SelectedIndex < 0 && monitor.Items.Count > 0) monitor.SelectedIndex = 0;
      panel.Children.Add(monitor);

      Grid quality = new Grid();
      quality.ColumnDefinitions.Add(new ColumnDefinition());
      quality.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
      quality.ColumnDefinitions.Add(new ColumnDefinition());

      StackPanel left = new StackPanel();
      left.Children.Add(FieldLabel("해상도"));
      resolution = CreateCombo();
      resolution.Items.Add("720p"); resolution.Items.Add("1080p"); resolution.Items.Add("원본");
      // Leaves no item selected when the stored value is not one of the three listed.
      resolution.SelectedItem = initial.Resolution;
      left.Children.Add(resolution);
      quality.Children.Add(left);

      StackPanel right = new StackPanel();
      right.Children.Add(FieldLabel("초당 프레임"));
      frameRate = CreateCombo();
      // Items are boxed ints, so Save can read the selection back with an int cast.
      frameRate.Items.Add(30); frameRate.Items.Add(60);
      frameRate.SelectedItem = initial.FrameRate;
      right.Children.Add(frameRate);
      Grid.SetColumn(right, 2);
      quality.Children.Add(right);
      panel.Children.Add(quality);

      panel.Children.Add(FieldLabel("압축 화질"));
      bitrate = CreateCombo();
      bitrate.Items.Add(new QualityOption(3, "용량 절약 · 3 Mbps"));
      bitrate.Items.Add(new QualityOption(6, "표준 · 6 Mbps (권장)"));
      bitrate.Items.Add(new QualityOption(10, "고화질 · 10 Mbps"));
      foreach (QualityOption option in bitrate.Items)
        if (option.Mbps == initial.VideoBitrateMbps) bitrate.SelectedItem = option;
      // Index 1 is the 6 Mbps entry, used when the stored bitrate matches none of 3, 6 or 10.
      if (bitrate.SelectedIndex < 0) bitrate.SelectedIndex = 1;
      panel.Children.Add(bitrate);

      // Fixed text; it is not recalculated when the resolution, frame rate or bitrate changes.
      TextBlock estimate = Theme.Label("표준: 1080p · 30fps · 시간당 약 2.8GB", 10, Theme.Muted);
      estimate.Margin = new Thickness(0, -5, 0, 13);
      panel.Children.Add(estimate);

      audio = Check("시스템 소리 녹화", initial.CaptureSystemAudio);
      panel.Children.Add(audio);
      TextBlock audioHint = Theme.Label("기본 스피커·헤드폰에서 재생되는 상대방 음성과 PC 소리", 10, Theme.Muted);
      audioHint.Margin = new Thickness(22, 0, 0, 8);
      panel.Children.Add(audioHint);
      microphone = Check("마이크 음성 녹화", initial.CaptureMicrophone);
      microphone.Name = "captureMicrophone";
      panel.Children.Add(microphone);
      microphoneDevice = CreateCombo();
      microphoneDevice.Name = "microphoneDevice";
      panel.Children.Add(microphoneDevice);
      Button refreshMic = Theme.Button("마이크 목록 새로고침", "연결한 마이크 다시 찾기", 180);
      refreshMic.Height = 30;
      refreshMic.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
      panel.Children.Add(refreshMic);
      microphoneHint = Theme.Label("", 10, Theme.Muted);
      microphoneHint.TextWrapping = TextWrapping.Wrap;
      microphoneHint.Margin = new Thickness(0, 5, 0, 10);
      panel.Children.Add(microphoneHint);
      // Snaps to steps of 5 between 0 and 100; Save stores the value truncated to int.
      microphoneVolume = new Slider {
        Minimum = 0, Maximum = 100, Value = initial.MicrophoneVolume,
        TickFrequency = 5, IsSnapToTickEnabled = true,
        Margin = new Thickness(0, 0, 0, 10)
      };
      microphoneVolume.Name = "microphoneVolume";
      // Built from the initial value; after that, the ValueChanged handler below rewrites it.
      TextBlock micVolumeLabel = Theme.Label("마이크 녹음 음량 · " + initial.MicrophoneVolume + "%", 11, Theme.Foreground);
      panel.Children.Add(micVolumeLabel);
      panel.Children.Add(microphoneVolume);
      microphoneVolume.ValueChanged += delegate {
        micVolumeLabel.Text = "마이크 녹음 음량 · " + (int)microphoneVolume.Value + "%";
      };
      // Device list and volume are usable only while microphone capture is checked.
      Action enableMicrophone = delegate {
        microphoneDevice.IsEnabled = microphone.IsChecked == true;
        microphoneVolume.IsEnabled = microphone.IsChecked == true;
      };
      microphone.Checked += delegate { enableMicrophone(); };
      microphone.Unchecked += delegate { enableMicrophone(); };
      // Passes in the current selection so it survives the rebuild of the list.
      refreshMic.Click += delegate { RefreshMicrophones(SelectedMicrophone()); };
      RefreshMicrophones(initial.MicrophoneDeviceId);
      // The Checked and Unchecked handlers were attached after IsChecked was set, so the starting
      // enabled state has to be applied by hand.
      enableMicrophone();

      cursor = Check("마우스 커서 표시", initial.CaptureCursor);
      panel.Children.Add(cursor);
      hardware = Check("GPU 압축 우선 사용", initial.UseHardwareEncoding);
      // The tooltip says the recorder falls back to CPU encoding if GPU encoding fails to start.
      hardware.ToolTip = "지원되는 PC에서 사용하며 시작하지 못하면 CPU 압축으로 다시 시도합니다.";
      panel.Children.Add(hardware);
      indicator = Check("녹화 중인 모니터에 테두리 표시", initial.ShowRecordingIndicator);
      panel.Children.Add(indicator);
      TextBlock indicatorHint = Theme.Label("화면 표시만 켜고 끕니다. 저장 영상에는 포함하지 않습니다.", 10, Theme.Muted);
      indicatorHint.Margin = new Thickness(22, 0, 0, 9);
      panel.Children.Add(indicatorHint);

      panel.Children.Add(FieldLabel("저장 폴더"));
      DockPanel folderPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 15) };
      Button browse = Theme.Button("선택", "저장 폴더 선택", 54);
      browse.Margin = new Thickness(8, 0, 0, 0);
      browse.Height = 31;
      DockPanel.SetDock(browse, Dock.Right);
      folderPanel.Children.Add(browse);
      folder = new TextBox {
        Text = initial.SaveFolder, Height = 31, VerticalContentAlignment = VerticalAlignment.Center,
        Padding = new Thickness(6, 0, 6, 0), FontSize = 11,
        Foreground = Theme.Brush("#16263D"), Background = Brushes.White
      };
      folderPanel.Children.Add(folder);
      panel.Children.Add(folderPanel);
      // Opens the Windows Forms folder picker at the current text and copies the chosen path back
      // only when the user confirms with OK.
      browse.Click += delegate {
        using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog()) {
          dialog.Description = "녹화 파일을 저장할 폴더";
          dialog.SelectedPath = folder.Text;
          dialog.ShowNewFolderButton = true;
          // NativeOwner wraps this window's handle so the Forms dialog is owned by this WPF
          // window.
          if (dialog.ShowDialog(new NativeOwner(new WindowInteropHelper(this).Handle)) == Forms.DialogResult.OK)
            folder.Text = dialog.SelectedPath;
        }
      };

      StackPanel buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
      Button cancel = Theme.Button("취소", "설정 취소", 74);
      // IsCancel lets Escape trigger this button; IsDefault on Apply lets Enter run Save.
      cancel.IsCancel = true;
      cancel.Click += delegate { DialogResult = false; };
      Button apply = Theme.Button("적용", "설정 저장 및 적용", 88);
      apply.IsDefault = true;
      apply.Background = Theme.Accent; apply.Foreground = Theme.OnAccent;
      apply.Margin = new Thickness(0);
      apply.Click += Save;
      buttons.Children.Add(cancel);
      buttons.Children.Add(apply);
      fixedButtons.Children.Add(buttons);

      Border divider = new Border { Height = 1, Background = Theme.Border, Margin = new Thickness(0, 10, 0, 8) };
      fixedButtons.Children.Add(divider);
      TextBlock version = Theme.Label("brasaTia Recorder   v1.2.1", 11, Theme.Foreground);
      version.FontWeight = FontWeights.SemiBold;
      fixedButtons.Children.Add(version);
      TextBlock copyright = Theme.Label("Copyright © 2026 brasaTia. All rights reserved.", 9, Theme.Muted);
      copyright.Margin = new Thickness(0, 4, 0, 0);
      fixedButtons.Children.Add(copyright);
      // Runs on SourceInitialized because that is the first point at which the window handle
      // exists.
      SourceInitialized += delegate { NativeMethods.SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, ExcludeFromCapture); };
    }

    /// <summary>
    /// Returns the same empty id for "nothing selected" as for the Windows-default entry.
    /// </summary>
    private string SelectedMicrophone() {
      MicrophoneOption option = microphoneDevice.SelectedItem as MicrophoneOption;
      return option == null ? string.Empty : option.Id;
    }

    /// <summary>
    /// Rebuilds the list from scratch, with the default entry first and then each capture device,
    /// using DeviceName as the id and FriendlyName as the label.
    /// </summary>
    private void RefreshMicrophones(string selected) {
      microphoneDevice.Items.Clear();
      microphoneDevice.Items.Add(new MicrophoneOption("", "Windows 기본 마이크"));
      try {
        List<RecordableAudioCaptureDevice> devices = Recorder.GetSystemAudioCaptureDevices();
        foreach (RecordableAudioCaptureDevice device in devices)
          microphoneDevice.Items.Add(new MicrophoneOption(device.DeviceName, device.FriendlyName));
        // The hint tells the user either that no microphone was found or how the default entry
        // follows Windows' default input.
        microphoneHint.Text = devices.Count == 0
          ? "연결된 마이크가 없습니다. 마이크를 연결한 뒤 새로고침하세요."
          : "내장·USB 회의용 마이크로 내 목소리와 회의실 대화를 녹음합니다. 기본 마이크를 고르면 Windows 기본 입력 변경을 따라갑니다.";
      } catch (Exception exception) {
        App.Log(exception);
        microphoneHint.Text = "마이크 목록을 읽지 못했습니다. 연결 상태와 Windows 마이크 접근 권한을 확인하세요.";
      }
      // A null `selected` is treated as empty, so it matches the default entry.
      foreach (MicrophoneOption option in microphoneDevice.Items)
        if (option.Id == (selected ?? "")) microphoneDevice.SelectedItem = option;
      // A saved id that is no longer listed gets a placeholder entry carrying that id, so the
      // stored choice is kept and Save's endpoint check can report it.
      if (microphoneDevice.SelectedIndex < 0) {
        MicrophoneOption missing = new MicrophoneOption(selected, "저장된 마이크 · 현재 연결되지 않음");
        microphoneDevice.Items.Add(missing);
        microphoneDevice.SelectedItem = missing;
      }
    }

    private TextBlock FieldLabel(string text) {
      TextBlock label = Theme.Label(text, 11, Theme.Foreground);
      label.Margin = new Thickness(0, 3, 0, 6);
      return label;
    }

    private ComboBox CreateCombo() {
      return new ComboBox {
        Height = 31, VerticalContentAlignment = VerticalAlignment.Center,
        Foreground = Theme.Brush("#16263D"), Background = Brushes.White,
        FontSize = 12, Margin = new Thickness(0, 0, 0, 10), Padding = new Thickness(7, 3, 7, 3)
      };
    }

    private CheckBox Check(string title, bool value) {
      return new CheckBox {
        Content = title, IsChecked = value, Foreground = Theme.Foreground,
        Margin = new Thickness(0, 2, 0, 8), FontSize = 12
      };
    }

    /// <summary>
    /// Checks input in order (folder, then monitor, then the chosen microphone), copies the
    /// controls into Settings, saves, and closes by setting `DialogResult`. Any exception,
    /// including one from Settings.Save, is logged and shown, and the dialog stays open.
    /// </summary>
    private void Save(object sender, RoutedEventArgs args) {
      try {
        if (string.IsNullOrWhiteSpace(folder.Text)) {
          throw new InvalidOperationException("저장 폴더를 선택해 주세요.");
        }
        // Trims the text, expands %VARIABLES%, and resolves relative paths, so
        // "%USERPROFILE%\Videos" becomes an absolute folder; GetFullPath throws on malformed
        // paths, and the catch below reports that.
        string safeFolder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(folder.Text.Trim()));
        MonitorOption option = monitor.SelectedItem as MonitorOption;
        if (option == null) {
          throw new InvalidOperationException("녹화할 모니터를 선택해 주세요.");
        }
        // These fields are assigned before the microphone check, so a microphone failure leaves
        // them changed on Settings without calling Save.
        Settings.SaveFolder = safeFolder;
        Settings.MonitorDeviceName = option.DeviceName;
        Settings.Resolution = (string)resolution.SelectedItem;
        Settings.FrameRate = (int)frameRate.SelectedItem;
        Settings.VideoBitrateMbps = ((QualityOption)bitrate.SelectedItem).Mbps;
        if (microphone.IsChecked == true) {
          // Checked only when microphone capture is on; a null endpoint for the selected id,
          // including a placeholder id, stops the save with a message.
          using (AudioEndpointMonitor selectedMic = new AudioEndpointMonitor(1, SelectedMicrophone())) {
            if (selectedMic.GetDefaultEndpoint() == null)
              throw new InvalidOperationException("선택한 마이크가 연결되어 있지 않습니다. 마이크를 연결하거나 목록을 새로고침해 주세요.");
          }
        }
        Settings.CaptureSystemAudio = audio.IsChecked == true;
        Settings.CaptureMicrophone = microphone.IsChecked == true;
        Settings.MicrophoneDeviceId = SelectedMicrophone();
        Settings.MicrophoneVolume = (int)microphoneVolume.Value;
        Settings.CaptureCursor = cursor.IsChecked == true;
        Settings.UseHardwareEncoding = hardware.IsChecked == true;
        Settings.ShowRecordingIndicator = indicator.IsChecked == true;
        Settings.ThemeName = ((ThemeOption)palette.SelectedItem).Key;
        // Setting `DialogResult` to true closes the dialog and tells the Closed handler to keep
        // the previewed theme.
        Settings.Save(); DialogResult = true;
      } catch (Exception exception) {
        App.Log(exception);
        MessageBox.Show(this, exception.Message, "설정을 저장할 수 없습니다", MessageBoxButton.OK,
          MessageBoxImage.Exclamation);
      }
    }

    /// <summary>
    /// ComboBox items display their ToString text, so each option class pairs a stored key or value
    /// with its display label.
    /// </summary>
    private sealed class MonitorOption { public string DeviceName, Label; public override string ToString() { return Label; } }
    /// <summary>
    /// An empty Id stands for the Windows default microphone.
    /// </summary>
    private sealed class MicrophoneOption {
      internal readonly string Id;
      private readonly string name;
      internal MicrophoneOption(string id, string label) { Id = id; name = label; }
      public override string ToString() { return name; }
    }
    /// <summary>
    /// Adapts a raw window handle to the owner interface that the Forms dialog's ShowDialog
    /// expects.
    /// </summary>
    private sealed class NativeOwner : Forms.IWin32Window {
      public IntPtr Handle { get; private set; }
      public NativeOwner(IntPtr handle) { Handle = handle; }
    }
    /// <summary>
    /// Key is what Theme.Apply and Settings.ThemeName receive.
    /// </summary>
    private sealed class ThemeOption { public string Key; private string label; public ThemeOption(string key, string text) { Key = key; label = text; } public override string ToString() { return label; } }
    /// <summary>
    /// Mbps is the number stored into Settings.VideoBitrateMbps.
    /// </summary>
    private sealed class QualityOption { public int Mbps; private string label; public QualityOption(int mbps, string text) { Mbps = mbps; label = text; } public override string ToString() { return label; } }
  }
}
