// The tests' fixture that starts the hub stand-in (stubs/hub, GarsaZo.Hub.exe) in its own process
// on a free loopback port: one hub for all hub tests.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarsaZo.Core.Http;
using GarsaZo.Core.Security;
using Xunit;

namespace GarsaZo.Tests.Hub
{
    // Run apart from the other collections: the catalog test writes the shared catalog cache.
    [CollectionDefinition("hub", DisableParallelization = true)]
    public class HubCollection : ICollectionFixture<HubFixture>
    {
    }

    public sealed class HubFixture : IDisposable
    {
        public const string Password = "Segreta123";
        public const string AdminEmail = "admin@hub.test";
        /// <summary>Test-only key id; never one of the built-in ones.</summary>
        public const string KeyId = "hub-test-only-key";
        private const string SeedHex = "0f1e2d3c4b5a69788796a5b4c3d2e1f00112233445566778899aabbccddeeff0";

        private readonly Process _process;
        private static int _counter;
        private string _adminToken;

        /// <summary>Base URL of the hub, no trailing slash.</summary>
        public string Hub { get; private set; }

        /// <summary>The hub's data folder: the tests put catalogo.json and package files here.</summary>
        public string DataDir { get; private set; }

        public HubFixture()
        {
            byte[] pub, priv;
            ManifestIntegrity.KeyPairFromSeed(HexCodec.HexToBytes(SeedHex), out pub, out priv);
            ReleaseKeyring.Register(KeyId, pub);

            DataDir = Path.Combine(Path.GetTempPath(), "garsazo-hub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Hub = "http://127.0.0.1:" + port;

            string exe = Path.Combine(Path.GetDirectoryName(typeof(HubFixture).Assembly.Location), "GarsaZo.Hub.exe");
            string args = "--url " + Hub + "/ --data \"" + DataDir + "\" --admin " + AdminEmail
                + " --sign-seed " + SeedHex + " --key-id " + KeyId;
            bool mono = Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            _process = Process.Start(psi);

            ManualResetEvent ready = new ManualResetEvent(false);
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("listening ", StringComparison.Ordinal)) ready.Set();
            };
            _process.BeginOutputReadLine();
            if (!ready.WaitOne(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                throw new InvalidOperationException("the hub did not start");
            }
        }

        /// <summary>A fresh address for a new account.</summary>
        public string NewEmail()
        {
            return "utente" + Interlocked.Increment(ref _counter) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@hub.test";
        }

        /// <summary>Registers an account through AuthClient and returns its token.</summary>
        public string Register(string email, string nickname)
        {
            AuthResult r = AuthClient.Register(Hub, email, Password, nickname);
            Assert.True(r.Ok, r.Error);
            return r.Token;
        }

        /// <summary>Nicknames are unique on the hub: a number is added ("Mario" becomes "Mario7").</summary>
        public string NewNickname(string prefix)
        {
            return prefix + Interlocked.Increment(ref _counter);
        }

        /// <summary>Registers a new account (fresh address, NewNickname(prefix)) and returns its token.</summary>
        public string NewUserToken(string nicknamePrefix)
        {
            return Register(NewEmail(), NewNickname(nicknamePrefix));
        }

        /// <summary>The token of the admin account (registered on first use).</summary>
        public string AdminToken
        {
            get
            {
                if (_adminToken == null)
                {
                    AuthResult r = AuthClient.Login(Hub, AdminEmail, Password);
                    _adminToken = r.Ok ? r.Token : Register(AdminEmail, "Amministratore");
                }
                return _adminToken;
            }
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit(5000);
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
