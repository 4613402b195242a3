/*
 * Tests the security library end to end, with one DefaultAccessControl per test that holds user
 * "op" built from a configuration line. Logins follow digest order: fetch a nonce for a user and
 * client, compute the response from the stored hash, then exchange it for a session. Sessions are
 * then checked by role, privilege and client id, killed, or left to expire. The HTTP test runs a
 * local HttpListener on a background thread that routes paths to HttpServerSupport. The WebSocket
 * tests skip the network and call WsServerSupport in process through Requester. The remaining
 * tests cover user files, malformed user lines, password rules, encryption round trips and console
 * audit output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Mimera.UNICORN.Security.AccessControl;
using Mimera.UNICORN.Security.AuditLogging;
using Mimera.UNICORN.Security.Authentication;
using Mimera.UNICORN.Security.Authorization;
using Mimera.UNICORN.Security.Http;
using Mimera.UNICORN.Security.PasswordValidation;
using Mimera.UNICORN.Security.WebSocket;
using Xunit;

namespace Security.Tests
{
    public class SecurityTests : IDisposable
    {
        private const string Realm = "App";
        /// <summary>
        /// Computed once from user, realm and password. Clients are built from this hash or from
        /// the plaintext password, and both must produce the same digest.
        /// </summary>
        private static readonly string Hash = Encryption.CreateHashedPassword("op", Realm, "Secret12x");
        /// <summary>
        /// The second argument sets idle expiry. S1_IdleSessionExpiresAndRaisesEvents lowers it to
        /// 1 so that a session lapses within the test.
        /// </summary>
        private readonly DefaultAccessControl mAccess = new DefaultAccessControl(new NullAuditLogger(), 60);

        /// <summary>
        /// The line format is user:hash:realm:roles:privileges. Here the roles are system and
        /// reader, and the single privilege is dashboard.
        /// </summary>
        public SecurityTests() => UserConfiguration.AddUsers(mAccess, new Dictionary<string, string> { { "op", $"op:{Hash}:{Realm}:system,reader:dashboard" } });

        public void Dispose() => mAccess.Dispose();

        /// <summary>
        /// The nonce must be fetched before the response is computed, because the response is
        /// derived from it and the session is granted only for that nonce.
        /// </summary>
        private string Login(IAccessControl access, string clientId) =>
            access.GetSession("op", clientId, new AuthenticationClient("op", Realm, Hash).GetAuthenticationResponse(access.GetNonceValue("op", clientId)));

        [Fact]
        public void S1_DigestLoginGivesSessionCheckedByRolePrivilegeAndClientUntilKilled()
        {
            string session = Login(mAccess, "clientA");
            mAccess.ValidateRequest(session, "clientA", "system", "dashboard");
            // A session is bound to the client that opened it, so clientB is refused both for
            // requests and for killing it.
            Assert.Throws<AuthenticationFailedException>(() => mAccess.ValidateRequest(session, "clientB", "system", "dashboard"));
            Assert.Throws<AuthenticationFailedException>(() => mAccess.KillSession(session, "clientB"));
            mAccess.KillSession(session, "clientA");
            Assert.False(mAccess.IsSessionAlive(session));
            Assert.Throws<AuthenticationFailedException>(() => mAccess.ValidateRequest(session, "clientA", "system", "dashboard"));
        }

        [Fact]
        public void S1_IdleSessionExpiresAndRaisesEvents()
        {
            using (var access = new DefaultAccessControl(new NullAuditLogger(), 1))
            {
                var events = new Events();
                // Added without roles or privileges, so the final check passes null for both and
                // fails only because the session has gone.
                access.AddUser("op", Realm, Hash);
                access.SubscribeForSessionEvents(events);
                string session = Login(access, "c");
                // Waits up to 5000 ms for expiry instead of sleeping a fixed time. Removed is set
                // by the SessionRemoved callback.
                Assert.True(events.Removed.WaitOne(5000));
                Assert.Equal(new[] { "added op c " + session, "removed op c " + session }, events.Seen);
                Assert.Throws<AuthenticationFailedException>(() => access.ValidateRequest(session, "c", null, null));
            }
        }

        [Fact]
        public void S1_MissingRoleAndMissingPrivilegeAreRefusedApart()
        {
            string session = Login(mAccess, "c");
            // Role admin is missing in the first call. In the second, role reader exists but
            // privilege view does not, and each case gets its own message.
            Assert.Equal("Users role not authorized", Assert.Throws<AuthorizationFailedException>(() => mAccess.ValidateRequest(session, "c", "admin", "dashboard")).Message);
            Assert.Equal("Users privilege not authorized", Assert.Throws<AuthorizationFailedException>(() => mAccess.ValidateRequest(session, "c", "reader", "view")).Message);
        }

        [Fact]
        public void S1_ReusedSupersededOrWrongResponseIsRefused()
        {
            var client = new AuthenticationClient("op", Realm, Hash);
            string response = client.GetAuthenticationResponse(mAccess.GetNonceValue("op", "c"));
            mAccess.GetSession("op", "c", response);
            // A response can be used only once; the second use finds no pending digest.
            Assert.Equal("Nonexistent digest", Assert.Throws<AuthenticationFailedException>(() => mAccess.GetSession("op", "c", response)).Message);
            string old = client.GetAuthenticationResponse(mAccess.GetNonceValue("op", "c"));
            // Fetching a new nonce supersedes the one that old was computed from, so old now fails
            // as an invalid digest.
            mAccess.GetNonceValue("op", "c");
            Assert.Equal("Invalid digest", Assert.Throws<AuthenticationFailedException>(() => mAccess.GetSession("op", "c", old)).Message);
            // A hash from the wrong password yields a response that the server rejects.
            string wrong = new AuthenticationClient("op", Realm, Encryption.CreateHashedPassword("op", Realm, "guess")).GetAuthenticationResponse(mAccess.GetNonceValue("op", "c"));
            Assert.Throws<AuthenticationFailedException>(() => mAccess.GetSession("op", "c", wrong));
        }

        [Fact]
        public void S2_HttpClientLogsInToHttpServerSupportAndDisconnects()
        {
            string url = $"http://127.0.0.1:{Ports.Free()}/";
            var server = new HttpServerSupport(mAccess);
            var results = new List<bool>();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // A background thread serves requests until listener.Close in the finally block makes
            // GetContext throw, which ends the loop.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    // Copies the listener's headers and remote address into a Nancy.Request, which
                    // is what HttpServerSupport reads.
                    var headers = context.Request.Headers.AllKeys.ToDictionary(k => k, k => (IEnumerable<string>)context.Request.Headers.GetValues(k));
                    var request = new Nancy.Request(headers, context.Request.RemoteEndPoint.Address.ToString());
                    object result = "{}";
                    switch (context.Request.Url.AbsolutePath)
                    {
                        case "/GETDIGEST": result = server.GetDigestRequest(request); break;
                        case "/AUTHENTICATE": result = server.GetAuthenticateRequest(request); break;
                        case "/KILL": server.KillSession(request); break;
                        // Any other path counts as a data request, and its validation result is
                        // recorded for the assertion below.
                        default: lock (results) results.Add(server.ValidateRequest(request, "system", "dashboard")); break;
                    }
                    // A status code result becomes the response status with no body. Any other
                    // result, including the "{}" default, is written as the body.
                    if (result is Nancy.HttpStatusCode code)
                        context.Response.StatusCode = (int)code;
                    else
                        using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write((string)result);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            try
            {
                var client = new HttpClientSupport("op", "Secret12x", url + "GETDIGEST", url + "AUTHENTICATE", url + "KILL", new NullAuditLogger());
                client.Connect();
                // Each data request carries the session header that the client currently holds.
                void Get() { var request = WebRequest.Create(url + "data"); client.AddSessionHeader(request); request.GetResponse().Close(); }
                Get();
                client.Disconnect();
                Get();
                // The first request is validated and the one after Disconnect is refused, which
                // shows that Disconnect killed the session on the server.
                Assert.Equal(new[] { true, false }, results);
                var intruder = new HttpClientSupport("op", "guess", url + "GETDIGEST", url + "AUTHENTICATE", url + "KILL", new NullAuditLogger());
                // With the wrong password, Connect surfaces the server's 401 as a WebException.
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)Assert.Throws<WebException>(() => intruder.Connect()).Response).StatusCode);
            }
            finally { listener.Close(); }
        }

        [Fact]
        public void S3_WsClientLogsInToWsServerSupportOverRequesterAndDisconnects()
        {
            var server = new WsServerSupport(mAccess);
            var client = new WsClientSupport("op", "Secret12x", new Requester(server, "ws1"), new NullAuditLogger());
            client.Connect();
            // The server sees the client id that Requester was built with. The same session
            // checked under ws2 is refused.
            Assert.True(server.ValidateRequest(client.GetSessionId(), "ws1", "system", "dashboard"));
            Assert.False(server.ValidateRequest(client.GetSessionId(), "ws2", "system", "dashboard"));
            client.Disconnect();
            Assert.False(server.ValidateRequest(client.GetSessionId(), "ws1", "system", "dashboard"));
            // Both a wrong password and an unknown user fail Connect with WsException.
            Assert.Throws<WsException>(() => new WsClientSupport("op", "guess", new Requester(server, "ws1"), new NullAuditLogger()).Connect());
            Assert.Throws<WsException>(() => new WsClientSupport("nobody", "x", new Requester(server, "ws1"), new NullAuditLogger()).Connect());
        }

        [Fact]
        public void S3_UnknownMessageTypeIsRefused() =>
            Assert.Throws<WsException>(() => new WsServerSupport(mAccess).AccessControlRequest(new Message(9, new byte[0]), "ws1"));

        [Fact]
        public void S4_UsersFromConfigFileLogIn()
        {
            string file = Path.GetTempFileName();
            // A temporary configuration file declares a users section as an AppSettingsSection.
            // Each key maps to a user line in the same format the constructor uses.
            File.WriteAllText(file, "<configuration><configSections><section name=\"users\" type=\"System.Configuration.AppSettingsSection, System.Configuration\" /></configSections>"
                + $"<users><add key=\"u1\" value=\"u1:{Encryption.CreateHashedPassword("u1", "Lab", "Pass34word")}:Lab:reader:view\" /></users></configuration>");
            using (var access = new DefaultAccessControl(new NullAuditLogger(), 60))
            {
                UserConfiguration.CreateUsers(access, file);
                // The file is deleted straight after loading, so the login below relies on users
                // already held in memory.
                File.Delete(file);
                Assert.Equal("Lab", access.GetRealm("u1"));
                var server = new WsServerSupport(access);
                var client = new WsClientSupport("u1", "Pass34word", new Requester(server, "c"), new NullAuditLogger());
                client.Connect();
                Assert.True(server.ValidateRequest(client.GetSessionId(), "c", "reader", "view"));
            }
            Assert.Equal("text ä", Encryption.DecryptRfc2898(Encryption.EncryptRfc2898("text ä")));
            // Encrypting the same text twice gives different output, yet both decrypt, as the line
            // above checks for one of them.
            Assert.NotEqual(Encryption.EncryptRfc2898("text ä"), Encryption.EncryptRfc2898("text ä"));
        }

        /// <summary>
        /// Each line breaks the format in one way: the privileges field is missing, the roles field
        /// is empty, or a trailing comma leaves an empty privilege.
        /// </summary>
        [Theory]
        [InlineData("u:h:App:r")]
        [InlineData("u:h:App::p")]
        [InlineData("u:h:App:r:p,")]
        public void S4_MalformedUserLineIsRefusedAndLeavesNoUser(string line)
        {
            Assert.Throws<WsException>(() => UserConfiguration.AddUsers(mAccess, new Dictionary<string, string> { { "u", line } }));
            // GetRealm throwing shows that the refused line added no user.
            Assert.Throws<AuthenticationFailedException>(() => mAccess.GetRealm("u"));
        }

        [Fact]
        public void S5_PasswordRulesAcceptAndRefuseTheirExamples()
        {
            // Each accepted example is paired with near variants that are refused.
            Assert.True(PasswordValidation.IsValid("Ab12_cdE"));
            Assert.False(PasswordValidation.IsValid("Ab12cdEf"));
            Assert.False(PasswordValidation.IsValid("1b12_cdE"));
            Assert.True(PasswordValidation.IsValid("Sample55x", "operator"));
            Assert.False(PasswordValidation.IsValid("Sample55x", "Sample"));
            Assert.False(PasswordValidation.IsValid("Sample5xy", "operator"));
            Assert.False(PasswordValidation.IsValid("Sample55xxxxxxxx", "operator"));
        }

        [Fact]
        public void S6_ConsoleAuditLoggerWritesOneLinePerEntry()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            // Console.Out is swapped so the logger's output can be read. The finally block
            // restores it even if logging throws.
            Console.SetOut(output);
            try
            {
                new ConsoleAuditLogger().Log("Authentication", "a");
                new ConsoleAuditLogger().Trace("Authorization", "b");
            }
            finally { Console.SetOut(previous); }
            // Log writes "[category] message" and Trace writes "[category-TRACE] message", each on
            // its own line.
            Assert.Equal("[Authentication] a" + Environment.NewLine + "[Authorization-TRACE] b" + Environment.NewLine, output.ToString());
        }

        /// <summary>
        /// Replaces the network with a direct call and fixes the client id the server sees for
        /// every message.
        /// </summary>
        private class Requester : IClientRequester
        {
            private readonly WsServerSupport mServer;
            private readonly string mClientId;
            public Requester(WsServerSupport server, string clientId) { mServer = server; mClientId = clientId; }
            public IMessage Request(IMessage request) => mServer.AccessControlRequest(request, mClientId);
        }

        private class Events : ISessionEvents
        {
            public readonly List<string> Seen = new List<string>();
            public readonly ManualResetEvent Removed = new ManualResetEvent(false);
            public void SessionAdded(string userId, string clientId, string sessionId) { lock (Seen) Seen.Add($"added {userId} {clientId} {sessionId}"); }
            /// <summary>
            /// Removed is set only after the entry is added, so a waiter that wakes up sees both
            /// events in Seen.
            /// </summary>
            public void SessionRemoved(string userId, string clientId, string sessionId) { lock (Seen) Seen.Add($"removed {userId} {clientId} {sessionId}"); Removed.Set(); }
        }
    }
}
