/*
 * Runs screen recording sessions on one dedicated worker thread. Public calls update shared state
 * under a lock and queue delegates that the worker runs in order, and recorder callbacks and
 * timers feed the same queue. Each Start increments a session counter, and every queued action
 * checks that counter and the current recorder instance, so work left over from an abandoned or
 * replaced recorder returns early. A hardware-encoder error before any frame is recorded triggers
 * one retry with software encoding. While recording, timers check free disk space and audio
 * endpoints, and every outcome returns the service to Idle and posts notifications to the
 * dispatcher captured at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using ScreenRecorderLib;

namespace BelsaNor
{
    /// <summary>
    /// Sealed so that Dispose needs no virtual pattern. All recorder, timer and audio-source fields
    /// are changed from delegates running on the worker thread, while the lock protects the values
    /// that the public getters read from other threads.
    /// </summary>
    public sealed class RecorderService : IDisposable
    {
        /// <summary>
        /// Passes no provider, so every session that captures system audio creates its own
        /// AudioEndpointMonitor and disposes it when the recorder is released.
        /// </summary>
        public RecorderService() : this(null)
        {
        }

        /// <summary>
        /// 512 MiB, which is 536,870,912 bytes, must be free on the target drive before a start
        /// attempt goes ahead.
        /// </summary>
        private const long MinimumStartSpace = 512L * 1024 * 1024;
        /// <summary>
        /// 256 MiB is the lower limit checked every 5 seconds while recording. Dropping below it
        /// stops the session. CheckFreeSpace picks its message by comparing the limit it receives
        /// with MinimumStartSpace.
        /// </summary>
        private const long MinimumContinueSpace = 256L * 1024 * 1024;
        private readonly object _gate = new object();
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// FIFO of actions drained by _worker. After CompleteAdding, Queue drops new actions
        /// silently, so nothing runs after disposal has finished.
        /// </summary>
        private readonly BlockingCollection<Action> _commands = new BlockingCollection<Action>();
        private readonly Thread _worker;
        /// <summary>
        /// Runs only while the recorder reports Recording. Pause, Finishing, Stop and every failure
        /// path stop it, so Elapsed excludes paused time.
        /// </summary>
        private readonly Stopwatch _elapsed = new Stopwatch();
        private Recorder _recorder;
        private RecorderSettings _settings;
        private RecorderState _state;
        private string _outputPath;
        private string _logPath;
        private string _pendingFailure;
        /// <summary>
        /// Incremented by each Start. Delegates and recorder callbacks capture the value at
        /// creation and compare it on the worker, so a late callback from an earlier session
        /// changes nothing.
        /// </summary>
        private int _session;
        private bool _everRecording;
        /// <summary>
        /// Set at Start when hardware encoding is off, and set again by RetryWithSoftware. Either
        /// way it limits a session to at most one software retry.
        /// </summary>
        private bool _fallbackAttempted;
        private bool _stopRequested;
        private bool _disposeRequested;
        private Timer _diskTimer;
        /// <summary>
        /// 0 or 1 flag swapped with Interlocked, so at most one disk check waits in the queue even
        /// if the timer fires faster than the worker drains it.
        /// </summary>
        private int _diskCheckQueued;
        /// <summary>
        /// Open handle to an exclusive ".lock" file created with DeleteOnClose. It stays open while
        /// the session runs, so a second reservation of the same name fails, and closing it removes
        /// the file.
        /// </summary>
        private FileStream _pathReservation;
        /// <summary>
        /// Kept separate from _endpointProvider because an injected provider outlives sessions.
        /// StopAudioMonitoring only unsubscribes from it, and it is disposed only when disposal
        /// completes.
        /// </summary>
        private readonly IAudioEndpointProvider _injectedEndpointProvider;
        private IAudioEndpointProvider _endpointProvider;
        private AudioEndpointSnapshot _initialAudioEndpoint;
        private AudioEndpointRecovery _audioRecovery;
        private LoopbackAudioSource _loopbackSource;
        private CaptureAudioSource _microphoneSource;
        private IAudioEndpointProvider _microphoneProvider;
        private AudioEndpointSnapshot _initialMicrophone;
        private AudioEndpointRecovery _microphoneRecovery;
        /// <summary>
        /// Monotonic millisecond timestamps written by the audio packet callback on the library's
        /// thread and read by the audio poll. Interlocked is used on both sides because the two
        /// threads differ.
        /// </summary>
        private long _lastMicrophoneActive;
        private long _lastMicrophoneAbsent;
        private AudioConnectionState _microphoneState;
        private string _microphoneStatus = "마이크 끔";
        private Timer _audioTimer;
        private int _audioPollQueued;
        /// <summary>
        /// Set by endpoint Changed notifications, so the next poll reads endpoints at once instead
        /// of waiting for its 1-second interval.
        /// </summary>
        private int _audioRefreshRequested;
        private long _lastAudioEndpointPoll;
        private long _lastAudioSourceActive;
        private long _lastAudioSourceAbsent;
        private AudioConnectionState _audioState;
        private string _audioStatus = "시스템 소리 끔";

        /// <summary>
        /// Must be constructed on the thread whose dispatcher should raise the events, because
        /// Dispatcher.CurrentDispatcher binds to the calling thread. The worker is a background
        /// thread, so it never keeps the process alive, and it starts immediately to wait on the
        /// queue.
        /// </summary>
        internal RecorderService(IAudioEndpointProvider endpointProvider)
        {
            _injectedEndpointProvider = endpointProvider;
            _dispatcher = Dispatcher.CurrentDispatcher;
            _worker = new Thread(WorkerLoop);
            _worker.Name = "BelsaNor recording worker";
            _worker.IsBackground = true;
            _worker.SetApartmentState(ApartmentState.MTA);
            _worker.Start();
        }

        /// <summary>
        /// Every event is raised asynchronously through Post on the captured dispatcher, never on
        /// the worker or library threads.
        /// </summary>
        public event Action StateChanged;
        public event Action<string> Completed;
        public event Action StartCancelled;
        public event Action<string> Failed;
        public event Action<string> AudioStatusChanged;
        public event Action<string> MicrophoneStatusChanged;

        public RecorderState State
        {
            get
            {
                lock (_gate)
                {
                    return _state;
                }
            }
        }

        public string OutputPath
        {
            get
            {
                lock (_gate)
                {
                    return _outputPath;
                }
            }
        }

        /// <summary>
        /// Stopwatch is not thread-safe and the worker starts and stops it, so the read also takes
        /// the lock.
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                lock (_gate)
                {
                    return _elapsed.Elapsed;
                }
            }
        }


        public AudioConnectionState AudioState
        {
            get
            {
                lock (_gate)
                {
                    return _audioState;
                }
            }
        }

        public string AudioStatus
        {
            get
            {
                lock (_gate)
                {
                    return _audioStatus;
                }
            }
        }

        public AudioConnectionState MicrophoneState
        {
            get
            {
                lock (_gate)
                {
                    return _microphoneState;
                }
            }
        }

        public string MicrophoneStatus
        {
            get
            {
                lock (_gate)
                {
                    return _microphoneStatus;
                }
            }
        }

        /// <summary>
        /// Ignored unless Idle, so a second Start while Starting or Recording returns quietly. The
        /// settings are copied, so later edits by the caller do not affect the running session.
        /// Throws once Dispose has been requested.
        /// </summary>
        public void Start(RecorderSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            int session;
            lock (_gate)
            {
                if (_disposeRequested) throw new ObjectDisposedException("RecorderService");
                if (_state != RecorderState.Idle) return;
                _settings = settings.Copy();
                _state = RecorderState.Starting;
                _outputPath = null;
                _elapsed.Reset();
                _stopRequested = false;
                _everRecording = false;
                // With hardware encoding off there is nothing to fall back to, so the fallback is
                // marked as already used.
                _fallbackAttempted = !_settings.UseHardwareEncoding;
                _pendingFailure = null;
                _logPath = null;
                session = ++_session;
            }
            // Listeners see Starting before the worker begins, because creating the options and
            // opening the file can take time.
            NotifyStateChanged();
            Queue(delegate { StartCore(session, _settings.UseHardwareEncoding); });
        }

        /// <summary>
        /// Changes no state itself. The state becomes Paused only when the recorder reports Paused
        /// and HandleStatus maps it, and the check runs on the worker against the live state.
        /// </summary>
        public void Pause()
        {
            int session;
            lock (_gate) { session = _session; }
            Queue(delegate
            {
                if (session == _session && _recorder != null && State == RecorderState.Recording) _recorder.Pause();
            });
        }

        public void Resume()
        {
            int session;
            lock (_gate) { session = _session; }
            Queue(delegate
            {
                if (session == _session && _recorder != null && State == RecorderState.Paused) _recorder.Resume();
            });
        }

        /// <summary>
        /// Moves straight to Finalizing and stops the clock, so the UI reacts at once. A repeated
        /// call or a call while Idle does nothing. On the worker, an existing recorder is told to
        /// stop and later ends in HandleComplete, and a start without a recorder yet is cancelled
        /// directly.
        /// </summary>
        public void Stop()
        {
            int session;
            lock (_gate)
            {
                if (_state == RecorderState.Idle || _state == RecorderState.Finalizing) return;
                _stopRequested = true;
                _elapsed.Stop();
                _state = RecorderState.Finalizing;
                session = _session;
            }
            NotifyStateChanged();
            Queue(delegate
            {
                if (session != _session) return;
                if (_recorder != null) _recorder.Stop();
                else FinishCancelledStart(session);
            });
        }

        /// <summary>
        /// Runs on the worker, both for the first attempt and for the software retry. The stop flag
        /// is checked before any work, after the options are built and just before Record, so a
        /// Stop during start-up ends as a cancellation instead of an empty recording.
        /// </summary>
        private void StartCore(int session, bool hardware)
        {
            if (session != _session) return;
            if (IsStopRequested())
            {
                FinishCancelledStart(session);
                return;
            }

            try
            {
                // Relative save folders resolve against the process's current directory.
                // CreateDirectory does nothing if the folder exists.
                string folder = Path.GetFullPath(_settings.SaveFolder);
                Directory.CreateDirectory(folder);
                CheckFreeSpace(folder, MinimumStartSpace);
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7DaysRecorder", "logs");
                Directory.CreateDirectory(logFolder);
                // Each attempt gets a new log file named with millisecond local time, so a
                // software retry writes to a separate log from the failed hardware attempt.
                _logPath = Path.Combine(logFolder, "recording-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".log");
                AppendServiceLog("Starting capture with " + (hardware ? "hardware" : "software") + " encoding.");

                RecorderOptions options = CreateOptions(hardware);
                if (IsStopRequested())
                {
                    ReleaseRecorder();
                    FinishCancelledStart(session);
                    return;
                }
                // Software attempts add a "software" suffix to the file name. The reservation
                // opened here stays held in _pathReservation until ReleaseRecorder.
                string outputPath = ReserveOutputPath(folder, hardware ? null : "software");
                lock (_gate) { _outputPath = outputPath; }
                Recorder recorder = Recorder.CreateRecorder(options);
                // Stored before any handler is attached, so the reference checks in the handlers
                // match this instance from the first callback.
                _recorder = recorder;
                // Library callbacks only copy their arguments and queue the work. Status,
                // completion and failure are therefore handled on the worker in order with user
                // commands.
                recorder.OnStatusChanged += delegate(object sender, RecordingStatusEventArgs args)
                {
                    RecorderStatus status = args.Status;
                    Queue(delegate { HandleStatus(recorder, session, status); });
                };
                recorder.OnRecordingComplete += delegate(object sender, RecordingCompleteEventArgs args)
                {
                    string completedPath = args.FilePath;
                    Queue(delegate { HandleComplete(recorder, session, completedPath); });
                };
                recorder.OnRecordingFailed += delegate(object sender, RecordingFailedEventArgs args)
                {
                    string error = args.Error;
                    Queue(delegate { HandleNativeFailure(recorder, session, error); });
                };
                if (_loopbackSource != null || _microphoneSource != null)
                {
                    string sourceId = _loopbackSource == null ? null : _loopbackSource.ID;
                    string microphoneId = _microphoneSource == null ? null : _microphoneSource.ID;
                    // This handler runs directly on the library's callback thread, not through the
                    // queue. It only records timestamps: each packet refreshes either the active
                    // or the absent timestamp for each source. For example, a packet listing only
                    // the microphone's id updates _lastMicrophoneActive and
                    // _lastAudioSourceAbsent.
                    recorder.OnAudioPacketRecorded += delegate(object sender, AudioDataRecordedEventArgs args)
                    {
                        if (!object.ReferenceEquals(recorder, _recorder) || session != _session) return;
                        bool systemFound = false;
                        bool microphoneFound = false;
                        if (args.AudioData != null && args.AudioData.Sources != null)
                            foreach (AudioPacketSource source in args.AudioData.Sources)
                            {
                                if (source.Id == sourceId) systemFound = true;
                                if (source.Id == microphoneId) microphoneFound = true;
                            }
                        if (systemFound) Interlocked.Exchange(ref _lastAudioSourceActive, MonotonicMilliseconds());
                        else Interlocked.Exchange(ref _lastAudioSourceAbsent, MonotonicMilliseconds());
                        if (microphoneFound) Interlocked.Exchange(ref _lastMicrophoneActive, MonotonicMilliseconds());
                        else Interlocked.Exchange(ref _lastMicrophoneAbsent, MonotonicMilliseconds());
                    };
                }
                // Last cancellation point before the file is written. The recorder is disposed, a
                // zero-length output is deleted and the start is reported as cancelled.
                if (IsStopRequested())
                {
                    ReleaseRecorder();
                    DeleteEmptyFile(outputPath);
                    FinishCancelledStart(session);
                    return;
                }
                recorder.Record(outputPath);
                // Monitoring starts only after Record, because the recovery callbacks apply
                // changes through _recorder.
                StartAudioMonitoring();
                // First disk check after 5 seconds, then every 5 seconds. RetryWithSoftware and
                // every ending path dispose the timer.
                if (_diskTimer == null)
                    _diskTimer = new Timer(QueueDiskCheck, null, 5000, 5000);
            }
            catch (Exception ex)
            {
                // Any start-up exception with hardware on, including a missing monitor or audio
                // device, leads to one software retry if CanFallback allows it. Otherwise the
                // session fails. Recorders and audio sources created before the throw are released
                // by either path.
                if (hardware && CanFallback()) RetryWithSoftware(session, ex.Message);
                else FinishFailed(ex.Message);
            }
        }

        /// <summary>
        /// Also creates the audio endpoint providers and audio sources as side effects. These are
        /// stored in fields that StopAudioMonitoring clears later, so a throw partway through still
        /// gets cleaned up through ReleaseRecorder.
        /// </summary>
        private RecorderOptions CreateOptions(bool hardware)
        {
            System.Collections.Generic.List<RecordableDisplay> displays = Recorder.GetDisplays();
            if (displays == null || displays.Count == 0) throw new InvalidOperationException("녹화할 모니터를 찾지 못했습니다. 모니터 연결을 확인해 주세요.");
            DisplayRecordingSource source = null;
            // An empty or blank monitor name selects the main monitor. Otherwise the device name
            // must match a connected display, ignoring case, or the start fails with the "monitor
            // not connected" message.
            if (string.IsNullOrWhiteSpace(_settings.MonitorDeviceName))
            {
                source = DisplayRecordingSource.MainMonitor;
            }
            else
            {
                foreach (RecordableDisplay display in displays)
                {
                    if (string.Equals(display.DeviceName, _settings.MonitorDeviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        source = new DisplayRecordingSource(display.DeviceName);
                        break;
                    }
                }
            }
            if (source == null) throw new InvalidOperationException("선택한 모니터가 연결되어 있지 않습니다. 설정에서 모니터를 다시 선택해 주세요.");
            source.RecorderApi = RecorderApi.DesktopDuplication;
            source.IsCursorCaptureEnabled = _settings.CaptureCursor;
            var sources = new System.Collections.Generic.List<RecordingSourceBase> { source };
            ScreenSize size = Recorder.GetOutputDimensionsForRecordingSources(sources).CombinedOutputSize;
            // Rejects sizes under 2 pixels, infinite or NaN, because the scaling below divides by
            // these values and needs at least one even pixel per side.
            if (size == null || size.Width < 2 || size.Height < 2 || double.IsInfinity(size.Width) || double.IsInfinity(size.Height) || double.IsNaN(size.Width) || double.IsNaN(size.Height)) throw new InvalidOperationException("선택한 모니터의 화면 크기를 읽지 못했습니다. 모니터 연결을 확인해 주세요.");

            double scale = 1;
            // Scales to fit inside the target box with the aspect ratio kept. For example, a
            // 1280x1024 display with "720p" gives min(1280/1280, 720/1024) = 0.703125, which
            // produces 900x720.
            if (_settings.Resolution == "720p") scale = Math.Min(1280.0 / size.Width, 720.0 / size.Height);
            else if (_settings.Resolution == "1080p") scale = Math.Min(1920.0 / size.Width, 1080.0 / size.Height);
            // Never upscales. A 1024x768 display with "1080p" computes 1.40625, which is clamped
            // to 1. Any other Resolution value keeps the native size.
            scale = Math.Min(1, scale);
            // Truncates to an even number of pixels with at least 2, so an odd width such as 1365
            // becomes 1364.
            int width = Math.Max(2, ((int)(size.Width * scale) / 2) * 2);
            int height = Math.Max(2, ((int)(size.Height * scale) / 2) * 2);

            AudioOptions audio = new AudioOptions
            {
                IsAudioEnabled = _settings.CaptureSystemAudio || _settings.CaptureMicrophone,
                Channels = AudioChannels.Stereo,
                Bitrate = AudioBitrate.bitrate_192kbps,
                AudioSources = new System.Collections.Generic.List<AudioSourceBase>()
            };
            if (_settings.CaptureSystemAudio)
            {
                // Reuses the injected provider when one was given, or else creates a new monitor
                // for this session. Its Changed event triggers an immediate audio poll.
                _endpointProvider = _injectedEndpointProvider ?? new AudioEndpointMonitor();
                _endpointProvider.Changed += OnAudioEndpointChanged;
                _initialAudioEndpoint = _endpointProvider.GetDefaultEndpoint();
                // Without a default output endpoint the attempt fails, or retries with software
                // encoding when hardware encoding is still allowed.
                if (_initialAudioEndpoint == null) throw new InvalidOperationException("시스템 소리를 녹음할 스피커 또는 헤드폰을 찾지 못했습니다.");
                _loopbackSource = new LoopbackAudioSource(string.Empty)
                {
                    IsAudioCaptureEnabled = true,
                    Volume = 1
                };
                audio.AudioSources.Add(_loopbackSource);
            }
            if (_settings.CaptureMicrophone)
            {
                _microphoneProvider = new AudioEndpointMonitor(1, _settings.MicrophoneDeviceId);
                _microphoneProvider.Changed += OnAudioEndpointChanged;
                _initialMicrophone = _microphoneProvider.GetDefaultEndpoint();
                if (_initialMicrophone == null) throw new InvalidOperationException("사용할 마이크를 찾지 못했습니다. 마이크를 연결하거나 설정에서 다른 마이크를 선택해 주세요.");
                // Microphone volume is a percentage divided by 100, so 80 becomes 0.8.
                _microphoneSource = new CaptureAudioSource(_settings.MicrophoneDeviceId)
                {
                    IsAudioCaptureEnabled = true,
                    Volume = _settings.MicrophoneVolume / 100f
                };
                audio.AudioSources.Add(_microphoneSource);
            }
            // Bitrate is megabits times 1,000,000, so 8 becomes 8,000,000. The library writes to
            // _logPath, the same file AppendServiceLog appends to, at Trace level only when
            // BELSANOR_DIAGNOSTICS is exactly "1" and at Warn otherwise.
            return new RecorderOptions
            {
                SourceOptions = new SourceOptions { RecordingSources = sources },
                OutputOptions = new OutputOptions
                {
                    RecorderMode = RecorderMode.Video,
                    OutputFrameSize = new ScreenSize(width, height),
                    Stretch = StretchMode.Uniform,
                    IsVideoFramePreviewEnabled = false
                },
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.UnconstrainedVBR, EncoderProfile = H264Profile.Main },
                    Bitrate = _settings.VideoBitrateMbps * 1000000,
                    Framerate = _settings.FrameRate,
                    IsHardwareEncodingEnabled = hardware,
                    IsFragmentedMp4Enabled = true,
                    IsMp4FastStartEnabled = false,
                    IsFixedFramerate = true,
                    IsThrottlingDisabled = false,
                    IsLowLatencyEnabled = false
                },
                AudioOptions = audio,
                MouseOptions = new MouseOptions { IsMousePointerEnabled = _settings.CaptureCursor, IsMouseClicksDetected = false },
                LogOptions = new LogOptions { IsLogEnabled = true, LogFilePath = _logPath, LogSeverityLevel = Environment.GetEnvironmentVariable("BELSANOR_DIAGNOSTICS") == "1" ? LogLevel.Trace : LogLevel.Warn }
            };
        }

        /// <summary>
        /// Maps library statuses onto RecorderState. The first Recording status sets
        /// _everRecording, which rules out the software fallback from then on. If a stop is already
        /// pending, the state stays Finalizing and the clock is not restarted. Statuses not listed
        /// change nothing and send no notification.
        /// </summary>
        private void HandleStatus(Recorder recorder, int session, RecorderStatus status)
        {
            if (!object.ReferenceEquals(recorder, _recorder) || session != _session) return;
            lock (_gate)
            {
                if (status == RecorderStatus.Recording)
                {
                    _everRecording = true;
                    if (_stopRequested) return;
                    _elapsed.Start();
                    _state = RecorderState.Recording;
                }
                else if (status == RecorderStatus.Paused)
                {
                    _elapsed.Stop();
                    if (!_stopRequested) _state = RecorderState.Paused;
                }
                else if (status == RecorderStatus.Finishing)
                {
                    _elapsed.Stop();
                    _state = RecorderState.Finalizing;
                }
                else return;
            }
            NotifyStateChanged();
        }

        /// <summary>
        /// Releases the recorder, which also closes the path reservation, before checking the file.
        /// An empty path from the library falls back to the reserved OutputPath. A missing or
        /// zero-length result becomes a failure. A metadata normalization error is only logged and
        /// does not fail the session.
        /// </summary>
        private void HandleComplete(Recorder recorder, int session, string path)
        {
            if (!object.ReferenceEquals(recorder, _recorder) || session != _session) return;
            ReleaseRecorder();
            StopDiskTimer();
            string result = string.IsNullOrWhiteSpace(path) ? OutputPath : path;
            try
            {
                if (string.IsNullOrWhiteSpace(result) || !File.Exists(result) || new FileInfo(result).Length == 0) throw new IOException("저장된 녹화 파일을 확인할 수 없습니다.");
            }
            catch (IOException ex)
            {
                FinishFailed(ex.Message);
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                FinishFailed(ex.Message);
                return;
            }
            try { ColorMetadataNormalizer.Normalize(result); }
            catch (Exception ex) { AppendServiceLog("Video color metadata normalization: " + ex.Message); }
            string error;
            lock (_gate)
            {
                _elapsed.Stop();
                // A non-empty path reported by the library replaces the reserved one, so the event
                // reports where the file actually is.
                if (!string.IsNullOrWhiteSpace(path)) _outputPath = path;
                result = _outputPath;
                error = _pendingFailure;
                _state = RecorderState.Idle;
            }
            NotifyStateChanged();
            // A failure recorded earlier by the disk check turns a normal completion into a Failed
            // event that also names the saved file.
            if (error == null) Post(delegate { if (Completed != null) Completed(result); });
            else NotifyFailed(error + "\n저장된 파일: " + result);
            CompleteDisposalIfRequested();
        }

        /// <summary>
        /// Uses the same fallback rule as start-up exceptions. After frames have been recorded, a
        /// native failure always ends the session.
        /// </summary>
        private void HandleNativeFailure(Recorder recorder, int session, string error)
        {
            if (!object.ReferenceEquals(recorder, _recorder) || session != _session) return;
            if (CanFallback()) RetryWithSoftware(session, error);
            else FinishFailed(error);
        }

        /// <summary>
        /// Allows a retry only once per session, only before any Recording status, and never while
        /// stopping or disposing. For example, a GPU encoder error after the first frames fails
        /// directly, with the GPU hint in the message.
        /// </summary>
        private bool CanFallback()
        {
            lock (_gate)
            {
                return !_fallbackAttempted && !_everRecording && !_stopRequested && !_disposeRequested;
            }
        }

        /// <summary>
        /// Marks the attempt first, so that a second failure reaches FinishFailed. The hardware
        /// recorder, the disk timer and the reservation are released, and the output is deleted
        /// only if it is zero-length. StartCore then runs again synchronously on the worker with
        /// the same session. OutputPath still holds the hardware file name at this point, because
        /// StartCore replaces it only after reserving a new one.
        /// </summary>
        private void RetryWithSoftware(int session, string reason)
        {
            _fallbackAttempted = true;
            AppendServiceLog("Hardware initialization failed; retrying software encoder. " + reason);
            ReleaseRecorder();
            StopDiskTimer();
            DeleteEmptyFile(OutputPath);
            StartCore(session, false);
        }

        /// <summary>
        /// Also handles any exception that escapes a queued action in WorkerLoop. A zero-length
        /// output is deleted and a non-empty one is kept and named in the message. If checking the
        /// file throws, the path is appended instead. The GPU hint is added only if the session
        /// reached Recording on the hardware encoder, not on its software retry. The microphone
        /// permission hint is added whenever microphone capture was requested.
        /// </summary>
        private void FinishFailed(string error)
        {
            ReleaseRecorder();
            StopDiskTimer();
            string outputPath;
            bool everRecording;
            bool hardware;
            lock (_gate)
            {
                _elapsed.Stop();
                outputPath = _outputPath;
                everRecording = _everRecording;
                hardware = _settings != null && _settings.UseHardwareEncoding && !_fallbackAttempted;
                _state = RecorderState.Idle;
            }
            AppendServiceLog(error);
            string message = "녹화를 완료하지 못했습니다.\n" + error;
            try
            {
                if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
                {
                    if (new FileInfo(outputPath).Length == 0) DeleteEmptyFile(outputPath);
                    else message += "\n부분 파일을 보존했습니다: " + outputPath;
                }
            }
            catch (IOException) { message += "\n저장 경로: " + outputPath; }
            catch (UnauthorizedAccessException) { message += "\n저장 경로: " + outputPath; }
            if (everRecording)
            {
                if (hardware) message += "\n같은 문제가 반복되면 설정에서 GPU 인코딩을 꺼 주세요.";
            }
            if (_settings != null && _settings.CaptureMicrophone)
                message += "\n마이크 연결과 Windows 설정의 마이크 접근·데스크톱 앱 접근 허용을 확인해 주세요.";
            NotifyStateChanged();
            NotifyFailed(message);
            CompleteDisposalIfRequested();
        }

        /// <summary>
        /// Acts only when no recorder exists and the session matches. With a recorder, stopping
        /// ends through HandleComplete instead. The Idle check makes a second call return quietly,
        /// for example when Stop's delegate and StartCore both cancel the same start, so
        /// StartCancelled is raised once.
        /// </summary>
        private void FinishCancelledStart(int session)
        {
            if (_recorder != null || session != _session) return;
            StopDiskTimer();
            lock (_gate)
            {
                if (_state == RecorderState.Idle) return;
                _elapsed.Stop();
                _state = RecorderState.Idle;
            }
            NotifyStateChanged();
            Post(delegate { if (StartCancelled != null) StartCancelled(); });
            CompleteDisposalIfRequested();
        }

        /// <summary>
        /// Builds names from local time in milliseconds, an optional suffix and 6 hex characters of
        /// a GUID. An exclusive ".lock" file is created with CreateNew. If the MP4 already exists,
        /// the reservation is released and the next attempt begins. An IOException while the lock
        /// file exists counts as a name collision and is retried, while other IO errors are
        /// rethrown. After 20 failed attempts the method throws.
        /// </summary>
        private string ReserveOutputPath(string folder, string suffix)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                string name = "녹화_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + (suffix == null ? string.Empty : "_" + suffix) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".mp4";
                string candidate = Path.Combine(folder, name);
                string reservation = candidate + ".lock";
                try
                {
                    _pathReservation = new FileStream(reservation, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
                    if (File.Exists(candidate))
                    {
                        ReleasePathReservation();
                        continue;
                    }
                    return candidate;
                }
                catch (IOException)
                {
                    if (!File.Exists(reservation)) throw;
                }
            }
            throw new IOException("새 녹화 파일 이름을 만들지 못했습니다.");
        }

        /// <summary>
        /// Skips the check for UNC roots starting with two backslashes, for paths without a root,
        /// and for drives that are not ready, so the check applies only to local drive letters.
        /// </summary>
        private static void CheckFreeSpace(string folder, long minimum)
        {
            string root = Path.GetPathRoot(folder);
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal)) return;
            DriveInfo drive = new DriveInfo(root);
            if (drive.IsReady && drive.AvailableFreeSpace < minimum)
                throw new IOException(minimum == MinimumStartSpace ? "저장 공간이 부족합니다. 녹화 시작에는 512MB 이상의 여유 공간이 필요합니다." : "저장 공간이 256MB 미만으로 남았습니다. 파일을 안전하게 저장하기 위해 녹화를 중지합니다.");
        }

        /// <summary>
        /// Timer callback on a thread-pool thread. It only queues the check, so the space test and
        /// any Stop run on the worker. A low-space result or any error stores the pending failure
        /// and calls Stop, so the file is finalized normally and HandleComplete reports the
        /// failure. The flag is cleared in finally, so the next tick can queue again.
        /// </summary>
        private void QueueDiskCheck(object ignored)
        {
            if (Interlocked.Exchange(ref _diskCheckQueued, 1) != 0) return;
            Queue(delegate
            {
                try
                {
                    RecorderState state = State;
                    if (_recorder == null || (state != RecorderState.Recording && state != RecorderState.Paused)) return;
                    CheckFreeSpace(Path.GetDirectoryName(OutputPath), MinimumContinueSpace);
                }
                catch (Exception ex)
                {
                    _pendingFailure = "저장 공간을 확인하는 중 문제가 발생하여 녹화를 중지했습니다.\n" + ex.Message;
                    Stop();
                }
                finally { Interlocked.Exchange(ref _diskCheckQueued, 0); }
            });
        }

        /// <summary>
        /// Disposal counts as a stop request, so start-up and audio changes abort once Dispose has
        /// been called.
        /// </summary>
        private bool IsStopRequested()
        {
            lock (_gate) return _stopRequested || _disposeRequested;
        }

        /// <summary>
        /// Stops audio monitoring first, so no poll or recovery callback uses the recorder being
        /// disposed. The field is cleared before Dispose, so callbacks already queued from this
        /// recorder fail their reference check. Dispose errors are only logged, and the
        /// reservation's lock file is closed last.
        /// </summary>
        private void ReleaseRecorder()
        {
            StopAudioMonitoring();
            Recorder oldRecorder = _recorder;
            _recorder = null;
            if (oldRecorder != null)
            {
                try { oldRecorder.Dispose(); }
                catch (Exception ex) { AppendServiceLog("Dispose: " + ex.Message); }
            }
            ReleasePathReservation();
        }

        private void ReleasePathReservation()
        {
            if (_pathReservation == null) return;
            _pathReservation.Dispose();
            _pathReservation = null;
        }

        private void StopDiskTimer()
        {
            if (_diskTimer == null) return;
            _diskTimer.Dispose();
            _diskTimer = null;
        }
        /// <summary>
        /// Removes only zero-length files, and any IO or access error is ignored, so a partial
        /// recording with data is never deleted here.
        /// </summary>
        private static void DeleteEmptyFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length == 0) File.Delete(path);
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Does nothing until StartCore has chosen a log path. Lines are prefixed with a sortable
        /// local timestamp, and write errors are ignored so that logging never ends a session.
        /// </summary>
        private void AppendServiceLog(string message)
        {
            if (string.IsNullOrEmpty(_logPath)) return;
            try { File.AppendAllText(_logPath, DateTime.Now.ToString("s") + " " + message + Environment.NewLine); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Checks the flag and then catches InvalidOperationException as well, because
        /// CompleteAdding can happen between the check and Add. Either way the action is dropped.
        /// </summary>
        private void Queue(Action action)
        {
            try { if (!_commands.IsAddingCompleted) _commands.Add(action); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Runs until the queue is completed and drained. Any exception from an action ends the
        /// current session through FinishFailed instead of killing the thread.
        /// </summary>
        private void WorkerLoop()
        {
            foreach (Action action in _commands.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception ex) { FinishFailed(ex.Message); }
            }
        }

        private void NotifyStateChanged()
        {
            Post(delegate { if (StateChanged != null) StateChanged(); });
        }

        private void NotifyFailed(string message)
        {
            Post(delegate { if (Failed != null) Failed(message); });
        }

        /// <summary>
        /// Asynchronous at Normal priority, so the worker never waits for UI handlers. Nothing is
        /// posted once the dispatcher has begun shutting down, and handlers are read when the
        /// delegate runs, not when it is posted.
        /// </summary>
        private void Post(Action action)
        {
            if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try { _dispatcher.BeginInvoke(DispatcherPriority.Normal, action); }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Repeated calls do nothing, and the call does not block. A running session is stopped
        /// first. The queued delegate finishes disposal at once if no recorder exists. Otherwise
        /// HandleComplete, FinishFailed or FinishCancelledStart finishes it when the state reaches
        /// Idle.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposeRequested) return;
                _disposeRequested = true;
            }
            if (State != RecorderState.Idle) Stop();
            Queue(delegate
            {
                if (_recorder == null) CompleteDisposalIfRequested();
            });
        }

        /// <summary>
        /// Proceeds only when disposal was requested and the state is Idle. Completing the queue
        /// lets WorkerLoop finish the remaining actions and then exit.
        /// </summary>
        private void CompleteDisposalIfRequested()
        {
            lock (_gate)
            {
                if (!_disposeRequested || _state != RecorderState.Idle) return;
            }
            StopDiskTimer();
            if (_injectedEndpointProvider != null) _injectedEndpointProvider.Dispose();
            if (!_commands.IsAddingCompleted) _commands.CompleteAdding();
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. For example, with a Frequency of 10,000,000 a
        /// timestamp of 25,000,000 gives 2,500. Wall-clock changes do not affect it.
        /// </summary>
        private static long MonotonicMilliseconds()
        {
            return (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
        }

        /// <summary>
        /// With no audio source, both statuses are set to off and no timer starts. The packet
        /// timestamps are reset to 0, so values from an earlier session do not count. A recovery
        /// object is built for each source with its initial endpoint, and the poll timer fires
        /// every 200 ms.
        /// </summary>
        private void StartAudioMonitoring()
        {
            if (_loopbackSource == null && _microphoneSource == null)
            {
                SetAudioStatus(AudioConnectionState.Disabled, "시스템 소리 끔");
                SetMicrophoneStatus(AudioConnectionState.Disabled, "마이크 끔");
                return;
            }
            Interlocked.Exchange(ref _lastAudioSourceActive, 0);
            Interlocked.Exchange(ref _lastAudioSourceAbsent, 0);
            if (_loopbackSource != null)
            {
                _audioRecovery = new AudioEndpointRecovery(_initialAudioEndpoint, SetLoopbackCaptureEnabled, SetAudioStatus, MonotonicMilliseconds(), false);
                _audioRecovery.AnnounceInitial();
            }
            else SetAudioStatus(AudioConnectionState.Disabled, "시스템 소리 끔");
            Interlocked.Exchange(ref _lastMicrophoneActive, 0);
            Interlocked.Exchange(ref _lastMicrophoneAbsent, 0);
            if (_microphoneSource != null)
            {
                _microphoneRecovery = new AudioEndpointRecovery(_initialMicrophone, SetMicrophoneCaptureEnabled, SetMicrophoneStatus, MonotonicMilliseconds(), true);
                _microphoneRecovery.AnnounceInitial();
            }
            else SetMicrophoneStatus(AudioConnectionState.Disabled, "마이크 끔");
            // Resets the 1-second endpoint throttle before the poll timer starts.
            _lastAudioEndpointPoll = 0;
            _audioTimer = new Timer(QueueAudioPoll, null, 200, 200);
        }

        /// <summary>
        /// Can arrive on a provider thread. It only sets the refresh flag and queues a poll, so
        /// endpoint handling stays on the worker.
        /// </summary>
        private void OnAudioEndpointChanged()
        {
            Interlocked.Exchange(ref _audioRefreshRequested, 1);
            QueueAudioPoll(null);
        }

        /// <summary>
        /// Only one poll waits in the queue at a time. On the worker it returns for a stale
        /// session, a stopping or released recorder, or any state other than Recording, so nothing
        /// is polled while paused. Endpoints are read at most once per second unless a refresh was
        /// requested, while Tick gets the packet timestamps on every run. With a 200 ms timer, that
        /// means roughly every fifth poll.
        /// </summary>
        private void QueueAudioPoll(object ignored)
        {
            int session;
            if (Interlocked.Exchange(ref _audioPollQueued, 1) != 0) return;
            lock (_gate) { session = _session; }
            Queue(delegate
            {
                try
                {
                    if (session != _session || (_audioRecovery == null && _microphoneRecovery == null) || _recorder == null || IsStopRequested()) return;
                    if (State != RecorderState.Recording) return;
                    long now = MonotonicMilliseconds();
                    if (Interlocked.Exchange(ref _audioRefreshRequested, 0) != 0 || now - _lastAudioEndpointPoll >= 1000)
                    {
                        _lastAudioEndpointPoll = now;
                        if (_audioRecovery != null)
                        {
                            try { _audioRecovery.Observe(_endpointProvider.GetDefaultEndpoint(), now); }
                            catch (Exception ex) { AppendServiceLog("System audio: " + ex.Message); _audioRecovery.ReportFailure(now); }
                        }
                        if (_microphoneRecovery != null)
                        {
                            try { _microphoneRecovery.Observe(_microphoneProvider.GetDefaultEndpoint(), now); }
                            catch (Exception ex) { AppendServiceLog("Microphone: " + ex.Message); _microphoneRecovery.ReportFailure(now); }
                        }
                    }
                    if (_audioRecovery != null)
                        _audioRecovery.Tick(now, Interlocked.Read(ref _lastAudioSourceActive), Interlocked.Read(ref _lastAudioSourceAbsent));
                    if (_microphoneRecovery != null)
                        _microphoneRecovery.Tick(now, Interlocked.Read(ref _lastMicrophoneActive), Interlocked.Read(ref _lastMicrophoneAbsent));
                }
                catch (Exception ex)
                {
                    AppendServiceLog("Audio reconnect: " + ex.Message);
                    if (_audioRecovery != null) _audioRecovery.ReportFailure(MonotonicMilliseconds());
                    if (_microphoneRecovery != null) _microphoneRecovery.ReportFailure(MonotonicMilliseconds());
                }
                finally { Interlocked.Exchange(ref _audioPollQueued, 0); }
            });
        }

        /// <summary>
        /// Called back by the recovery object. A copy of the source with the new flag is applied as
        /// a dynamic option, and the local source is updated only after Apply succeeds. A rejected
        /// change throws, and the poll's catch then reports it to the recovery.
        /// </summary>
        private void SetLoopbackCaptureEnabled(bool enabled)
        {
            if (_recorder == null || _loopbackSource == null || IsStopRequested()) return;
            LoopbackAudioSource replacement = new LoopbackAudioSource(_loopbackSource);
            replacement.IsAudioCaptureEnabled = enabled;
            if (!_recorder.GetDynamicOptionsBuilder().SetUpdatedAudioSource(replacement).Apply())
                throw new InvalidOperationException("녹화 엔진이 시스템 소리 연결 변경을 적용하지 못했습니다.");
            _loopbackSource.IsAudioCaptureEnabled = enabled;
        }

        private void SetMicrophoneCaptureEnabled(bool enabled)
        {
            if (_recorder == null || _microphoneSource == null || IsStopRequested()) return;
            CaptureAudioSource replacement = new CaptureAudioSource(_microphoneSource);
            replacement.IsAudioCaptureEnabled = enabled;
            if (!_recorder.GetDynamicOptionsBuilder().SetUpdatedAudioSource(replacement).Apply())
                throw new InvalidOperationException("마이크 재연결을 적용하지 못했습니다.");
            _microphoneSource.IsAudioCaptureEnabled = enabled;
        }

        /// <summary>
        /// Sends no event when both the state and the text are unchanged, so repeated identical
        /// reports from the recovery or teardown do not spam listeners.
        /// </summary>
        private void SetMicrophoneStatus(AudioConnectionState state, string message)
        {
            lock (_gate)
            {
                if (_microphoneState == state && _microphoneStatus == message) return;
                _microphoneState = state;
                _microphoneStatus = message;
            }
            Post(delegate { if (MicrophoneStatusChanged != null) MicrophoneStatusChanged(message); });
        }

        private void SetAudioStatus(AudioConnectionState state, string message)
        {
            lock (_gate)
            {
                if (_audioState == state && _audioStatus == message) return;
                _audioState = state;
                _audioStatus = message;
            }
            Post(delegate { if (AudioStatusChanged != null) AudioStatusChanged(message); });
        }

        /// <summary>
        /// Unsubscribes before disposing, so no Changed notification queues polls for a finished
        /// session. An injected system-audio provider is only unsubscribed and kept for reuse. Both
        /// statuses then reset to their off texts, raising events only where they actually changed.
        /// </summary>
        private void StopAudioMonitoring()
        {
            if (_audioTimer != null) { _audioTimer.Dispose(); _audioTimer = null; }
            _audioRecovery = null;
            _microphoneRecovery = null;
            _loopbackSource = null;
            _microphoneSource = null;
            if (_microphoneProvider != null)
            {
                _microphoneProvider.Changed -= OnAudioEndpointChanged;
                _microphoneProvider.Dispose();
                _microphoneProvider = null;
            }
            SetMicrophoneStatus(AudioConnectionState.Disabled, "마이크 끔");
            if (_endpointProvider != null)
            {
                _endpointProvider.Changed -= OnAudioEndpointChanged;
                if (!object.ReferenceEquals(_endpointProvider, _injectedEndpointProvider)) _endpointProvider.Dispose();
                _endpointProvider = null;
            }
            SetAudioStatus(AudioConnectionState.Disabled, "시스템 소리 끔");
        }
    }

}
