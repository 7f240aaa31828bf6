/*
 * The user's recording choices, kept as XML in settings.xml beside the recorder's logs. A new
 * instance holds the defaults that the windows mark as standard. Nothing here touches WPF, so the
 * tests load it under Mono.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace BelsaNor {
  public sealed class RecorderSettings {
    public RecorderSettings() {
      SaveFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
      MonitorDeviceName = "";
      Resolution = "1080p";
      FrameRate = 30;
      VideoBitrateMbps = 6;
      CaptureSystemAudio = true;
      MicrophoneDeviceId = "";
      MicrophoneVolume = 100;
      CaptureCursor = true;
      UseHardwareEncoding = true;
      ShowRecordingIndicator = true;
      ThemeName = "White";
    }

    public string SaveFolder { get; set; }
    /// <summary>
    /// Empty for the main monitor.
    /// </summary>
    public string MonitorDeviceName { get; set; }
    /// <summary>
    /// "720p", "1080p" or "원본" for the native size.
    /// </summary>
    public string Resolution { get; set; }
    public int FrameRate { get; set; }
    public int VideoBitrateMbps { get; set; }
    public bool CaptureSystemAudio { get; set; }
    public bool CaptureMicrophone { get; set; }
    /// <summary>
    /// Empty for the Windows default microphone.
    /// </summary>
    public string MicrophoneDeviceId { get; set; }
    /// <summary>
    /// 0 to 100 percent.
    /// </summary>
    public int MicrophoneVolume { get; set; }
    public bool CaptureCursor { get; set; }
    public bool UseHardwareEncoding { get; set; }
    public bool ShowRecordingIndicator { get; set; }
    public string ThemeName { get; set; }

    private static string FilePath {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7DaysRecorder", "settings.xml"); }
    }

    /// <summary>
    /// Returns the defaults when the file is missing or cannot be read as settings.
    /// </summary>
    public static RecorderSettings Load() {
      try {
        using (FileStream stream = File.OpenRead(FilePath))
          return (RecorderSettings)new XmlSerializer(typeof(RecorderSettings)).Deserialize(stream);
      } catch (Exception) {
        return new RecorderSettings();
      }
    }

    /// <summary>
    /// Creates the folder as needed and throws on failure; both callers catch and report it.
    /// </summary>
    public void Save() {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
      using (FileStream stream = File.Create(FilePath))
        new XmlSerializer(typeof(RecorderSettings)).Serialize(stream, this);
    }

    public RecorderSettings Copy() {
      return (RecorderSettings)MemberwiseClone();
    }
  }
}
