/*
 * Posts objects as JSON to one fixed URI with a session header from IHttpClientSupport, on a
 * thread pool thread rather than the caller's. A web error is logged once per distinct message
 * until a post succeeds. A repeated 401 more than a minute after the last log triggers a reconnect
 * and clears the audit log filter. Any other failure is logged every time.
 */
using System;
using GE.Healthcare.UNICORN.PluginAPI;
using Newtonsoft.Json;
using System.Net;
using System.Collections.Generic;
using DashboardExtension.Models;
using Mimera.UNICORN.Security.AuditLogging;
using System.Threading.Tasks;
using Mimera.UNICORN.Security.Http;

namespace DashboardExtension.Code
{
    internal class GatewayPublisher<TPublishData>
        where TPublishData : class
    {
        private readonly string mRequestUriString;
        private readonly IHttpClientSupport mHttpClientSupport;
        private readonly ILogTextMessageAPI mLogger;
        /// <summary>
        /// Seconds between handling repeats of the same web error, and also the number of
        /// reconnects between two "Reconnecting" log lines.
        /// </summary>
        private const int WEB_EXCEPTION_NO_LOGGING_TIME_SPAN = 60;
        private int mNoLoggingExtension = 0;
        private DateTime mWebExceptionTimeStamp = DateTime.Now.AddSeconds(-WEB_EXCEPTION_NO_LOGGING_TIME_SPAN);
        private readonly IAuditLoggerFilter mAuditLoggerFilter;
        /// <summary>
        /// Web error texts already logged since the last successful post. It is guarded by locking
        /// on itself, because posts run in parallel on the thread pool.
        /// </summary>
        private HashSet<string> mWebExceptionMessageFilter = new HashSet<string>();

        public GatewayPublisher(string requestUriString, IHttpClientSupport httpClientSupport, ILogTextMessageAPI logger, IAuditLoggerFilter auditLoggerFilter)
        {
            mRequestUriString = requestUriString;
            mHttpClientSupport = httpClientSupport;
            mLogger = logger;
            mAuditLoggerFilter = auditLoggerFilter;
        }

        /// <summary>
        /// Fire-and-forget: async void returns to the caller at the first await, so the caller
        /// never waits for the network. DoPublishData catches its own exceptions.
        /// </summary>
        internal async void PublishData(TPublishData state)
        {
            await AsyncPublishData(state);
        }

        private Task AsyncPublishData(TPublishData state)
        {
            return Task.Run(() =>
            {
                DoPublishData(state);
            });
        }

        private void DoPublishData(TPublishData data)
        {
            try
            {
                var httpWebRequest = WebRequest.Create(mRequestUriString);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                mHttpClientSupport.AddSessionHeader(httpWebRequest);

                using (var streamWriter = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    string json;
                    // a manager that refills the data for its next beat holds the same lock
                    lock (data)
                    {
                        json = JsonConvert.SerializeObject(data);
                    }
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // Reads and discards the response body. Reaching the next step means the post
                // succeeded, which clears the error filter so the next failure is logged again.
                using (var webResponse = httpWebRequest.GetResponse())
                {
                    using (var streamReader = new System.IO.StreamReader(webResponse.GetResponseStream()))
                    {
                        streamReader.ReadToEnd();
                    }
                }
                lock (mWebExceptionMessageFilter)
                {
                    mWebExceptionMessageFilter.Clear();
                }
            }
            catch (WebException wexp)
            {
                string message = "Failed to send data to LS Gateway, URI:" + mRequestUriString + " Status:" + wexp.Status + " Details:" + wexp.Message;
                lock (mWebExceptionMessageFilter)
                {
                    // The first time this exact text is seen, it is logged and the quiet period
                    // starts.
                    if (!mWebExceptionMessageFilter.Contains(message))
                    {
                        mLogger.LogErrorToUNICORNLog(message);
                        mWebExceptionTimeStamp = DateTime.Now;
                        mWebExceptionMessageFilter.Add(message);
                    }
                    else if (mWebExceptionTimeStamp.AddSeconds(WEB_EXCEPTION_NO_LOGGING_TIME_SPAN) < DateTime.Now)
                    {
                        // The same text repeated after the quiet period restarts the period. Only
                        // a 401 response leads to a reconnect; other repeats stay silent.
                        mWebExceptionTimeStamp = DateTime.Now;
                        var httpWebResponse = wexp.Response as HttpWebResponse;
                        if (httpWebResponse != null && httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Logs on the 1st, 61st and 121st reconnect, as the counter passes 0,
                            // 60 and 120.
                            if (mNoLoggingExtension++ % WEB_EXCEPTION_NO_LOGGING_TIME_SPAN == 0)
                                mLogger.LogErrorToUNICORNLog("Reconnecting to My Instruments dashboard");
                            mHttpClientSupport.Connect();
                            mAuditLoggerFilter.Clear();
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // A non-web failure is logged every time, with its exception.
                mLogger.LogErrorToUNICORNLog("Failed to send data to LS Gateway, URI:" + mRequestUriString, exp);
            }
        }
    }
}
