// Stand-in for the system's data layer: the rows it reads and writes.
using System;

namespace ObdeNix.ALPR.Repository.Models
{
    public class Camera
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
    }

    /// <summary>One recording; its files live in &lt;RecordPath&gt;/&lt;hour&gt;/vid_&lt;minute&gt;.nit.</summary>
    public class RecordData
    {
        public int CameraId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string RecordPath { get; set; }
    }

    public class EventData
    {
        public int CameraId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsMotion { get; set; }
    }

    public class Bookmark
    {
        public int Id { get; set; }
        public int CameraId { get; set; }
        public DateTime Time { get; set; }
        public string Name { get; set; }
    }

    public class VisitCustomer
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string Plate { get; set; }
        public int CameraId { get; set; }
        public string ImagePath { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public bool IsAdmin { get; set; }
        public int Permission { get; set; }
        public bool UsesDefaultPassword { get; set; }
        public bool Enabled { get; set; }
    }
}
