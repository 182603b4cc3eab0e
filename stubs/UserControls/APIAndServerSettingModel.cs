// Stand-in for the desktop program's control library: the API and web server settings.
namespace ObdeNix.ALPR.UserControls.Models
{
    public class APIAndServerSettingModel
    {
        public bool ActiveWebServer { get; set; }
        public int WebServerPort { get; set; } = 8080;
        public bool ActiveHttps { get; set; }
        public int HttpsPort { get; set; } = 8443;
        /// <summary>The address the local-address lookup routes towards; no packet is sent to it.</summary>
        public string ProbeAddress { get; set; } = "8.8.8.8";
        public string DatabaseFile { get; set; } = "alpr.db";
        /// <summary>The folder that stored images, videos and exports live in.</summary>
        public string StorageFolder { get; set; } = "storage";
    }
}
