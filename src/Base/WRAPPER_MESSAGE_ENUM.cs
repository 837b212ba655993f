/*
 * Names the message kinds a web request hands to the host's WrapperFunc; the recognition endpoint
 * sends RECOGNITION along with the request data.
 */
namespace ObdeNix.ALPR.WebServer.Base
{
    public enum WRAPPER_MESSAGE_ENUM
    {
        RECOGNITION = 0,
        MASTER_RESURRECTED = 1,
        MASTER_SYNC_SETTING = 2,
        GET_CAMERAS = 3,
        GET_RECORD_DATAS = 4,
        GET_DAY_RECORD_DATAS = 5,
        GET_BOOKMARKS = 6,
        SAVE_BOOKMARK = 7,
        DELETE_BOOKMARK = 8,
        START_EXPORT_PB_VIDEO = 9,
        CANCEL_EXPORT_PB_VIDEO = 10,
        STREAM_LOG_START = 11,
        STREAM_LOG_STOP = 12
    }
}
