/*
 * Takes POSTed images for plate recognition and hands them to the wrapper function held by
 * MyHttpServer.Instance. It answers JSON with success, message and elapsed milliseconds.
 * Recognition turns away other methods with 405. The worker copies base64Data and an optional
 * location, which defaults to "VN", into a dynamic object. Wrapper calls run one at a time under a
 * static lock shared by every request.
 */
using System;
using System.Net;

using ObdeNix.Common.Base;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Controlllers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.ALPR.WebServer.Base;
using System.Diagnostics;
using System.Dynamic;
using ObdeNix.ALPR.WebServer.Helpers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class RecognitionController : BaseController
    {
        private static RecognitionController _instance;
        public static RecognitionController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RecognitionController();
                }

                return _instance;
            }
        }

        // sử dụng lớp đồng bộ hóa để bảo vệ luồng xử lý an nhận kết quả trả về, đảm bảo cho lần này nhận được kết quả rõ ràng
        private static readonly object _lockCS = new object();

        public FQHttpResponse Recognition(HttpListenerContext context)
        {
            if (context.Request.HttpMethod == "POST")
            {
                return this.LicensePlateRecognitionProc(context);
            }
            return FQHttpResponse.MethodNotAllowed();
        }

        FQHttpResponse LicensePlateRecognitionProc(HttpListenerContext context)
        {
            // A missing base64Data key stops the request with 400 before any lock is taken.
            var inpData = base.GetRequestData(context);
            if (!inpData.ContainsKey("base64Data"))
            {
                return FQHttpResponse.BadRequest("Vui lòng truyền base64Data(base64)");
            }
            // The wrapper receives the values under the member names imgData and location.
            dynamic wrapperParams = new ExpandoObject();
            wrapperParams.imgData = inpData["base64Data"];
            wrapperParams.location = inpData.ContainsKey("location") ? inpData["location"] : "VN";
            // The timer starts before the lock, so the reported time also counts any wait behind
            // other requests.
            Stopwatch s = Stopwatch.StartNew();
            APIResponse apiRes = null;
            try
            {
                lock (_lockCS)
                {
                    // With no wrapper registered, the reply is a failed result rather than an
                    // exception.
                    if (MyHttpServer.Instance.WrapperFunc != null)
                    {
                        apiRes = MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.RECOGNITION, wrapperParams);
                    }
                    else
                    {
                        apiRes = new APIResponse(false, "RecognitionFunc is null");
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception from the wrapper becomes a failed result carrying its message, so
                // the caller still gets the same JSON shape.
                apiRes = new APIResponse(false, ex.Message);
            }
            s.Stop();
            return FQHttpResponse.Json(new { success = apiRes.success, time = s.ElapsedMilliseconds, message = apiRes.message  });
        }

    }
}
