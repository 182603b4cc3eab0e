/*
 * Plain transfer objects for playback: a user account, a camera, one recorded time span with its
 * directory, and one event span.
 */
namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    public sealed class PlaybackAccount
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public bool IsAdmin { get; set; }

        /// <summary>Non-admin permission flags.</summary>
        public int Permission { get; set; }

        public bool UsesDefaultPassword { get; set; }

        public string CredentialStamp { get; set; }
    }

    public sealed class PlaybackCameraDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
    }

    public sealed class PlaybackTimeRecordDto
    {
        public System.DateTime Start { get; set; }
        /// <summary>
        /// RunBuilder drops any record whose End is not after Start. It compares Start and End
        /// against a local-midnight dayStart, so these values are read as local times.
        /// </summary>
        public System.DateTime End { get; set; }
        /// <summary>Recording directory; files live in &lt;RecordPath&gt;/&lt;hour&gt;/vid_&lt;minute&gt;.nit.</summary>
        public string RecordPath { get; set; }
    }

    public sealed class PlaybackEventDto
    {
        public System.DateTime Start { get; set; }
        public System.DateTime End { get; set; }
        public bool IsMotion { get; set; }
    }
}
