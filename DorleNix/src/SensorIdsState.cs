namespace DorleNix {
    /// <summary>
    /// Unknonw (0) is the default value of a new struct field.
    /// </summary>
    public enum SensorIdsState
    {
        Unknonw = 0,
        NotRunning = 1,
        Running = 2,
    }
}
