/*
 * IDS states; only the running value, 1, is defined.
 */
namespace DorleNix {
    public enum IdsState
    {
        IDS_RUNNING = 1
    }
}
