// Stand-in for the HTTP server library the web server is built on: the base of the controllers.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObdeNix.WebServer.Core.Controlllers
{
    public abstract class BaseController
    {
        /// <summary>The request's values: the query string, then a JSON-object or form body.</summary>
        protected Dictionary<string, string> GetRequestData(HttpListenerContext context)
        {
            var data = new Dictionary<string, string>();
            var query = context.Request.QueryString;
            foreach (string key in query.AllKeys)
            {
                if (key != null)
                {
                    data[key] = query[key];
                }
            }
            if (!context.Request.HasEntityBody)
            {
                return data;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                body = reader.ReadToEnd();
            }
            if (body.TrimStart().StartsWith("{"))
            {
                var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
                foreach (var property in JsonConvert.DeserializeObject<JObject>(body, settings).Properties())
                {
                    data[property.Name] = property.Value.Type == JTokenType.String
                        ? (string)property.Value
                        : property.Value.ToString(Formatting.None);
                }
            }
            else
            {
                var form = HttpUtility.ParseQueryString(body);
                foreach (string key in form.AllKeys)
                {
                    if (key != null)
                    {
                        data[key] = form[key];
                    }
                }
            }
            return data;
        }
    }
}
