/*
 * Holds a process-wide ILogger; callers use Instance without checking for null.
 */
using Microsoft.Extensions.Logging;

namespace DataLinkAdapter
{
    internal static class Logger
    {
        internal static ILogger Instance { get; set; }
    }
}
