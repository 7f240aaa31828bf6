namespace BelsaNor
{
    /// <summary>
    /// Disabled comes first, because the recorder starts with its "끔" statuses.
    /// </summary>
    public enum AudioConnectionState
    {
        Disabled,
        Connecting,
        Connected,
        Unavailable,
        Failed
    }
}
