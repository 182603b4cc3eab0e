/*
 * Copies a buffered reply onto an HttpListenerResponse and ends the response in one of three ways:
 * closed normally, replaced by a 500 JSON body, or aborted. Client disconnects and disposed
 * responses are logged and then closed as usual. Any other failure switches to ReplyFailure, which
 * closes or aborts the response itself. Logging is wrapped so that a failing log cannot break this
 * path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    public static class ListenerResponseWriter
    {
        /// <summary>
        /// Discard a response whose body could not be delivered in full. A
        /// Content-Length already sent with a short body is a protocol error,
        /// so the connection is dropped rather than reused.
        /// </summary>
        public static void Abort(HttpListenerResponse response)
        {
            try
            {
                // Drops the connection instead of completing the exchange.
                response.Abort();
            }
            catch (Exception ex)
            {
                // Trace is used because no playback log is available here.
                Trace.TraceError("playback: could not abort the response: " + ex);
            }
        }

        public static void Write(HttpListenerResponse response, PlaybackReply reply, IPlaybackLog log)
        {
            bool aborted = false;

            try
            {
                response.StatusCode = reply.Status;

                if (reply.ContentType != null)
                {
                    response.ContentType = reply.ContentType;
                }

                foreach (KeyValuePair<string, string> header in reply.Headers)
                {
                    response.AddHeader(header.Key, header.Value);
                }

                foreach (string cookie in reply.SetCookies)
                {
                    // AppendHeader keeps each cookie as its own Set-Cookie line, where AddHeader
                    // would replace an earlier value of the same name.
                    response.AppendHeader("Set-Cookie", cookie);
                }

                byte[] body = reply.Body ?? new byte[0];
                // Set before writing, since HttpListener sends the headers with the first write
                // and the length cannot change after that; a null body goes out as length 0.
                response.ContentLength64 = body.Length;

                if (body.Length > 0)
                {
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
            catch (HttpListenerException ex)
            {
                // The client went away mid-response; nothing else to do.
                LogInfo(log, "playback client disconnected: " + ex.Message);
            }
            catch (System.IO.IOException ex)
            {
                LogInfo(log, "playback client disconnected: " + ex.Message);
            }
            catch (ObjectDisposedException ex)
            {
                LogInfo(log, "playback response already closed: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogError(log, ex);
                // Marks that ReplyFailure owns the close, so the finally block does not close the
                // output a second time.
                aborted = true;
                ReplyFailure(response, log);
            }
            finally
            {
                if (!aborted)
                {
                    CloseOutput(response, log);
                }
            }
        }

        private static void ReplyFailure(HttpListenerResponse response, IPlaybackLog log)
        {
            try
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"error\":\"server_error\"}");
                // Drops the reply's own headers, such as Retry-After or Cache-Control, so the 500
                // carries none of them. If the headers have already gone out, these setters throw
                // and the response is aborted instead.
                response.Headers.Clear();
                response.StatusCode = 500;
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.OutputStream.Close();
            }
            catch (Exception responseFailure)
            {
                LogInfo(log, "playback error reply could not be sent, aborting: " + responseFailure.Message);
                Abort(response);
            }
        }

        private static void CloseOutput(HttpListenerResponse response, IPlaybackLog log)
        {
            try
            {
                response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                LogInfo(log, "playback response could not be closed cleanly: " + ex.Message);
                // A close that fails, for example on a partly written body, ends in an abort so
                // the connection is not reused.
                Abort(response);
            }
        }

        /// <summary>The log must never take a response down with it.</summary>
        private static void LogInfo(IPlaybackLog log, string message)
        {
            try
            {
                // A null log is allowed and simply skips the message.
                if (log != null)
                {
                    log.Info(message);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("playback: logging failed: " + ex);
            }
        }

        /// <summary>The log must never take a response down with it.</summary>
        private static void LogError(IPlaybackLog log, Exception failure)
        {
            try
            {
                if (log != null)
                {
                    log.Error(failure);
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("playback: logging failed: " + ex);
            }
        }
    }
}
