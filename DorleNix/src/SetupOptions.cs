using System;

namespace DorleNix {
    /// <summary>
    /// Flags, so the values are powers of two and can be combined.
    /// </summary>
    [Flags]
    public enum SetupOptions {
        RUNNING = 1,
        CUSTOM_RULES = 2
    }
}
