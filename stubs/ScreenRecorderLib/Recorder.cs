/*
 * Stand-in for the ScreenRecorderLib screen-capture library, which the registry here does not
 * serve. It captures no pixels and has no hardware encoder: Record writes an MP4 that holds the
 * H.264 parameter sets for the chosen profile, size and frame rate but no frames, and audio packets
 * only list the sources whose capture is enabled. Every event is raised in order from the
 * recorder's own thread, as the native library's are.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using NAudio.CoreAudioApi;
using Forms = System.Windows.Forms;

namespace ScreenRecorderLib
{
    public sealed class Recorder : IDisposable
    {
        private const int AudioPacketInterval = 100;
        private readonly RecorderOptions _options;
        /// <summary>
        /// Guards the audio source list, which Apply changes from the caller's thread while the
        /// packet events read it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Drained by the event thread; every state change and event runs there, so the fields
        /// below are only touched by that thread.
        /// </summary>
        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        private Timer _audioTimer;
        private string _path;
        private bool _recording;
        private bool _paused;

        private Recorder(RecorderOptions options)
        {
            _options = options;
            Thread thread = new Thread(delegate() { foreach (Action action in _events.GetConsumingEnumerable()) action(); });
            thread.Name = "ScreenRecorderLib events";
            thread.IsBackground = true;
            thread.Start();
        }

        public event EventHandler<RecordingStatusEventArgs> OnStatusChanged;
        public event EventHandler<RecordingCompleteEventArgs> OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs> OnRecordingFailed;
        public event EventHandler<AudioDataRecordedEventArgs> OnAudioPacketRecorded;

        public static Recorder CreateRecorder(RecorderOptions options)
        {
            return new Recorder(options);
        }

        public static List<RecordableDisplay> GetDisplays()
        {
            List<RecordableDisplay> displays = new List<RecordableDisplay>();
            foreach (Forms.Screen screen in Forms.Screen.AllScreens) displays.Add(new RecordableDisplay { DeviceName = screen.DeviceName });
            return displays;
        }

        /// <summary>
        /// The union of the bounds of the screens that the display sources name. A source whose
        /// screen is gone adds nothing, so with none left the size is 0 by 0.
        /// </summary>
        public static OutputDimensions GetOutputDimensionsForRecordingSources(IEnumerable<RecordingSourceBase> sources)
        {
            Rectangle bounds = Rectangle.Empty;
            foreach (RecordingSourceBase source in sources)
            {
                DisplayRecordingSource display = source as DisplayRecordingSource;
                if (display == null) continue;
                foreach (Forms.Screen screen in Forms.Screen.AllScreens)
                    if (string.Equals(screen.DeviceName, display.DeviceName, StringComparison.OrdinalIgnoreCase))
                        bounds = bounds.IsEmpty ? screen.Bounds : Rectangle.Union(bounds, screen.Bounds);
            }
            return new OutputDimensions { CombinedOutputSize = new ScreenSize(bounds.Width, bounds.Height) };
        }

        /// <summary>
        /// The active capture endpoints, with the endpoint id as DeviceName.
        /// </summary>
        public static List<RecordableAudioCaptureDevice> GetSystemAudioCaptureDevices()
        {
            List<RecordableAudioCaptureDevice> devices = new List<RecordableAudioCaptureDevice>();
            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
                foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                    devices.Add(new RecordableAudioCaptureDevice { DeviceName = device.ID, FriendlyName = device.FriendlyName });
            return devices;
        }

        /// <summary>
        /// Returns at once. On the event thread a hardware request fails before anything is
        /// written; otherwise the file is written and Recording is raised, or the write error is
        /// raised as a failure.
        /// </summary>
        public void Record(string path)
        {
            Raise(delegate
            {
                if (_options.VideoEncoderOptions.IsHardwareEncodingEnabled)
                {
                    RaiseFailed("No hardware H.264 encoder is available.");
                    return;
                }
                try
                {
                    Mp4File.Write(path, _options);
                }
                catch (Exception ex)
                {
                    RaiseFailed(ex.Message);
                    return;
                }
                _path = path;
                _recording = true;
                RaiseStatus(RecorderStatus.Recording);
                if (_options.AudioOptions != null && _options.AudioOptions.IsAudioEnabled)
                    _audioTimer = new Timer(delegate { Raise(RaiseAudioPacket); }, null, AudioPacketInterval, AudioPacketInterval);
            });
        }

        public void Pause()
        {
            Raise(delegate
            {
                if (!_recording || _paused) return;
                _paused = true;
                RaiseStatus(RecorderStatus.Paused);
            });
        }

        public void Resume()
        {
            Raise(delegate
            {
                if (!_recording || !_paused) return;
                _paused = false;
                RaiseStatus(RecorderStatus.Recording);
            });
        }

        public void Stop()
        {
            Raise(delegate
            {
                if (!_recording) return;
                _recording = false;
                StopAudioTimer();
                RaiseStatus(RecorderStatus.Finishing);
                EventHandler<RecordingCompleteEventArgs> handler = OnRecordingComplete;
                if (handler != null) handler(this, new RecordingCompleteEventArgs { FilePath = _path });
            });
        }

        public DynamicOptionsBuilder GetDynamicOptionsBuilder()
        {
            return new DynamicOptionsBuilder(this);
        }

        /// <summary>
        /// Events already queued are still raised; nothing is queued after this.
        /// </summary>
        public void Dispose()
        {
            Raise(StopAudioTimer);
            _events.CompleteAdding();
        }

        /// <summary>
        /// Replaces each configured source that has the same ID as an updated one, and returns
        /// false at the first updated source that matches none.
        /// </summary>
        internal bool UpdateAudioSources(List<AudioSourceBase> updated)
        {
            lock (_gate)
            {
                List<AudioSourceBase> sources = _options.AudioOptions.AudioSources;
                foreach (AudioSourceBase source in updated)
                {
                    int index = sources.FindIndex(delegate(AudioSourceBase existing) { return existing.ID == source.ID; });
                    if (index < 0) return false;
                    sources[index] = source;
                }
                return true;
            }
        }

        private void Raise(Action action)
        {
            try { if (!_events.IsAddingCompleted) _events.Add(action); }
            catch (InvalidOperationException) { }
        }

        private void RaiseStatus(RecorderStatus status)
        {
            EventHandler<RecordingStatusEventArgs> handler = OnStatusChanged;
            if (handler != null) handler(this, new RecordingStatusEventArgs { Status = status });
        }

        private void RaiseFailed(string error)
        {
            EventHandler<RecordingFailedEventArgs> handler = OnRecordingFailed;
            if (handler != null) handler(this, new RecordingFailedEventArgs { Error = error });
        }

        /// <summary>
        /// Sent while recording and not paused, listing every source whose capture is enabled;
        /// with none enabled the list is empty.
        /// </summary>
        private void RaiseAudioPacket()
        {
            if (!_recording || _paused) return;
            List<AudioPacketSource> sources = new List<AudioPacketSource>();
            lock (_gate)
            {
                foreach (AudioSourceBase source in _options.AudioOptions.AudioSources)
                    if (source.IsAudioCaptureEnabled) sources.Add(new AudioPacketSource { Id = source.ID });
            }
            EventHandler<AudioDataRecordedEventArgs> handler = OnAudioPacketRecorded;
            if (handler != null) handler(this, new AudioDataRecordedEventArgs { AudioData = new AudioData { Sources = sources } });
        }

        private void StopAudioTimer()
        {
            if (_audioTimer == null) return;
            _audioTimer.Dispose();
            _audioTimer = null;
        }
    }

    public sealed class DynamicOptionsBuilder
    {
        private readonly Recorder _recorder;
        private readonly List<AudioSourceBase> _audioSources = new List<AudioSourceBase>();

        internal DynamicOptionsBuilder(Recorder recorder)
        {
            _recorder = recorder;
        }

        public DynamicOptionsBuilder SetUpdatedAudioSource(AudioSourceBase source)
        {
            _audioSources.Add(source);
            return this;
        }

        public bool Apply()
        {
            return _recorder.UpdateAudioSources(_audioSources);
        }
    }

    public sealed class RecordingStatusEventArgs : EventArgs
    {
        public RecorderStatus Status { get; set; }
    }

    public sealed class RecordingCompleteEventArgs : EventArgs
    {
        public string FilePath { get; set; }
    }

    public sealed class RecordingFailedEventArgs : EventArgs
    {
        public string Error { get; set; }
    }

    public sealed class AudioDataRecordedEventArgs : EventArgs
    {
        public AudioData AudioData { get; set; }
    }

    public sealed class AudioData
    {
        public List<AudioPacketSource> Sources { get; set; }
    }

    public sealed class AudioPacketSource
    {
        public string Id { get; set; }
    }
}
