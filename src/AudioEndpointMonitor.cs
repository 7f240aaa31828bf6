/*
 * Watches one Core Audio endpoint through NAudio: the default render endpoint, or a capture
 * endpoint that is either the default one or the device with a given endpoint id. Core Audio's
 * notification callbacks raise Changed on their own thread.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace BelsaNor
{
    internal sealed class AudioEndpointMonitor : IAudioEndpointProvider, IMMNotificationClient
    {
        private readonly MMDeviceEnumerator _enumerator = new MMDeviceEnumerator();
        private readonly DataFlow _flow;
        private readonly string _deviceId;
        private bool _disposed;

        /// <summary>
        /// Follows the default render endpoint, the one that system audio is captured from.
        /// </summary>
        public AudioEndpointMonitor() : this((int)DataFlow.Render, string.Empty)
        {
        }

        /// <summary>
        /// flow is Core Audio's data flow, 0 for render and 1 for capture. An empty device id
        /// follows that flow's default endpoint; any other names one endpoint by its id.
        /// </summary>
        public AudioEndpointMonitor(int flow, string deviceId)
        {
            _flow = (DataFlow)flow;
            _deviceId = deviceId ?? string.Empty;
            _enumerator.RegisterEndpointNotificationCallback(this);
        }

        public event Action Changed;

        /// <summary>
        /// Null when there is no default endpoint, or the named device is unknown or not active.
        /// </summary>
        public AudioEndpointSnapshot GetDefaultEndpoint()
        {
            MMDevice device;
            try
            {
                if (_deviceId.Length != 0) device = _enumerator.GetDevice(_deviceId);
                else if (_enumerator.HasDefaultAudioEndpoint(_flow, Role.Console)) device = _enumerator.GetDefaultAudioEndpoint(_flow, Role.Console);
                else return null;
            }
            catch (COMException)
            {
                return null;
            }
            using (device)
            {
                if (device.State != DeviceState.Active) return null;
                return new AudioEndpointSnapshot(device.ID, device.FriendlyName);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _enumerator.UnregisterEndpointNotificationCallback(this);
            _enumerator.Dispose();
        }

        private void RaiseChanged()
        {
            Action handler = Changed;
            if (handler != null) handler();
        }

        void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            RaiseChanged();
        }

        void IMMNotificationClient.OnDeviceAdded(string deviceId)
        {
            RaiseChanged();
        }

        void IMMNotificationClient.OnDeviceRemoved(string deviceId)
        {
            RaiseChanged();
        }

        void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            RaiseChanged();
        }

        /// <summary>
        /// Property changes say nothing about which endpoint is there, so they raise nothing.
        /// </summary>
        void IMMNotificationClient.OnPropertyValueChanged(string deviceId, PropertyKey key)
        {
        }
    }
}
