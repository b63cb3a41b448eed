/*
 * Numbered actions that can be requested for an IDS.
 */
namespace DorleNix {
    public enum IdsAction
    {
        START = 1,
        STOP = 2,
        RESTART = 3,
        RELOAD_CONFIG = 4
    }
}
