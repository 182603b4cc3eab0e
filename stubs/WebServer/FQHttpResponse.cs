// Stand-in for the HTTP server library the web server is built on: the response a route returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ObdeNix.WebServer.Core.Base
{
    public class FQHttpResponse
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public int StatusCode { get; private set; }
        public bool IsHandled { get; private set; }
        private string _contentType;
        private byte[] _body;
        private string _filePath;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        private static FQHttpResponse Text(int status, string contentType, string text)
        {
            return new FQHttpResponse { StatusCode = status, _contentType = contentType, _body = Encoding.UTF8.GetBytes(text) };
        }

        public static FQHttpResponse Ok(string text)
        {
            return Text(200, "text/plain; charset=utf-8", text);
        }

        public static FQHttpResponse Html(string html)
        {
            return Text(200, "text/html; charset=utf-8", html);
        }

        public static FQHttpResponse Json(object data)
        {
            return Text(200, "application/json; charset=utf-8", JsonConvert.SerializeObject(data, JsonSettings));
        }

        public static FQHttpResponse NotFound()
        {
            return Text(404, "text/plain; charset=utf-8", "Not Found");
        }

        public static FQHttpResponse BadRequest(string message)
        {
            return Text(400, "text/plain; charset=utf-8", message);
        }

        public static FQHttpResponse MethodNotAllowed()
        {
            return Text(405, "text/plain; charset=utf-8", "Method Not Allowed");
        }

        public static FQHttpResponse ServerError()
        {
            return Text(500, "text/plain; charset=utf-8", "Internal Server Error");
        }

        public static FQHttpResponse Redirect(string location)
        {
            var response = Text(302, "text/plain; charset=utf-8", location);
            response._headers["Location"] = location;
            return response;
        }

        public static FQHttpResponse ImageJPG(byte[] image, DateTime lastModified)
        {
            var response = new FQHttpResponse { StatusCode = 200, _contentType = "image/jpeg", _body = image };
            response._headers["Last-Modified"] = lastModified.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
            return response;
        }

        public static FQHttpResponse VideoMP4(string path, DateTime lastWrite)
        {
            var response = new FQHttpResponse { StatusCode = 200, _contentType = "video/mp4", _filePath = path };
            response._headers["Last-Modified"] = lastWrite.ToUniversalTime().ToString("r", CultureInfo.InvariantCulture);
            return response;
        }

        public static FQHttpResponse Download(string path)
        {
            var response = new FQHttpResponse { StatusCode = 200, _contentType = "application/octet-stream", _filePath = path };
            response._headers["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(path) + "\"";
            return response;
        }

        /// <summary>The route replies itself; the server writes nothing.</summary>
        public static FQHttpResponse Handled()
        {
            return new FQHttpResponse { IsHandled = true };
        }

        internal void Write(HttpListenerResponse response)
        {
            response.StatusCode = StatusCode;
            response.ContentType = _contentType;
            foreach (var header in _headers)
            {
                response.AddHeader(header.Key, header.Value);
            }
            using (Stream output = response.OutputStream)
            {
                if (_filePath != null)
                {
                    using (var file = File.OpenRead(_filePath))
                    {
                        response.ContentLength64 = file.Length;
                        file.CopyTo(output);
                    }
                }
                else
                {
                    response.ContentLength64 = _body.Length;
                    output.Write(_body, 0, _body.Length);
                }
            }
        }
    }
}
