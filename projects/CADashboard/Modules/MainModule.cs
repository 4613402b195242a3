/*
 * Nancy module for the browser front end: the root path returns the login page, /app the main
 * page, and /about the about page, while help, certificate and version files are returned as file
 * responses.
 */
using CADashboard.Models;
using Nancy;

namespace CADashboard.Modules
{
 public class MainModule : NancyModule
  {
 public MainModule(CADashboardAccess access)
   {
    Access = access;
    RegisterRoutes();
   }

 public CADashboardAccess Access { get; set; }

 private void RegisterRoutes()
   {
    Get["/"] = (p) => View["login.html"];
    Get["/app"] = (p) => View["index.html"];
    Get["/about"] = (p) => View["about.html"];
    Get["/help"] = _ => new Nancy.Responses.GenericFileResponse("help.pdf");
    Get["/cert.der"] = _ => new Nancy.Responses.GenericFileResponse("cert.der");
    Get["/version.json"] = _ => new Nancy.Responses.GenericFileResponse("version.json");
   }
  }
}
