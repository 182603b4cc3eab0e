/*
 * An HTTP server subclass that sends every request through Route.Process and keeps a host
 * callback, WrapperFunc, which routes use to pass messages back to the host. One shared object is
 * reached through Instance, and Start must be called on it with the callback before any route that
 * uses WrapperFunc runs.
 */
using System;
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.Common.Base;
using ObdeNix.WebServer.Core;
using ObdeNix.WebServer.Core.Base;
using System.Net;
using System.Security.Principal;

namespace ObdeNix.ALPR.WebServer
{
    public class MyHttpServer : SimpleHttpServer
    {
        public Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> WrapperFunc;
        private static MyHttpServer _instance = null;

        public void Start(int port, Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> wrapperFunc)
        {
            // A null callback leaves any callback set by an earlier Start call in place.
            if (wrapperFunc != null)
            {
                WrapperFunc = wrapperFunc;
            }
            base.Start(port);
        }

        public void Start(int port, int httpsPort, Func<WRAPPER_MESSAGE_ENUM, object, APIResponse> wrapperFunc)
        {
            if (wrapperFunc != null)
            {
                WrapperFunc = wrapperFunc;
            }
            base.Start(port, httpsPort);
        }

        protected override FQHttpResponse ProcessRequest(HttpListenerContext context)
        {
            return Route.Process(context);
        }

        public static MyHttpServer Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new MyHttpServer();
                }
                return _instance;
            }
        }
    }
}
