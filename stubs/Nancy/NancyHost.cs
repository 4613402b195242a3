// Stand-in for Nancy 1.x self hosting (Nancy.Hosting.Self: NancyHost, HostConfiguration, UrlReservations) over
// System.Net.HttpListener. Under Mono an https prefix is served with the certificate bound to its port in
// ~/.config/.mono/httplistener/PORT.cer and PORT.pvk (see stubs/netsh).
namespace Nancy.Hosting.Self
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Nancy.IO;

    /// <summary>
    /// Settings of a self-hosted application.
    /// </summary>
    public class HostConfiguration
    {
        /// <summary>Gets or sets how URL reservations are made (for http.sys on Windows; nothing to reserve here).</summary>
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();

        /// <summary>Gets or sets a value indicating whether client certificates are asked for (no caller reads them).</summary>
        public bool EnableClientCertificates { get; set; }
    }

    /// <summary>
    /// URL reservation settings.
    /// </summary>
    public class UrlReservations
    {
        /// <summary>Gets or sets a value indicating whether missing reservations are created.</summary>
        public bool CreateAutomatically { get; set; }
    }

    /// <summary>
    /// Serves an application at base URIs.
    /// </summary>
    public class NancyHost : IDisposable
    {
        private readonly DefaultNancyBootstrapper mBootstrapper;
        private readonly Uri[] mBaseUris;
        private HttpListener mListener;

        /// <summary>
        /// Initializes a new instance of the <see cref="NancyHost"/> class.
        /// </summary>
        /// <param name="bootstrapper">The application.</param>
        /// <param name="configuration">The host settings.</param>
        /// <param name="baseUris">The URIs to listen at.</param>
        public NancyHost(DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            mBootstrapper = bootstrapper;
            mBaseUris = baseUris;
        }

        /// <summary>
        /// Starts listening; an <see cref="HttpListenerException"/> when a base URI's port is taken.
        /// </summary>
        public void Start()
        {
            mBootstrapper.Initialise();
            var listener = new HttpListener();
            foreach (var uri in mBaseUris)
            {
                listener.Prefixes.Add(uri.ToString().TrimEnd('/') + "/");
            }

            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                listener.Close();
                throw new HttpListenerException(ex.ErrorCode, ex.Message);
            }

            mListener = listener;
            Task.Run(() => Listen(listener));
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            mListener?.Close();
            mListener = null;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose() => Stop();

        private async Task Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => (IEnumerable<string>)context.Request.Headers.GetValues(k));
                var request = new Request(context.Request.HttpMethod, context.Request.Url.AbsolutePath, headers,
                    new RequestStream(body.ToArray()), context.Request.RemoteEndPoint?.Address.ToString());

                var response = mBootstrapper.Handle(request);
                var content = new MemoryStream();
                response.Contents(content);
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    context.Response.AddHeader(header.Key, header.Value);
                }

                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content.ToArray(), 0, (int)content.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }
}
