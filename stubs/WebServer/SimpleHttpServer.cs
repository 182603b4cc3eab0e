// Stand-in for the HTTP server library the web server is built on: an HttpListener server that
// hands each request to ProcessRequest and keeps a bounded log of the requests it served.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using ObdeNix.WebServer.Core.Base;

namespace ObdeNix.WebServer.Core
{
    public abstract class SimpleHttpServer
    {
        private HttpListener _listener;
        private int _port;

        protected abstract FQHttpResponse ProcessRequest(HttpListenerContext context);

        public void Start(int port)
        {
            _port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://+:" + port + "/");
            _listener.Start();
            RequestLog.StartTime = DateTime.Now;
            RequestLog.Address = GetWebServerAddress();
            new Thread(Listen) { IsBackground = true, Name = "http-listener" }.Start();
        }

        /// <summary>Serves HTTP on port, and HTTPS on httpsPort by relaying it to the HTTP port.</summary>
        public void Start(int port, int httpsPort)
        {
            Start(port);
            TlsRelay.Start(httpsPort, port);
        }

        public string GetWebServerAddress()
        {
            return "http://" + LocalAddress() + ":" + _port;
        }

        private static string LocalAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? "localhost" : address.ToString();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Serve((HttpListenerContext)state), context);
            }
        }

        private void Serve(HttpListenerContext context)
        {
            RequestLogEntry entry;
            try
            {
                entry = new RequestLogEntry
                {
                    Id = RequestLog.NextId(),
                    Time = DateTime.Now,
                    ClientAddress = context.Request.RemoteEndPoint == null ? "" : context.Request.RemoteEndPoint.Address.ToString(),
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath
                };
            }
            catch (Exception ex)
            {
                // HttpListener has answered this request itself (411 for a body without a length) and closed it.
                Console.Error.WriteLine(DateTime.Now + " a request already answered by the listener was dropped: " + ex.Message);
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                FQHttpResponse response;
                try
                {
                    response = ProcessRequest(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(DateTime.Now + " " + entry.Method + " " + entry.Path + " failed: " + ex);
                    response = FQHttpResponse.ServerError();
                }
                entry.Status = response.IsHandled ? 0 : response.StatusCode;
                if (!response.IsHandled)
                {
                    response.Write(context.Response);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(DateTime.Now + " " + entry.Method + " " + entry.Path + " could not be answered: " + ex.Message);
                context.Response.Abort();
            }
            finally
            {
                entry.Milliseconds = watch.ElapsedMilliseconds;
                RequestLog.Add(entry);
            }
        }
    }

    public sealed class RequestLogEntry
    {
        public long Id { get; set; }
        public DateTime Time { get; set; }
        public string ClientAddress { get; set; }
        public string Method { get; set; }
        public string Path { get; set; }
        /// <summary>0 when the route replied itself.</summary>
        public int Status { get; set; }
        public long Milliseconds { get; set; }
    }

    /// <summary>The requests the server served, the latest few hundred kept.</summary>
    public static class RequestLog
    {
        private const int Capacity = 500;
        private static readonly LinkedList<RequestLogEntry> Entries = new LinkedList<RequestLogEntry>();
        private static readonly object Gate = new object();
        private static long _lastId;

        public static DateTime StartTime { get; internal set; }
        public static string Address { get; internal set; }
        public static long Total { get; private set; }
        public static long Failed { get; private set; }

        /// <summary>The id of the latest request to arrive.</summary>
        public static long LastId
        {
            get { return Interlocked.Read(ref _lastId); }
        }

        internal static long NextId()
        {
            return Interlocked.Increment(ref _lastId);
        }

        internal static void Add(RequestLogEntry entry)
        {
            lock (Gate)
            {
                Total++;
                if (entry.Status >= 400)
                {
                    Failed++;
                }
                Entries.AddFirst(entry);
                if (Entries.Count > Capacity)
                {
                    Entries.RemoveLast();
                }
            }
        }

        /// <summary>The kept entries, newest first.</summary>
        public static List<RequestLogEntry> Latest()
        {
            lock (Gate)
            {
                return Entries.ToList();
            }
        }
    }
}
