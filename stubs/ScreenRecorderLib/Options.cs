/*
 * Stand-in for the ScreenRecorderLib screen-capture library: the option classes, recording and
 * audio sources, and enum values that BelsaNor sets. They only carry values; Recorder reads the
 * few it acts on.
 */
using System.Collections.Generic;

namespace ScreenRecorderLib
{
    /// <summary>
    /// ScreenRecorderLib's RecorderStatus also has an Idle value, which this stub leaves out, so
    /// only Recording, Paused and Finishing can be told apart here.
    /// </summary>
    public enum RecorderStatus { Recording, Paused, Finishing }
    public enum RecorderApi { DesktopDuplication }
    public enum RecorderMode { Video }
    public enum StretchMode { Uniform }
    public enum H264BitrateControlMode { UnconstrainedVBR }
    /// <summary>
    /// Values are the H.264 profile_idc written into the SPS.
    /// </summary>
    public enum H264Profile { Main = 77 }
    public enum AudioChannels { Stereo }
    public enum AudioBitrate { bitrate_192kbps }
    public enum LogLevel { Trace, Warn }

    public sealed class ScreenSize
    {
        public ScreenSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public sealed class OutputDimensions
    {
        public ScreenSize CombinedOutputSize { get; set; }
    }

    public sealed class RecordableDisplay
    {
        public string DeviceName { get; set; }
    }

    public sealed class RecordableAudioCaptureDevice
    {
        public string DeviceName { get; set; }
        public string FriendlyName { get; set; }
    }

    public abstract class RecordingSourceBase
    {
    }

    public sealed class DisplayRecordingSource : RecordingSourceBase
    {
        public DisplayRecordingSource(string deviceName)
        {
            DeviceName = deviceName;
        }

        /// <summary>
        /// A new source for the primary screen on every read, so callers may change it freely.
        /// </summary>
        public static DisplayRecordingSource MainMonitor
        {
            get { return new DisplayRecordingSource(System.Windows.Forms.Screen.PrimaryScreen.DeviceName); }
        }

        public string DeviceName { get; set; }
        public RecorderApi RecorderApi { get; set; }
        public bool IsCursorCaptureEnabled { get; set; }
    }

    /// <summary>
    /// ID is generated once per source and kept by the copy constructors, so a copy handed to
    /// SetUpdatedAudioSource finds the source it replaces.
    /// </summary>
    public abstract class AudioSourceBase
    {
        protected AudioSourceBase(string deviceName)
        {
            ID = System.Guid.NewGuid().ToString();
            DeviceName = deviceName;
        }

        protected AudioSourceBase(AudioSourceBase source)
        {
            ID = source.ID;
            DeviceName = source.DeviceName;
            IsAudioCaptureEnabled = source.IsAudioCaptureEnabled;
            Volume = source.Volume;
        }

        public string ID { get; set; }
        public string DeviceName { get; set; }
        public bool IsAudioCaptureEnabled { get; set; }
        public float Volume { get; set; }
    }

    public sealed class LoopbackAudioSource : AudioSourceBase
    {
        public LoopbackAudioSource(string deviceName) : base(deviceName)
        {
        }

        public LoopbackAudioSource(LoopbackAudioSource source) : base(source)
        {
        }
    }

    public sealed class CaptureAudioSource : AudioSourceBase
    {
        public CaptureAudioSource(string deviceName) : base(deviceName)
        {
        }

        public CaptureAudioSource(CaptureAudioSource source) : base(source)
        {
        }
    }

    public sealed class RecorderOptions
    {
        public SourceOptions SourceOptions { get; set; }
        public OutputOptions OutputOptions { get; set; }
        public VideoEncoderOptions VideoEncoderOptions { get; set; }
        public AudioOptions AudioOptions { get; set; }
        public MouseOptions MouseOptions { get; set; }
        public LogOptions LogOptions { get; set; }
    }

    public sealed class SourceOptions
    {
        public List<RecordingSourceBase> RecordingSources { get; set; }
    }

    public sealed class OutputOptions
    {
        public RecorderMode RecorderMode { get; set; }
        public ScreenSize OutputFrameSize { get; set; }
        public StretchMode Stretch { get; set; }
        public bool IsVideoFramePreviewEnabled { get; set; }
    }

    public sealed class H264VideoEncoder
    {
        public H264BitrateControlMode BitrateMode { get; set; }
        public H264Profile EncoderProfile { get; set; }
    }

    public sealed class VideoEncoderOptions
    {
        public H264VideoEncoder Encoder { get; set; }
        public int Bitrate { get; set; }
        public int Framerate { get; set; }
        public bool IsHardwareEncodingEnabled { get; set; }
        public bool IsFragmentedMp4Enabled { get; set; }
        public bool IsMp4FastStartEnabled { get; set; }
        public bool IsFixedFramerate { get; set; }
        public bool IsThrottlingDisabled { get; set; }
        public bool IsLowLatencyEnabled { get; set; }
    }

    public sealed class AudioOptions
    {
        public bool IsAudioEnabled { get; set; }
        public AudioChannels Channels { get; set; }
        public AudioBitrate Bitrate { get; set; }
        public List<AudioSourceBase> AudioSources { get; set; }
    }

    public sealed class MouseOptions
    {
        public bool IsMousePointerEnabled { get; set; }
        public bool IsMouseClicksDetected { get; set; }
    }

    public sealed class LogOptions
    {
        public bool IsLogEnabled { get; set; }
        public string LogFilePath { get; set; }
        public LogLevel LogSeverityLevel { get; set; }
    }
}
