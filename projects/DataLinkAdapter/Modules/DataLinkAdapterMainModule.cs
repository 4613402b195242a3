using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.UNICORN.Security.Http;
using Nancy;
using Nancy.Extensions;
using System.Collections.Generic;

namespace DataLinkAdapter.Modules
{
    /// <summary>
    /// Data link adapter main module handling all REST requests.
    /// </summary>
    public class DataLinkAdapterMainModule : NancyModule
    {
        /// <summary>
        /// Request names passed to IGatewayAccess.Post to tell the three kinds of instrument update
        /// apart.
        /// </summary>
        private const string REQUEST_UPDATE_INSTRUMENT_USAGE_DATA = "updateinstrumentusagedata";
        private const string REQUEST_UPDATE_INSTRUMENT_CURVE_DATA = "updateinstrumentcurvedata";
        private const string REQUEST_UPDATE_INSTRUMENT = "updateinstrument";
        private const string RESPONSE_OK = "OK";

        public IList<IAdapter> Adapters { get; }

        /// <summary>
        /// Gets or sets the HTTP server support.
        /// </summary>
        /// <value>
        /// The HTTP server support.
        /// </value>
        public IHttpServerSupport HttpServerSupport { get; set; }

        public DataLinkAdapterMainModule(IList<IAdapter> adapters)
        {
            Adapters = adapters;

            // Built on the shared DataLinkAdapterAccess access control, so digest, authenticate
            // and session checks all use the same rules.
            HttpServerSupport = new HttpServerSupport(DataLinkAdapterAccess.Instance.AccessControl);

            RegisterRoutes();
        }

        private void RegisterRoutes()
        {
            Get["/"] = p => View["DataLinkAdapterViews/rest.html"];

            // Unlike the POST routes below, these two do not pass through ValidateSessionId.
            Get["rest/GETDIGEST"] = _ => HttpServerSupport.GetDigestRequest(Request);
            Get["rest/AUTHENTICATE"] = _ => HttpServerSupport.GetAuthenticateRequest(Request);
            Post["/rest/INSTRUMENT/{id}"] = _ => UpdateInstrument(Request);
            Post["/rest/INSTRUMENT/{id}/RUNCURVE"] = _ => UpdateInstrumentRunCurve(Request);
            Post["/rest/INSTRUMENT/{id}/USAGEDATA"] = _ => UpdateInstrumentUsageData(Request);
        }

        /// <summary>
        /// Forwards the raw body to every published API of every adapter. Each API must be an
        /// IGatewayAccess or the cast throws. OK is returned even when there are no adapters or
        /// APIs.
        /// </summary>
        private object UpdateInstrumentUsageData(Request request)
        {
            if (!ValidateSessionId(request))
            {
                return HttpStatusCode.Unauthorized;
            }

            foreach (var adapter in Adapters)
            {
                foreach (var api in adapter.GetPublishedApi())
                {
                    var gatewayApi = (IGatewayAccess)api;
                    var ccOutput = request.Body.AsString();
                    gatewayApi.Post(ccOutput, REQUEST_UPDATE_INSTRUMENT_USAGE_DATA);
                }
            }

            return Response.AsText(RESPONSE_OK);
        }

        /// <summary>
        /// Same forwarding as the usage data handler, tagged as curve data.
        /// </summary>
        private object UpdateInstrumentRunCurve(Request request)
        {
            if(!ValidateSessionId(request))
            {
                return HttpStatusCode.Unauthorized;
            }

            foreach (var adapter in Adapters)
            {
                foreach (var api in adapter.GetPublishedApi())
                {
                    var gatewayApi = (IGatewayAccess)api;
                    var ccOutput = request.Body.AsString();
                    gatewayApi.Post(ccOutput, REQUEST_UPDATE_INSTRUMENT_CURVE_DATA);
                }
            }

            return Response.AsText(RESPONSE_OK);
        }

        /// <summary>
        /// Same forwarding again, tagged as a plain instrument update.
        /// </summary>
        private object UpdateInstrument(Request request)
        {
            if (!ValidateSessionId(request))
            {
                return HttpStatusCode.Unauthorized;
            }

            foreach (var adapter in Adapters)
            {
                foreach (var api in adapter.GetPublishedApi())
                {
                    var gatewayApi = (IGatewayAccess)api;
                    var ccOutput = request.Body.AsString();
                    gatewayApi.Post(ccOutput, REQUEST_UPDATE_INSTRUMENT);
                }
            }

            return Response.AsText(RESPONSE_OK);
        }

        /// <summary>
        /// Fails when the request does not pass validation for "system" and "dashboard"; callers
        /// then return 401 before any adapter is reached.
        /// </summary>
        private bool ValidateSessionId(Request request)
        {
            return HttpServerSupport.ValidateRequest(request, "system", "dashboard");
        }
    }
}
