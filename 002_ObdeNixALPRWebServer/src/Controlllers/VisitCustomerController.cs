/*
 * Returns visit-customer history as JSON for the window given by the fromTime and toTime query
 * values. Both values are required. Each is parsed by Utils.ConvertStringToDateTime and passed in
 * SearchVisitCustHistoryParams to a new VisitCustomerRepository made for each request. Unlike the
 * other controllers, it has no base class and reads the query directly.
 */
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Base;
using System;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class VisitCustomerController
    {
        private static VisitCustomerController _instance;
        public static VisitCustomerController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VisitCustomerController();
                }

                return _instance;
            }
        }

        public FQHttpResponse GetVisitCustomers(HttpListenerContext context)
        {

            // Only absence is rejected here; a present but empty or malformed value goes straight
            // to the converter.
            if (context.Request.QueryString["fromTime"] == null)
            {
                return FQHttpResponse.BadRequest("fromTime is required");
            }
            if(context.Request.QueryString["toTime"] == null)
            {
                return FQHttpResponse.BadRequest("toTime is required");
            }
            DateTime fromTime = Utils.ConvertStringToDateTime(context.Request.QueryString["fromTime"]);
            DateTime toTime = Utils.ConvertStringToDateTime(context.Request.QueryString["toTime"]);
            SearchVisitCustHistoryParams searchParams = new SearchVisitCustHistoryParams { FromTime = fromTime, ToTime = toTime };
            VisitCustomerRepository repo = new VisitCustomerRepository();
            // Both numeric arguments are fixed, and no query value changes them.
            var data = repo.Search(searchParams, 0, 100);
            return FQHttpResponse.Json(data);
        }

    }
}
