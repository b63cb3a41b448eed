namespace DorleNix {
    /// <summary>
    /// Outcome of an IDS start or stop; Error holds the failure text.
    /// </summary>
    public struct SensorResult
    {
        public bool Success;
        public string Error;
    }
}
