namespace BelsaNor {
    /// <summary>
    /// Idle comes first, because RecorderService never sets its initial state.
    /// </summary>
    public enum RecorderState { Idle, Starting, Recording, Paused, Finalizing }
}
