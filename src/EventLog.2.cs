/*
 * Enumerates log severities and sync status events passed to EventLog calls.
 */
namespace TallySync
{
    public enum LogLevel
    {
        APPLICATION,
        WARNING,
        ERROR,
        DEBUG
    };
    public enum AppEvent
    {
        START_SYNC, SYNC_SUCCESS, SYNC_FAIL, INFO
    }
}
