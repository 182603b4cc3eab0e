namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    // Authentication + authorization of playback accounts.
    public interface IPlaybackAccounts
    {
        PlaybackAccount Authenticate(string username, string password);

        // Does this account still pass the checks right now?
        bool StillAllowed(PlaybackAccount account);
    }
}
