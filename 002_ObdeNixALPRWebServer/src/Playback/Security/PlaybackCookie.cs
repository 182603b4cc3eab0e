/*
 * Builds the Set-Cookie values for the playback session token, scoped to /playback and HttpOnly.
 */
namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>Cookie shape.</summary>
    public static class PlaybackCookie
    {
        public const string Name = "nit_pb";

        public static string Set(string token)
        {
            return Name + "=" + token + "; Path=/playback; HttpOnly; SameSite=Lax";
        }

        public static string Clear()
        {
            // Uses the same name and Path as Set, so browsers replace that cookie and expire it.
            return Name + "=; Path=/playback; HttpOnly; SameSite=Lax; Max-Age=0; Expires=Thu, 01 Jan 1970 00:00:00 GMT";
        }
    }
}
