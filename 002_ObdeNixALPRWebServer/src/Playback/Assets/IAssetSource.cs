namespace ObdeNix.ALPR.WebServer.Playback.Assets
{
    // Abstraction over where static assets come from.
    public interface IAssetSource
    {
        // Returns the content for a relative asset name.
        bool TryGet(string name, out byte[] content);
    }
}
