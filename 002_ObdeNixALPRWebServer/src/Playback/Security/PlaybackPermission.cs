/*
 * Decides whether an account may use the web playback portal.
 */
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>The permission test.</summary>
    public static class PlaybackPermission
    {
        public const int AllowAccessWeb = 0x100000;

        public static bool IsAllowed(PlaybackAccount account)
        {
            if (account == null)
            {
                return false;
            }
            // Admins pass regardless; others need the 0x100000 bit, so Permission 0x100003 passes
            // and 0x000003 does not.
            return account.IsAdmin || (account.Permission & AllowAccessWeb) == AllowAccessWeb;
        }
    }
}
