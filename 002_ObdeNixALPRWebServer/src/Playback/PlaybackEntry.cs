/*
 * Hands each playback request to a thread-pool worker and returns at once, so the listener thread
 * is freed while the worker builds and writes the reply itself. The PlaybackApp is built lazily on
 * first use from plugins found by PluginLocator and then reused. Until the accounts, catalog and
 * log plugins are all present, requests get a 503 JSON error. An exception while queuing or
 * handling becomes a 500 reply, written through ListenerResponseWriter.
 */
using System;
using System.Net;
using System.Threading;
using ObdeNix.ALPR.WebServer.Playback;
using ObdeNix.ALPR.WebServer.Playback.Assets;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Plugins;
using ObdeNix.ALPR.WebServer.Playback.Util;
using ObdeNix.WebServer.Core.Base;

namespace ObdeNix.ALPR.WebServer.Playback
{
    /// <summary>
    /// Entry called from Route.
    /// The portal runs on a ThreadPool thread so the listener thread stays free.
    /// </summary>
    public static class PlaybackEntry
    {
        private static readonly object Gate = new object();
        private static PlaybackApp _app;
        private static IPlaybackLog _log;

        /// <summary>Returns handled and replies from a worker thread.</summary>
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            try
            {
                // Respond on a worker thread so accept/read of this connection is never blocked.
                ThreadPool.QueueUserWorkItem(state => ProcessQueued((HttpListenerContext)state),
                        context);
            }
            catch (Exception failure)
            {
                // Queuing failed, so no worker will reply, and the error reply is written here on
                // the listener thread.
                ReplyServerError(context, failure);
            }

            // Returned in both cases; the actual reply is written to context.Response, by the
            // worker or by the catch above.
            return FQHttpResponse.Handled();
        }

        private static void ProcessQueued(HttpListenerContext context)
        {
            try
            {
                var app = GetApp();
                // Null means a required plugin is missing; nothing is cached, so the next request
                // tries again.
                if (app == null)
                {
                    byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"backend_unavailable\"}");
                    context.Response.StatusCode = 503;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.OutputStream.Close();
                    return;
                }

                PlaybackReply reply = app.Handle(new ListenerRequest(context));
                ListenerResponseWriter.Write(context.Response, reply, _log);
            }
            catch (Exception failure)
            {
                ReplyServerError(context, failure);
            }
        }

        private static void ReplyServerError(HttpListenerContext context, Exception failure)
        {
            // Read once into a local, so the same log is used for both logging and writing; it is
            // null until an app has been built.
            var log = _log;
            try
            {
                if (log != null)
                {
                    log.Error(failure);
                }
            }
            catch (Exception logFailure)
            {
                System.Diagnostics.Trace.TraceError("playback: logging failed: " + logFailure);
            }

            try
            {
                ListenerResponseWriter.Write(context.Response,
                        PlaybackReply.Error(500, "server_error"), log);
            }
            catch (Exception writeFailure)
            {
                // Writing the 500 reply also failed, so the response is aborted instead.
                System.Diagnostics.Trace.TraceError("playback: could not write the error reply: " + writeFailure);
                ListenerResponseWriter.Abort(context.Response);
            }
        }

        private static PlaybackApp GetApp()
        {
            // The lock makes concurrent first requests build a single app; later calls just return
            // the cached one.
            lock (Gate)
            {
                if (_app != null)
                {
                    return _app;
                }

                IPlaybackAccounts accounts = PluginLocator.Resolve<IPlaybackAccounts>();
                IPlaybackCatalog catalog = PluginLocator.Resolve<IPlaybackCatalog>();
                IPlaybackLog log = PluginLocator.Resolve<IPlaybackLog>();
                if (accounts == null || catalog == null || log == null)
                {
                    return null;
                }

                var context = new PlaybackContext(accounts, catalog, log,
                    AssetSourceFactory.Create(System.Reflection.Assembly.GetExecutingAssembly()),
                    new SystemClock());
                // _log is set before _app, under the same lock, so error replies after a
                // successful build can log.
                _log = log;
                _app = PlaybackApp.Create(context, PluginLocator.ResolveAll<IPlaybackModule>());
                return _app;
            }
        }
    }
}
