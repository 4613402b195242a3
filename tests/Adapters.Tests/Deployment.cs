using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Certificate.Tests;
using GatewayCore.Tests;
using Mimera.Certificate.CertificateUtilities;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.UNICORN.Security.Http;
using Org.BouncyCastle.Asn1.X509;
using Security.Tests;

namespace Adapters.Tests
{
    /// <summary>
    /// For the run: the netsh and cmd stand-ins on PATH; a test CA (in Mono's LocalMachine Root store, where CADashboard finds it,
    /// and in the new-certs Trust store that Mono's TLS trusts) and a localhost certificate issued by it (in LocalMachine My, its key
    /// in Mono's machine key store under its thumbprint, where the netsh stand-in reads it); both adapters' build output in one
    /// deployment folder. Removed at the end. Linked into the UNICORN tests.
    /// </summary>
    public sealed class Deployment : IDisposable
    {
        public static readonly string Repository = FindRepository();
        public readonly X509Certificate2 Ca;
        public readonly X509Certificate2 Server;
        /// <summary>
        /// A new GUID-named folder per instance, so concurrent or leftover runs never share copied
        /// files or configs.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "adapters-" + Guid.NewGuid().ToString("N"));
        public int DataLinkPort;
        public int DashboardPort;
        private const string Routing = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting><MessageRoutes/></MessageRouting></ControlUnitMessageRouting>";

        public Deployment()
        {
            string configuration = Path.GetFileName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(),
                Path.Combine(Repository, "stubs", "netsh", "bin", configuration), Path.Combine(Repository, "stubs", "cmd", "bin", configuration), Environment.GetEnvironmentVariable("PATH")));

            Ca = CertificateUtils.CreateCertificateAuthorityCertificate("Adapters test CA", "CN=Adapters Test CA", null, null, "ca-secret", 1);
            // Mono's TLS cannot load a private key with a parameter that begins with a zero byte (every handshake fails): issue again.
            do
            {
                Server = CertificateUtils.IssueCertificate(Ca, new CertificateInput
                {
                    Strength = 2048, ValidYears = 1, FriendlyName = "localhost", Subject = "CN=localhost", PrivateKeyPassword = "server-secret",
                    SubjectAlternativeNames = new List<string> { "localhost" }, SubjectAlternativeIps = new List<string> { "127.0.0.1" },
                    CertExtendedKeyUsage = new[] { KeyPurposeID.IdKPServerAuth },
                });
            }
            // The pattern "is var" always matches and only binds the exported private parameters;
            // the loop repeats while the first byte of any of the six private parameters is zero.
            // Server is readonly, but a constructor may assign it any number of times.
            while (((RSA)Server.PrivateKey).ExportParameters(true) is var parameters
                && new[] { parameters.D, parameters.P, parameters.Q, parameters.DP, parameters.DQ, parameters.InverseQ }.Any(parameter => parameter[0] == 0));
            CertificateUtils.StoreCertificate(Ca, StoreName.Root, StoreLocation.LocalMachine, false);
            CertificateUtils.StoreCertificate(Server, StoreName.My, StoreLocation.LocalMachine, true);
            // Built from KeyContainer, so the container is named by the thumbprint in the machine
            // key store; Dispose opens the same name to delete it.
            using (var key = new RSACryptoServiceProvider(KeyContainer))
            {
                key.ImportParameters(((RSA)Server.PrivateKey).ExportParameters(true));
                // Without persisting, the imported key would vanish when the provider is disposed
                // at the end of the using block.
                key.PersistKeyInCsp = true;
            }
            Mono.Security.X509.X509StoreManager.NewCurrentUser.TrustedRoot.Import(new Mono.Security.X509.X509Certificate(Ca.RawData));

            Directory.CreateDirectory(Folder);
            foreach (var adapter in new[] { "DataLinkAdapter", "CADashboard" })
            {
                var output = Path.Combine(Repository, "projects", adapter, "bin", configuration);
                foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
                {
                    // Strips the output folder and its separator, e.g. ".../bin/Debug/de/x.dll"
                    // becomes "de/x.dll", so subfolders keep their layout.
                    var target = Path.Combine(Folder, file.Substring(output.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is allowed: a file present in both outputs ends up as
                    // CADashboard's copy, because that adapter is copied second.
                    File.Copy(file, target, true);
                }
            }
        }

        public string DataLinkAdapter => Path.Combine(Folder, "DataLinkAdapter.dll");

        public string CADashboard => Path.Combine(Folder, "CADashboard.dll");

        /// <summary>The parts of both adapter libraries, as the loaders compose a checked library.</summary>
        public AggregateCatalog Parts(params Type[] more) =>
            new AggregateCatalog(new AssemblyCatalog(DataLinkAdapter), new AssemblyCatalog(CADashboard), new TypeCatalog(more));

        /// <summary>
        /// A new CspParameters on every read; it depends on Server, so it may only be used after
        /// Server is issued.
        /// </summary>
        private CspParameters KeyContainer => new CspParameters { KeyContainerName = Server.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore };

        /// <summary>Sets appSettings of an adapter's .dll.config (and users, "id" = "password:realm:roles:privileges").</summary>
        public void Configure(string adapter, IDictionary<string, string> settings, IDictionary<string, string> users = null)
        {
            var path = Path.Combine(Folder, adapter + ".dll.config");
            var document = new XmlDocument();
            document.Load(path);
            // Updates the add element with a matching key or appends a new one; if the section
            // element itself is missing, SelectSingleNode gives null and the append throws.
            void Set(string section, string key, string value)
            {
                var add = (XmlElement)document.SelectSingleNode($"/configuration/{section}/add[@key='{key}']")
                    ?? (XmlElement)document.SelectSingleNode($"/configuration/{section}").AppendChild(document.CreateElement("add"));
                add.SetAttribute("key", key);
                add.SetAttribute("value", value);
            }
            foreach (var setting in settings)
            {
                Set("appSettings", setting.Key, setting.Value);
            }
            foreach (var user in users ?? new Dictionary<string, string>())
            {
                // Value layout "password:realm:roles:privileges"; fewer than four parts makes the
                // indexing below throw.
                var parts = user.Value.Split(':');
                // Stores "id:hash:realm:roles:privileges", the hash made from id, realm (parts[1])
                // and password (parts[0]); e.g. "u" with "p:R:a:b" becomes "u:<hash of u, R,
                // p>:R:a:b".
                Set("users", user.Key, $"{user.Key}:{Mimera.UNICORN.Security.WebSocket.Encryption.CreateHashedPassword(user.Key, parts[1], parts[0])}:{parts[1]}:{parts[2]}:{parts[3]}");
            }
            document.Save(path);
        }

        /// <summary>Starts the real gateway with both adapters (and more parts) behind the check on new ports, the adapters' configs set for the test.</summary>
        internal Gateway Start(Dictionary<string, string> dashboard = null, Dictionary<string, string> dataLink = null, params Type[] more)
        {
            // Fresh ports on every Start; callers read DataLinkPort and DashboardPort afterwards
            // to reach the adapters.
            DataLinkPort = Ports.Free();
            DashboardPort = Ports.Free();
            // Defaults come first and the test's extras after them; GroupBy keeps the last value
            // per key, so extras win. E.g. extra MaxRequests=5 groups as [1000, 5] and gives 5.
            // PortNumber is filtered out of the extras, so the port argument always decides it.
            Dictionary<string, string> Settings(int port, Dictionary<string, string> extra) =>
                new Dictionary<string, string> { ["PortNumber"] = port.ToString(), ["CertFingerprint"] = Server.Thumbprint, ["MaxRequests"] = "1000", ["EnableCleanup"] = "true", ["CleanupDelay"] = "7" }
                    .Concat((extra ?? new Dictionary<string, string>()).Where(e => e.Key != "PortNumber")).GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.Last().Value);
            // A PortNumber in the dashboard settings replaces the free port for CADashboard, while
            // DashboardPort still holds the free one; a non-numeric value makes int.Parse throw.
            Configure("CADashboard", Settings(dashboard != null && dashboard.ContainsKey("PortNumber") ? int.Parse(dashboard["PortNumber"]) : DashboardPort, dashboard));
            Configure("DataLinkAdapter", Settings(DataLinkPort, dataLink), new Dictionary<string, string> { ["reader"] = "Reader#2024:DataLinkAdapter:reader:dashboard" });
            var items = new List<string>
            {
                BehindTheCheck.Item("DataSourceAdapter", "DataLinkAdapter", "DataLinkAdapterFactory", DataLinkAdapter),
                BehindTheCheck.Item("ClientAdapter", "CADashboard", "CADashboardFactory", CADashboard),
            };
            // Each extra type becomes a ClientAdapter named after the type, with a factory name
            // formed by adding "Factory" and its own assembly as the library.
            items.AddRange(more.Select(t => BehindTheCheck.Item("ClientAdapter", t.Name, t.Name + "Factory", t.Assembly.Location)));
            // The catalog is entered only while Gateway.Start runs, which returns once the core is
            // started or stopped and throws if it is not initialized or does not get there in
            // time.
            using (BehindTheCheck.Enter(Parts(more)))
            {
                return Gateway.Start(BehindTheCheck.Deployment(items.ToArray()), Routing);
            }
        }

        /// <summary>Waits until something listens on the port.</summary>
        public static bool Listening(int port) => Gateway.WaitFor(() =>
        {
            // Polled every 20 ms by WaitFor for up to 20 s; the first accepted connection is
            // closed at once and ends the wait with true.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }, 20000);

        /// <summary>Logs in with the security library's HTTP client support, as the UNICORN dashboard extension does.</summary>
        public static HttpClientSupport Login(int port, string user, string password)
        {
            // localhost matches the server certificate's subject and alternative name, which
            // host-name checks in the TLS handshake require.
            var url = $"https://localhost:{port}/rest/";
            var client = new HttpClientSupport(user, password, url + "GETDIGEST", url + "AUTHENTICATE", url + "KILLSESSION", new Mimera.UNICORN.Security.AuditLogging.NullAuditLogger());
            client.Connect();
            return client;
        }

        /// <summary>One HTTPS request; the status, body and headers of the answer (also of an error answer).</summary>
        public static (HttpStatusCode Status, byte[] Body, WebHeaderCollection Headers) Send(string method, string url, string body = null, HttpClientSupport session = null, string elevated = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Without a session the request goes out with no session header.
            session?.AddSessionHeader(request);
            if (elevated != null)
            {
                request.Headers["ElevatedUser"] = elevated;
            }
            if (body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return (response.StatusCode, content.ToArray(), response.Headers);
            }
        }

        public static string Text(byte[] body) => Encoding.UTF8.GetString(body);

        private static string FindRepository()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output until a folder holds the solution file; the tests must
            // run from inside the repository, since past the root Parent is null and the next
            // check throws.
            while (!File.Exists(Path.Combine(folder.FullName, "Mimera.slnx")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            // Mono's HTTP listener keeps each bound certificate as a .cer file named by its port
            // in this folder.
            var bindings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            // CreateDirectory makes sure the folder exists, so GetFiles returns nothing rather
            // than throwing when no binding was made; only files byte-equal to this run's server
            // certificate are matched.
            foreach (var binding in Directory.CreateDirectory(bindings).GetFiles("*.cer").Where(file => File.ReadAllBytes(file.FullName).SequenceEqual(Server.RawData)))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("netsh.exe", $"http delete sslcert ipport=0.0.0.0:{Path.GetFileNameWithoutExtension(binding.Name)}") { UseShellExecute = false }).WaitForExit();
            }
            using (var key = new RSACryptoServiceProvider(KeyContainer))
            {
                // Turning off persistence before Clear removes the container that the constructor
                // created.
                key.PersistKeyInCsp = false;
                key.Clear();
            }
            CertificateUtils.RemoveCertificateFromStore(Server.Thumbprint, StoreName.My, StoreLocation.LocalMachine);
            CertificateUtils.RemoveCertificateFromStore(Ca.Thumbprint, StoreName.Root, StoreLocation.LocalMachine);
            Mono.Security.X509.X509StoreManager.NewCurrentUser.TrustedRoot.Remove(new Mono.Security.X509.X509Certificate(Ca.RawData));
            Directory.Delete(Folder, true);
        }
    }
}
