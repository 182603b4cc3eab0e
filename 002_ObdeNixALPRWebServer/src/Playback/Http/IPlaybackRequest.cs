namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    // Thin abstraction over an incoming HTTP request.
    public interface IPlaybackRequest
    {
        /// <summary>
        /// Route matching relies on these values, such as Path, without the query string.
        /// </summary>
        string Method { get; }
        string Path { get; }
        string ClientIp { get; }
        string GetQuery(string key);
        string GetHeader(string name);
        string GetCookie(string name);
        // Full request body as text.
        string ReadBodyText();
    }
}
