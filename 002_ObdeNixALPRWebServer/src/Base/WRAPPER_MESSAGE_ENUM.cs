namespace ObdeNix.ALPR.WebServer.Base
{
    /// <summary>The messages the web server sends to the desktop program through WrapperFunc.</summary>
    public enum WRAPPER_MESSAGE_ENUM
    {
        RECOGNITION,
        MASTER_RESURRECTED,
        MASTER_SYNC_SETTING
    }
}
