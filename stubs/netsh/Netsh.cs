// Stand-in for Windows' netsh.exe, only the "http" commands the adapters (CADashboard, DataLinkAdapter) run:
//   netsh http add urlacl url=U user=X         succeeds (nothing to reserve: HttpListener needs no URL reservation here)
//   netsh http delete urlacl url=U             succeeds
//   netsh http add sslcert ipport=A:PORT certhash=H [appid=G]
//                                              binds the certificate whose thumbprint is H (LocalMachine\My)
//                                              to PORT the way Mono's HttpListener reads it: PORT.cer and PORT.pvk in
//                                              ~/.config/.mono/httplistener. The private key is the certificate's own, else
//                                              the one Mono's machine key store holds for it (key container named H).
//   netsh http delete sslcert ipport=A:PORT    unbinds (removes both files)
// Exit code 0 on success, 1 with the reason on stderr otherwise.
namespace Netsh
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// The netsh stand-in.
    /// </summary>
    public static class Program
    {
        private const uint PVK_MAGIC = 0xb0b5f11e;
        private const uint AT_KEYEXCHANGE = 1;

        /// <summary>Runs one netsh command.</summary>
        /// <param name="args">The command words.</param>
        /// <returns>0 on success, otherwise 1.</returns>
        public static int Main(string[] args)
        {
            try
            {
                string command = string.Join(" ", args.TakeWhile(a => !a.Contains("=")).Select(a => a.ToLowerInvariant()));
                switch (command)
                {
                    // Real netsh checks the url and user parameters and refuses a duplicate
                    // reservation; this stub succeeds on any arguments.
                    case "http add urlacl":
                        Console.WriteLine("URL reservation successfully added");
                        return 0;
                    case "http delete urlacl":
                        Console.WriteLine("URL reservation successfully deleted");
                        return 0;
                    case "http add sslcert":
                        // An existing binding of the port is overwritten here, while real netsh
                        // refuses to add a binding that already exists.
                        Bind(Port(args), Value(args, "certhash"));
                        Console.WriteLine("SSL Certificate successfully added");
                        return 0;
                    case "http delete sslcert":
                        string port = Port(args);
                        // File.Delete ignores missing files, so unbinding a port that was never
                        // bound succeeds here, where real netsh reports a failure.
                        File.Delete(Path.Combine(BindingFolder, port + ".cer"));
                        File.Delete(Path.Combine(BindingFolder, port + ".pvk"));
                        Console.WriteLine("SSL Certificate successfully deleted");
                        return 0;
                    default:
                        throw new ArgumentException($"The following command was not found: {string.Join(" ", args)}");
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        private static string BindingFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");

        private static string Value(string[] args, string name) =>
            args.Where(a => a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring(name.Length + 1).Trim('"')).FirstOrDefault();

        private static string Port(string[] args)
        {
            string ipport = Value(args, "ipport") ?? string.Empty;
            string port = ipport.Substring(ipport.LastIndexOf(':') + 1);
            return int.TryParse(port, out int number) && number > 0 && number <= 65535 ? port : throw new ArgumentException("The parameter is incorrect: ipport.");
        }

        private static void Bind(string port, string certhash)
        {
            if (string.IsNullOrEmpty(certhash))
            {
                throw new ArgumentException("The parameter is incorrect: certhash.");
            }

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, certhash, false).OfType<X509Certificate2>().FirstOrDefault()
                ?? throw new ArgumentException($"SSL Certificate add failed: no certificate {certhash} in LocalMachine\\My.");
            store.Close();

            RSA key = certificate.HasPrivateKey
                ? (RSA)certificate.PrivateKey
                : new RSACryptoServiceProvider(new CspParameters { KeyContainerName = certificate.Thumbprint, Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey });
            var exportable = new RSACryptoServiceProvider();
            exportable.ImportParameters(key.ExportParameters(true));
            byte[] blob = exportable.ExportCspBlob(true);

            Directory.CreateDirectory(BindingFolder);
            File.WriteAllBytes(Path.Combine(BindingFolder, port + ".cer"), certificate.RawData);
            using (var pvk = new BinaryWriter(File.Create(Path.Combine(BindingFolder, port + ".pvk"))))
            {
                // PVK header: magic, reserved, key type, not encrypted, no salt, key length; then the private key blob.
                foreach (uint word in new[] { PVK_MAGIC, 0u, AT_KEYEXCHANGE, 0u, 0u, (uint)blob.Length })
                {
                    pvk.Write(word);
                }

                pvk.Write(blob);
            }
        }
    }
}
