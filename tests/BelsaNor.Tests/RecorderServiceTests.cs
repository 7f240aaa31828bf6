/*
 * Runs RecorderService end to end on top of the ScreenRecorderLib Recorder, and checks states,
 * events and saved files as the caller sees them. Each instance gets a unique temp folder for data
 * and videos, which Dispose removes. Settings start with system audio and hardware encoding off.
 * Create stores the Completed, Failed and StartCancelled payloads in fields. PumpUntil then runs
 * the test thread's dispatcher, so those handlers and state changes can land while the test waits.
 * FakeEndpoints supplies the default output device, and can hold the worker inside
 * GetDefaultEndpoint or raise Changed on demand.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Xunit;

// The settings and logs follow XDG_DATA_HOME, which each test class points at its own folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelsaNor.Tests
{
    public sealed class RecorderServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "belsanor-" + Guid.NewGuid().ToString("N"));
        private readonly RecorderSettings _settings;
        private string _completed;
        private string _failed;
        private bool _cancelled;

        public RecorderServiceTests()
        {
            // This variable is process-wide, so one test's folder would leak into another if tests
            // ran in parallel.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_folder, "data"));
            _settings = new RecorderSettings { SaveFolder = Path.Combine(_folder, "videos"), CaptureSystemAudio = false, UseHardwareEncoding = false };
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void RecordsPausesResumesAndSavesANormalizedFile()
        {
            using (RecorderService recorder = Create(null))
            {
                // Each wait is needed because Start, Pause, Resume and Stop return before the
                // state changes, which arrive through the dispatcher.
                recorder.Start(_settings);
                PumpUntil(() => recorder.State == RecorderState.Recording);
                recorder.Pause();
                PumpUntil(() => recorder.State == RecorderState.Paused);
                recorder.Resume();
                PumpUntil(() => recorder.State == RecorderState.Recording);
                recorder.Stop();
                PumpUntil(() => _completed != null);
                Assert.Equal(RecorderState.Idle, recorder.State);
            }
            string file = Assert.Single(Directory.GetFiles(_settings.SaveFolder));
            Assert.Equal(file, _completed);
            Assert.StartsWith("녹화_", Path.GetFileName(file));
            Assert.EndsWith(".mp4", file);
            byte[] saved = File.ReadAllBytes(file);
            Assert.NotEmpty(saved);
            // A second Normalize on the saved file reports no change and must leave its bytes the
            // same.
            Assert.False(ColorMetadataNormalizer.Normalize(file));
            Assert.Equal(saved, File.ReadAllBytes(file));
        }

        [Fact]
        public void HardwareFailureBeforeAnyFrameRetriesInSoftware()
        {
            _settings.UseHardwareEncoding = true;
            using (RecorderService recorder = Create(null))
            {
                // Recorder.Record fails any hardware encoding request before writing anything. The
                // test therefore expects no Failed message and one saved file whose name marks the
                // software retry.
                recorder.Start(_settings);
                PumpUntil(() => recorder.State == RecorderState.Recording);
                recorder.Stop();
                PumpUntil(() => _completed != null);
            }
            Assert.Null(_failed);
            string file = Assert.Single(Directory.GetFiles(_settings.SaveFolder));
            Assert.Contains("_software_", Path.GetFileName(file));
        }

        /// <summary>
        /// The provider holds the worker inside the start until Stop has been called, so the
        /// cancellation is seen after the audio sources were created, and they must be released.
        /// </summary>
        [Fact]
        public void StopWhileStartingCancelsAndLeavesNothing()
        {
            FakeEndpoints speakers = new FakeEndpoints { Endpoint = new AudioEndpointSnapshot("speakers", "스피커") };
            // Resetting Release makes GetDefaultEndpoint block after it signals Reading. This
            // holds the worker in place until the test has called Stop.
            speakers.Release.Reset();
            _settings.CaptureSystemAudio = true;
            using (RecorderService recorder = Create(speakers))
            {
                recorder.Start(_settings);
                Assert.True(speakers.Reading.Wait(10000));
                recorder.Stop();
                speakers.Release.Set();
                PumpUntil(() => _cancelled);
                Assert.Equal(RecorderState.Idle, recorder.State);
                // The cancelled start must leave no handler attached to the provider's Changed
                // event.
                Assert.False(speakers.Subscribed);
            }
            Assert.Null(_completed);
            Assert.Empty(Directory.GetFiles(_settings.SaveFolder));
        }

        [Fact]
        public void MonitorThatIsNotConnectedFails()
        {
            // This device name is assumed to match no connected screen.
            _settings.MonitorDeviceName = @"\\.\DISPLAY99";
            using (RecorderService recorder = Create(null))
            {
                recorder.Start(_settings);
                PumpUntil(() => _failed != null);
                Assert.Contains("선택한 모니터가 연결되어 있지 않습니다.", _failed);
                Assert.Equal(RecorderState.Idle, recorder.State);
            }
        }

        [Fact]
        public void SystemAudioFollowsTheOutputEndpoint()
        {
            // With no Endpoint set, GetDefaultEndpoint returns null, so the first Start must fail
            // with the no-output-device message.
            FakeEndpoints speakers = new FakeEndpoints();
            _settings.CaptureSystemAudio = true;
            using (RecorderService recorder = Create(speakers))
            {
                recorder.Start(_settings);
                PumpUntil(() => _failed != null);
                Assert.Contains("시스템 소리를 녹음할 스피커 또는 헤드폰을 찾지 못했습니다.", _failed);

                speakers.Endpoint = new AudioEndpointSnapshot("speakers", "스피커");
                // _failed keeps the first message, so this second Start is judged only by
                // AudioState.
                recorder.Start(_settings);
                PumpUntil(() => recorder.AudioState == AudioConnectionState.Connected);
                // Change raises Changed on the test thread. The new state is seen only after the
                // service reacts and the dispatcher is pumped.
                speakers.Change(null);
                PumpUntil(() => recorder.AudioState == AudioConnectionState.Unavailable);
                speakers.Change(new AudioEndpointSnapshot("speakers", "스피커"));
                PumpUntil(() => recorder.AudioState == AudioConnectionState.Connected);
                recorder.Stop();
                PumpUntil(() => _completed != null);
                // Once stopped, audio reports Disabled, not Connected.
                Assert.Equal(AudioConnectionState.Disabled, recorder.AudioState);
            }
        }

        [Fact]
        public void DisposeDuringARecordingSavesItAndRefusesNewStarts()
        {
            // No using block here, because the test disposes mid-recording itself and then calls
            // Start on the disposed service.
            RecorderService recorder = Create(null);
            recorder.Start(_settings);
            PumpUntil(() => recorder.State == RecorderState.Recording);
            recorder.Dispose();
            PumpUntil(() => _completed != null);
            Assert.True(File.Exists(_completed));
            Assert.Throws<ObjectDisposedException>(() => recorder.Start(_settings));
        }

        private RecorderService Create(IAudioEndpointProvider provider)
        {
            RecorderService recorder = new RecorderService(provider);
            recorder.Completed += delegate(string path) { _completed = path; };
            recorder.Failed += delegate(string message) { _failed = message; };
            recorder.StartCancelled += delegate { _cancelled = true; };
            return recorder;
        }

        /// <summary>
        /// Runs this thread's dispatcher, where the service posts its events, until the condition
        /// holds.
        /// </summary>
        private static void PumpUntil(Func<bool> condition)
        {
            // Each round pushes a frame that exits when its Background-priority item runs, which
            // comes after queued work of higher priority. It then sleeps 10 ms and gives up after
            // 20 seconds.
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the recorder.");
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate { frame.Continue = false; }));
                Dispatcher.PushFrame(frame);
                Thread.Sleep(10);
            }
        }

        private sealed class FakeEndpoints : IAudioEndpointProvider
        {
            /// <summary>
            /// Volatile because the test thread writes it while the service's worker reads it.
            /// </summary>
            public volatile AudioEndpointSnapshot Endpoint;
            public readonly ManualResetEventSlim Reading = new ManualResetEventSlim(false);
            /// <summary>
            /// Starts set, so reads never block unless a test resets it.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim(true);

            public event Action Changed;

            public bool Subscribed
            {
                // True while at least one handler is attached.
                get { return Changed != null; }
            }

            public AudioEndpointSnapshot GetDefaultEndpoint()
            {
                Reading.Set();
                Release.Wait();
                return Endpoint;
            }

            public void Change(AudioEndpointSnapshot endpoint)
            {
                // The handler runs on the caller's thread, after Endpoint already holds the new
                // value.
                Endpoint = endpoint;
                Action handler = Changed;
                if (handler != null) handler();
            }

            public void Dispose()
            {
            }
        }
    }
}
