/*
 * Login results, with None as zero so an unassigned value reads None.
 */
namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    // Distinct login outcomes.
    public enum LoginError
    {
        None = 0,
        Invalid,
        NoPermission,
        DefaultPassword,
        Locked
    }
}
