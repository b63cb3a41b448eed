/*
 * Declares enumerations for automatic action kinds, policy states and combinable sensor option
 * flags.
 */
using System;

namespace PelsaLia
{
    public enum AutoActionType
    {
        EmailNotification,
        ShellCommand
    }

    public enum PolicyState
    {
        Normal,
        Changed,
        Updating,
        UpdateError,
        BuildError
    }

    [Flags]
    public enum SensorOptions
    {
        /// <summary>
        /// Bit 0 (value 1) and bit 1 (value 2) can be set together, giving 3.
        /// </summary>
        RUNNING = (1 << 0),
        CUSTOM_RULES = (1 << 1),
        // The names SensorClient uses for the same two flags.
        SNORT_ENABLED = RUNNING,
        SNORT_CONFIG_SENSORWORK = CUSTOM_RULES
    }
}
