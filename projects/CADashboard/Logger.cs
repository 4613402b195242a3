/*
 * Shared logger slot; it stays null until some code assigns it.
 */
using Microsoft.Extensions.Logging;

namespace CADashboard
{
  internal static class Logger
  {
    internal static ILogger Instance { get; set; }
  }
}
