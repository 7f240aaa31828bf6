/*
 * Tests the endpoint recovery logic without any audio device. Each test feeds one
 * AudioEndpointRecovery a scripted series of snapshots, failure reports and ticks at chosen times.
 * It then compares the full log of capture switches and reported states against one fixed
 * sequence. xUnit builds a new class instance for each test, so every test starts with an empty
 * log and a fresh recovery.
 */
using System.Collections.Generic;
using Xunit;

namespace BelsaNor.Tests
{
    /// <summary>
    /// Drives the recovery with a made-up clock and records, in order, each capture switch as
    /// "on" or "off" and each reported state.
    /// </summary>
    public sealed class AudioEndpointRecoveryTests
    {
        private readonly List<string> _calls = new List<string>();
        private readonly AudioEndpointRecovery _recovery;

        public AudioEndpointRecoveryTests()
        {
            // The recovery starts on endpoint "a". The capture callback logs "on" or "off", and
            // the state callback logs only the state name, dropping its text.
            _recovery = new AudioEndpointRecovery(new AudioEndpointSnapshot("a", "스피커"), delegate(bool enabled) { _calls.Add(enabled ? "on" : "off"); }, delegate(AudioConnectionState state, string text) { _calls.Add(state.ToString()); }, 1000, false);
        }

        [Fact]
        public void ReconnectsWhenTheDefaultMovesAndOnceMoreWhenPacketsLackTheSource()
        {
            _recovery.AnnounceInitial();
            _recovery.Observe(new AudioEndpointSnapshot("a", "스피커"), 1100);
            _recovery.Observe(new AudioEndpointSnapshot("b", "헤드폰"), 1200);
            _recovery.Tick(1300, 1150, 1250);
            _recovery.Tick(5300, 1150, 5200);
            _recovery.Tick(12000, 1150, 11900);
            _recovery.Tick(12100, 5400, 12000);
            _recovery.Tick(12200, 12100, 12000);
            // The initial Connecting is followed by two off-then-on restarts of capture, each
            // announced by Connecting. Connected appears only as the final entry.
            Assert.Equal(new[] { "Connecting", "off", "on", "Connecting", "off", "on", "Connecting", "Connected" }, _calls);
        }

        [Fact]
        public void RetriesAfterAFailureOnceTheDelayHasPassed()
        {
            _recovery.ReportFailure(1000);
            _recovery.Observe(new AudioEndpointSnapshot("a", "스피커"), 2000);
            _recovery.Tick(2000, 1500, 1900);
            _recovery.Observe(new AudioEndpointSnapshot("a", "스피커"), 4000);
            _recovery.Observe(null, 5000);
            _recovery.Observe(null, 6000);
            _recovery.Tick(6000, 5900, 5900);
            _recovery.Observe(new AudioEndpointSnapshot("a", "스피커"), 7000);
            // No Connected appears anywhere. Failed comes first, then two restarts of capture,
            // each ending in Connecting, with Unavailable logged between the second off and its
            // on.
            Assert.Equal(new[] { "Failed", "off", "on", "Connecting", "off", "Unavailable", "on", "Connecting" }, _calls);
        }
    }
}
