/*
 * Nancy REST API under /rest that serves instrument data at two access levels. Each data route
 * reads the ElevatedUser header: TRUE asks for the elevated instrument set and FALSE for the view
 * set, and the claim only counts if HttpServerSupport validates the request for the matching
 * access right. Requests that match neither level get 401 Unauthorized, and matched data is
 * returned as a JSON string. Digest and authenticate requests are passed straight to
 * HttpServerSupport.
 */
using CADashboard.Models;
using Mimera.UNICORN.Security.Http;
using Nancy;
using Newtonsoft.Json;
using System.Linq;

namespace CADashboard.Modules
{
  public class RestModule : NancyModule
  {
    /// <summary>
    /// UserRole and ViewAccess hold the same string, so the view check asks for the dashboard right
    /// under the dashboard role.
    /// </summary>
    private const string UserRole = "dashboard";
    private const string ElevatedAccess = "control";
    private const string ViewAccess = "dashboard";

    public CADashboardAccess Access { get; set; }

    public IHttpServerSupport HttpServerSupport { get; set; }

    public RestModule(CADashboardAccess access) : base("/rest")
    {
      Access = access;
      // Built from Access.AccessControl, so Access must be assigned before this line and before
      // any route is validated.
      HttpServerSupport = new HttpServerSupport(Access.AccessControl);
      RegisterRoutes();
    }

    private void RegisterRoutes()
    {
      Get["/GETDIGEST"] = _ => HttpServerSupport.GetDigestRequest(Request);
      Get["/AUTHENTICATE"] = _ => HttpServerSupport.GetAuthenticateRequest(Request);
      // Returns the string True or False; only elevated validation is checked, so a valid
      // view-only session still gets False.
      Get["/PRIVILEGE"] = _ => GetPrivilege(Request);

      Get["/ALLINSTRUMENTS"] = (p) => GetAllInstruments(Request);
      Get["/INSTRUMENT/{id}"] = (p) => GetInstrument(Request, p.id);
      Get["/INSTRUMENT/{id}/RUNDATA"] = (p) => GetInstrumentRunData(Request, p.id);
      Get["/INSTRUMENT/{id}/RUNCURVE"] = (p) => GetRunCurve(Request, p.id);
      Get["/INSTRUMENT/{id}/ALERTS"] = (p) => GetInstrumentAlerts(Request, p.id);
      Get["/INSTRUMENT/{id}/USAGEDATA"] = (p) => GetInstrumentUsageData(Request, p.id);
    }

    private object GetPrivilege(Request request)
    {
      if (ValidateSessionElevated(request))
        return true.ToString();
      return false.ToString();

    }
    private object GetInstrument(Request request, string id)
    {
      // Elevated is tried first; a header of TRUE that fails elevated validation does not fall
      // back to view, because IsView requires FALSE.
      if (IsElevated(request))
      {
        return JsonConvert.SerializeObject(InstrumentElevated(id));
      }
      if (IsView(request))
      {
        return JsonConvert.SerializeObject(InstrumentView(id));
      }
      return HttpStatusCode.Unauthorized;
    }
    private bool IsView(Request request)
    {
      string elevated = request.Headers["ElevatedUser"].FirstOrDefault();

      // A missing header yields null and refuses access; the comparison ignores case, so true and
      // True both match.
      return elevated != null && elevated.ToUpperInvariant() == "FALSE" && ValidateSessionView(request);
    }

    private bool IsElevated(Request request)
    {
      string elevated = request.Headers["ElevatedUser"].FirstOrDefault();

      return elevated != null && elevated.ToUpperInvariant() == "TRUE" && ValidateSessionElevated(request);
    }

    private object GetInstrumentUsageData(Request request, string id)
    {
      Instrument instrument = InstrumentForSession(request, id);
      if (instrument == null)
      {
        return HttpStatusCode.Unauthorized;
      }
      return JsonConvert.SerializeObject(instrument.UsageData);
    }

    private object GetInstrumentAlerts(Request request, string id)
    {
      Instrument instrument = InstrumentForSession(request, id);
      if (instrument == null)
      {
        return HttpStatusCode.Unauthorized;
      }
      return JsonConvert.SerializeObject(instrument.Alerts);
    }

    private object GetRunCurve(Request request, string id)
    {
      Instrument instrument = InstrumentForSession(request, id);
      if (instrument == null)
      {
        return HttpStatusCode.Unauthorized;
      }
      return JsonConvert.SerializeObject(instrument.RunCurve);
    }

    private object GetInstrumentRunData(Request request, string id)
    {
      Instrument instrument = InstrumentForSession(request, id);
      if (instrument == null)
      {
        return HttpStatusCode.Unauthorized;
      }
      return JsonConvert.SerializeObject(instrument.RunData);
    }

    /// <summary>
    /// Shared by the four sub-resource routes; null means neither access level validated, and each
    /// caller turns it into 401.
    /// </summary>
    private Instrument InstrumentForSession(Request request, string id)
    {
      if (IsElevated(request))
        return InstrumentElevated(id);
      if (IsView(request))
        return InstrumentView(id);
      return null;
    }

    private object GetAllInstruments(Request request)
    {
      if (IsElevated(request))
      {
        return JsonConvert.SerializeObject(Access.GetInstrumentsElevated());
      }
      if (IsView(request))
      {
        return JsonConvert.SerializeObject(Access.GetInstrumentsView());
      }

      return HttpStatusCode.Unauthorized;

    }

    private Instrument InstrumentElevated(string id)
    {
      // The route id is used directly as the key into the collection returned for this access
      // level.
      return Access.GetInstrumentsElevated()[id];
    }
    private Instrument InstrumentView(string id)
    {
      return Access.GetInstrumentsView()[id];
    }

    private bool ValidateSessionId(Request request)
    {
      return IsElevated(request) || IsView(request);
    }

    private bool ValidateSessionElevated(Request request)
    {
      // Both checks validate against the dashboard role and differ only in the access right they
      // require.
      return HttpServerSupport.ValidateRequest(request, UserRole, ElevatedAccess);
    }

    private bool ValidateSessionView(Request request)
    {
      return HttpServerSupport.ValidateRequest(request, UserRole, ViewAccess);
    }
  }
}
