/*
 * Keeps one captured audio source, system audio or the microphone, following its endpoint while a
 * recording runs. RecorderService calls it on its worker with a monotonic clock in milliseconds:
 * Observe with the endpoint it reads, Tick with the times of the last audio packets that carried
 * or lacked the source, and ReportFailure when a change could not be applied. It switches capture
 * through setCaptureEnabled and reports every transition through setStatus.
 */
using System;

namespace BelsaNor
{
    internal sealed class AudioEndpointRecovery
    {
        /// <summary>
        /// After a failure, Observe waits this long before it tries to enable capture again.
        /// </summary>
        private const long FailureRetryDelay = 3000;
        /// <summary>
        /// How long packets may keep arriving without the source after a (re)connect before
        /// capture is switched off and on once more.
        /// </summary>
        private const long SilentReconnectDelay = 4000;
        private readonly Action<bool> _setCaptureEnabled;
        private readonly Action<AudioConnectionState, string> _setStatus;
        private readonly string _label;
        /// <summary>
        /// Null while the endpoint is gone.
        /// </summary>
        private string _endpointId;
        private string _endpointName;
        private bool _captureEnabled = true;
        /// <summary>
        /// Time of the last (re)connect; only packets from then on count.
        /// </summary>
        private long _connectedAt;
        private bool _connected;
        private bool _silentRetried;
        private bool _failed;
        private long _failedAt;

        /// <summary>
        /// The source starts with capture enabled on the initial endpoint.
        /// </summary>
        public AudioEndpointRecovery(AudioEndpointSnapshot initial, Action<bool> setCaptureEnabled, Action<AudioConnectionState, string> setStatus, long now, bool microphone)
        {
            _setCaptureEnabled = setCaptureEnabled;
            _setStatus = setStatus;
            _label = microphone ? "마이크" : "시스템 소리";
            _endpointId = initial.Id;
            _endpointName = initial.Name;
            _connectedAt = now;
        }

        public void AnnounceInitial()
        {
            _setStatus(AudioConnectionState.Connecting, _label + " 연결 중 · " + _endpointName);
        }

        /// <summary>
        /// A missing endpoint switches capture off and reports Unavailable once. An endpoint that
        /// is there again, or a default that moved to another Id, reconnects. After a failure
        /// nothing happens until FailureRetryDelay has passed, and then the endpoint seen is
        /// reconnected, or reported missing.
        /// </summary>
        public void Observe(AudioEndpointSnapshot endpoint, long now)
        {
            if (_failed && now - _failedAt < FailureRetryDelay) return;
            if (endpoint == null)
            {
                if (_endpointId == null && !_failed) return;
                _endpointId = null;
                _failed = false;
                if (_captureEnabled)
                {
                    _setCaptureEnabled(false);
                    _captureEnabled = false;
                }
                _setStatus(AudioConnectionState.Unavailable, _label + " 장치 연결이 끊겼습니다. 다시 연결되면 이어서 녹음합니다.");
                return;
            }
            if (!_failed && endpoint.Id == _endpointId) return;
            _failed = false;
            _endpointId = endpoint.Id;
            _endpointName = endpoint.Name;
            _silentRetried = false;
            Reconnect(now);
        }

        /// <summary>
        /// A packet that carried the source since the last (re)connect makes it Connected. Packets
        /// that keep arriving without it for SilentReconnectDelay make it reconnect once more.
        /// </summary>
        public void Tick(long now, long lastActive, long lastAbsent)
        {
            if (_endpointId == null || _failed || _connected) return;
            if (lastActive >= _connectedAt)
            {
                _connected = true;
                _setStatus(AudioConnectionState.Connected, _label + " 연결됨 · " + _endpointName);
            }
            else if (!_silentRetried && lastAbsent - _connectedAt >= SilentReconnectDelay)
            {
                _silentRetried = true;
                Reconnect(now);
            }
        }

        public void ReportFailure(long now)
        {
            _failed = true;
            _failedAt = now;
            _setStatus(AudioConnectionState.Failed, _label + " 연결을 적용하지 못했습니다. 잠시 후 다시 시도합니다.");
        }

        /// <summary>
        /// Capture that is on is switched off first, so the recorder opens the endpoint anew.
        /// _captureEnabled follows each call only once it returned, since either may throw.
        /// </summary>
        private void Reconnect(long now)
        {
            _connected = false;
            _connectedAt = now;
            if (_captureEnabled)
            {
                _setCaptureEnabled(false);
                _captureEnabled = false;
            }
            _setCaptureEnabled(true);
            _captureEnabled = true;
            _setStatus(AudioConnectionState.Connecting, _label + " 다시 연결하는 중 · " + _endpointName);
        }
    }
}
