// Stand-in for the system's data layer: the repositories the web server and the playback services
// call, over the SQLite file of RepositoryBase.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Models;

namespace ObdeNix.ALPR.Repository.Repositories
{
    public class CameraRepository : RepositoryBase
    {
        public List<Camera> GetAll()
        {
            return Query("SELECT Id, Name, GroupName FROM Cameras ORDER BY GroupName, Name",
                r => new Camera { Id = r.GetInt32(0), Name = r.GetString(1), Group = r.GetString(2) });
        }
    }

    public class RecordRepository : RepositoryBase
    {
        /// <summary>The camera's recordings that overlap [from, to).</summary>
        public List<RecordData> Search(int cameraId, DateTime from, DateTime to)
        {
            return Query("SELECT CameraId, StartTime, EndTime, RecordPath FROM Records " +
                "WHERE CameraId = @p0 AND StartTime < @p2 AND EndTime > @p1 ORDER BY StartTime",
                r => new RecordData { CameraId = r.GetInt32(0), StartTime = ReadTime(r, 1), EndTime = ReadTime(r, 2), RecordPath = r.GetString(3) },
                cameraId, ToText(from), ToText(to));
        }

        /// <summary>The days within [from, to) that hold part of a recording, in order.</summary>
        public List<DateTime> GetDays(int cameraId, DateTime from, DateTime to)
        {
            var days = new SortedSet<DateTime>();
            foreach (RecordData record in Search(cameraId, from, to))
            {
                DateTime first = record.StartTime < from ? from : record.StartTime;
                DateTime last = (record.EndTime > to ? to : record.EndTime).AddTicks(-1);
                for (DateTime day = first.Date; day <= last; day = day.AddDays(1))
                {
                    days.Add(day);
                }
            }
            return days.ToList();
        }
    }

    public class EventRepository : RepositoryBase
    {
        /// <summary>The camera's events that overlap [from, to).</summary>
        public List<EventData> Search(int cameraId, DateTime from, DateTime to)
        {
            return Query("SELECT CameraId, StartTime, EndTime, IsMotion FROM Events " +
                "WHERE CameraId = @p0 AND StartTime < @p2 AND EndTime >= @p1 ORDER BY StartTime",
                r => new EventData { CameraId = r.GetInt32(0), StartTime = ReadTime(r, 1), EndTime = ReadTime(r, 2), IsMotion = r.GetInt64(3) != 0 },
                cameraId, ToText(from), ToText(to));
        }
    }

    public class BookmarkRepository : RepositoryBase
    {
        /// <summary>The bookmarks within [from, to], of one camera when cameraId is given.</summary>
        public List<Bookmark> Search(DateTime from, DateTime to, int? cameraId)
        {
            return Query("SELECT Id, CameraId, Time, Name FROM Bookmarks " +
                "WHERE Time >= @p0 AND Time <= @p1 AND (@p2 IS NULL OR CameraId = @p2) ORDER BY Time",
                Read, ToText(from), ToText(to), cameraId);
        }

        /// <summary>Inserts a bookmark without id, else updates it; the saved row, or null for an unknown id.</summary>
        public Bookmark Save(Bookmark bookmark)
        {
            if (bookmark.Id == 0)
            {
                bookmark.Id = Convert.ToInt32(Scalar("INSERT INTO Bookmarks (CameraId, Time, Name) VALUES (@p0, @p1, @p2) RETURNING Id",
                    bookmark.CameraId, ToText(bookmark.Time), bookmark.Name));
                return bookmark;
            }
            int changed = Execute("UPDATE Bookmarks SET CameraId = @p1, Time = @p2, Name = @p3 WHERE Id = @p0",
                bookmark.Id, bookmark.CameraId, ToText(bookmark.Time), bookmark.Name);
            return changed == 0 ? null : bookmark;
        }

        /// <summary>False when no bookmark has the id.</summary>
        public bool Delete(int id)
        {
            return Execute("DELETE FROM Bookmarks WHERE Id = @p0", id) > 0;
        }

        private static Bookmark Read(SqliteDataReader r)
        {
            return new Bookmark { Id = r.GetInt32(0), CameraId = r.GetInt32(1), Time = ReadTime(r, 2), Name = r.GetString(3) };
        }
    }

    public class VisitCustomerRepository : RepositoryBase
    {
        public List<VisitCustomer> Search(SearchVisitCustHistoryParams searchParams, int offset, int limit)
        {
            return Query("SELECT Id, Time, Plate, CameraId, ImagePath FROM VisitCustomers " +
                "WHERE Time >= @p0 AND Time <= @p1 ORDER BY Time LIMIT @p2 OFFSET @p3",
                r => new VisitCustomer { Id = r.GetInt32(0), Time = ReadTime(r, 1), Plate = r.GetString(2), CameraId = r.GetInt32(3), ImagePath = r.GetString(4) },
                ToText(searchParams.FromTime), ToText(searchParams.ToTime), limit, offset);
        }
    }

    public class UserRepository : RepositoryBase
    {
        public User GetByUsername(string username)
        {
            return Query(Select + "WHERE Username = @p0", Read, username).FirstOrDefault();
        }

        public User GetById(int id)
        {
            return Query(Select + "WHERE Id = @p0", Read, id).FirstOrDefault();
        }

        /// <summary>How passwords are stored: SHA-256, as lower-case hex.</summary>
        public static string HashPassword(string password)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(password));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        private const string Select = "SELECT Id, Name, Username, PasswordHash, IsAdmin, Permission, UsesDefaultPassword, Enabled FROM Users ";

        private static User Read(SqliteDataReader r)
        {
            return new User
            {
                Id = r.GetInt32(0),
                Name = r.GetString(1),
                Username = r.GetString(2),
                PasswordHash = r.GetString(3),
                IsAdmin = r.GetInt64(4) != 0,
                Permission = r.GetInt32(5),
                UsesDefaultPassword = r.GetInt64(6) != 0,
                Enabled = r.GetInt64(7) != 0
            };
        }
    }
}
