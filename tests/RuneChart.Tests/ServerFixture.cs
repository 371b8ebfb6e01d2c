// A running example server shared by the job tests, with player clients in their own processes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RuneChart.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RuneChart.Tests
{
    /// <summary>
    /// Binds the "server" name used by JobTests to one ServerFixture, created before that
    /// collection's first test and disposed after its last.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    public sealed class ServerFixture : IDisposable
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly HostedGame _game;
        /// <summary>
        /// Set by Dispose. It is volatile so the frame thread sees the change.
        /// </summary>
        private volatile bool _stop;

        public ServerFixture()
        {
            // A new temp folder for each run holds the plug-in config and the world files that the
            // save test reads.
            Folder = Path.Combine(Path.GetTempPath(), "runechart-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            WebPort = FreePort();
            GamePort = FreePort();
            // The config is written before the server starts so the web service binds to the
            // chosen loopback port. ExtraLocations adds the Crypt label the location test looks
            // for.
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", "runechart.valheim.cfg"),
                $"[Web]\nBindIp = 127.0.0.1\nPort = {WebPort}\n[Map]\nImageSize = 1024\nExtraLocations = Crypt2=Dungeon:Crypt,Runestone_Meadows=Runestone:Stone\n");
            _game = HostedGame.StartServer(Folder, "TestWorld", 42, GamePort);
            // A background thread advances the game by calling Frame every 10 ms until _stop is
            // set, then stops the game on that same thread.
            var frames = new Thread(() =>
            {
                while (!_stop)
                {
                    _game.Frame();
                    Thread.Sleep(10);
                }
                _game.Stop();
            }) { IsBackground = true };
            frames.Start();
            // The service writes the generated tokens when it starts, in the first frame.
            string[] config = null;
            // Polls the config until an AdminToken line appears. Each token is the text after the
            // first = with spaces trimmed.
            Eventually(() => (config = File.ReadAllLines(Path.Combine(Folder, "BepInEx", "config", "runechart.valheim.cfg"))).Any(line => line.StartsWith("AdminToken")));
            AdminToken = config.First(line => line.StartsWith("AdminToken")).Split('=')[1].Trim();
            PlayerToken = config.First(line => line.StartsWith("PlayerToken")).Split('=')[1].Trim();
        }

        public string Folder { get; }
        public int WebPort { get; }
        public int GamePort { get; }
        public string AdminToken { get; }
        public string PlayerToken { get; }

        public (HttpStatusCode Status, Dictionary<string, object> Body, byte[] Raw) Call(string method, string path, string token, object body = null, string owner = null)
        {
            // The token and owner go in the headers named by HttpRules, and the body is sent as
            // JSON.
            var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{WebPort}{path}");
            if (token != null)
                request.Headers.Add(HttpRules.TokenHeader, token);
            if (owner != null)
                request.Headers.Add(HttpRules.OwnerHeader, owner);
            if (body != null)
                request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
            // Blocks until the reply arrives. Body is parsed only for application/json replies and
            // is null otherwise, while Raw always holds the bytes, as the PNG check needs.
            var response = _http.Send(request);
            byte[] raw = response.Content.ReadAsByteArrayAsync().Result;
            var json = response.Content.Headers.ContentType?.MediaType == "application/json"
                ? Json.Parse(Encoding.UTF8.GetString(raw)) as Dictionary<string, object>
                : null;
            return (response.StatusCode, json, raw);
        }

        public Dictionary<string, object> Get(string path, string token) => Call("GET", path, token).Body;

        /// <summary>Polls until the check holds, for at most the given seconds.</summary>
        public static void Eventually(Func<bool> check, int seconds = 15)
        {
            // The check runs at least once; it is retried every 200 ms, and a check still false
            // after the deadline fails the test.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!check())
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out waiting.");
                Thread.Sleep(200);
            }
        }

        public Client Join(string name) => new Client(this, name);

        public void Dispose()
        {
            // Ends the frame loop and waits 200 ms for it to stop the game. The thread is a
            // background one and is not joined.
            _stop = true;
            Thread.Sleep(200);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and then released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>A player's game: the example host in client mode, driven through its input.</summary>
    public sealed class Client : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Lines the client prints, added by the output event and consumed by WaitFor.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Client(ServerFixture server, string name)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = server.Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Runs the example host DLL next to the tests in client mode, with the player name and
            // the game port.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExampleHost.dll"));
            foreach (string arg in new[] { "client", name, "--port", server.GamePort.ToString() })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // The join counts only after the client prints its join line and the server's player
            // list shows the name.
            WaitFor("Joined as " + name);
            // The server lists a player once its snapshot has seen them.
            ServerFixture.Eventually(() => PlayerNames(server).Contains(name));
        }

        public static List<string> PlayerNames(ServerFixture server) =>
            ((List<object>)server.Get("/api/state", server.AdminToken)["players"]).Select(p => (string)((Dictionary<string, object>)p)["label"]).ToList();

        public void Type(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>Waits for an output line that contains text and returns it.</summary>
        public string WaitFor(string text, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Each wait lasts the time left until the deadline, clamped at zero. Lines taken that
            // do not match are discarded, so a later WaitFor sees only newer output.
            while (_lines.TryTake(out string line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            {
                if (line.Contains(text))
                    return line;
                // A failed join ends the wait at once with the host's line, which is how the ban
                // test sees banned.
                if (line.StartsWith("Could not join"))
                    throw new Xunit.Sdk.XunitException(line);
            }
            throw new Xunit.Sdk.XunitException("No output line with: " + text);
        }

        public bool Exited(int seconds) => _process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            // Kills the client if it is still running, then frees the process handle.
            if (!_process.HasExited)
                _process.Kill();
            _process.Dispose();
        }
    }
}
