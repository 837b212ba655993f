/*
 * Returns visit-customer history between the fromTime and toTime query values as JSON. Both values
 * are parsed with Utils.ConvertStringToDateTime and searched through a new
 * VisitCustomerRepository, with fixed arguments 0 and 100. The class has no base controller and is
 * reached through its lazily created Instance.
 */
using ObdeNix.ALPR.Repository.Base;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Base;
using System;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    class VisitCustomerController
    {
        private static VisitCustomerController _instance;

        public FQHttpResponse GetVisitCustomers(HttpListenerContext context)
        {
            // Both bounds are checked for presence before either is parsed, so a missing one
            // returns 400 without touching the repository.
            if (context.Request.QueryString["fromTime"] == null)
            {
                return FQHttpResponse.BadRequest("fromTime is required");
            }

            if (context.Request.QueryString["toTime"] == null)
            {
                return FQHttpResponse.BadRequest("toTime is required");
            }
            // How malformed text is handled depends on ConvertStringToDateTime; this method adds
            // no check of its own.
            DateTime fromTime = Utils.ConvertStringToDateTime(context.Request.QueryString["fromTime"]);
            DateTime toTime = Utils.ConvertStringToDateTime(context.Request.QueryString["toTime"]);

            // A fresh repository is created for each request rather than kept on the instance.
            var repository = new VisitCustomerRepository();
            return FQHttpResponse.Json(repository.Search(new SearchVisitCustHistoryParams() { 
                FromTime  = fromTime,
                ToTime = toTime,
            }, 0, 100));
        }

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
    }
}
