namespace DorleNix {
    /// <summary>
    /// Connection stages in order; NotConnected is the default value.
    /// </summary>
    public enum SensorState
    {
        NotConnected,
        Connecting,
        Initing, 
        Running
    }
}
