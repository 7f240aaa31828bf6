using System;

namespace BelsaNor
{
    /// <summary>
    /// One watched audio endpoint. Changed may be raised on any thread.
    /// </summary>
    internal interface IAudioEndpointProvider : IDisposable
    {
        event Action Changed;

        /// <summary>
        /// Null when there is no such endpoint.
        /// </summary>
        AudioEndpointSnapshot GetDefaultEndpoint();
    }
}
