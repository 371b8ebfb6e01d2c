// One test a job, against the example server with the plug-in loaded as the host loads it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace RuneChart.Tests
{
    /// <summary>
    /// Joins the "server" collection, so all tests here share one running server. Any setting a
    /// test turns off must be turned back on, which is why the settings tests restore it in finally
    /// blocks.
    /// </summary>
    [Collection("server")]
    public sealed class JobTests
    {
        private readonly ServerFixture _server;

        public JobTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Casts the JSON array under key to a list of objects. A missing key or a wrong shape
        /// throws, so the test fails.
        /// </summary>
        private static List<Dictionary<string, object>> Items(Dictionary<string, object> body, string key) =>
            ((List<object>)body[key]).Cast<Dictionary<string, object>>().ToList();

        /// <summary>
        /// Sends an admin console command through the web API with the admin token and returns the
        /// reply's ok flag and text output.
        /// </summary>
        private (bool Ok, string Output) Console(string command)
        {
            var body = _server.Call("POST", "/api/admin/console", _server.AdminToken, new Dictionary<string, object> { ["command"] = command }).Body;
            return ((bool)body["ok"], (string)body["output"]);
        }

        /// <summary>
        /// Sends only the keys in change to the settings endpoint as admin; a non-OK status fails
        /// the calling test at once.
        /// </summary>
        private void Settings(Dictionary<string, object> change) =>
            Assert.Equal(HttpStatusCode.OK, _server.Call("PUT", "/api/admin/settings", _server.AdminToken, change).Status);

        [Fact]
        public void TokensGiveRoles()
        {
            Assert.Equal("admin", _server.Get("/api/me", _server.AdminToken)["role"]);
            Assert.Equal("player", _server.Get("/api/me", _server.PlayerToken)["role"]);
            // The token may come in the query string instead of a header; the null token here
            // means no header is sent.
            Assert.Equal(HttpStatusCode.OK, _server.Call("GET", "/api/me?token=" + _server.PlayerToken, null).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Call("GET", "/api/me", "wrong").Status);
            // A player token on an admin path gets 401, the same status as a wrong token, not 403.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Call("GET", "/api/admin/log", _server.PlayerToken).Status);
        }

        [Fact]
        public void PageAndMapImageAreServed()
        {
            var page = _server.Call("GET", "/", null);
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("/api/state", System.Text.Encoding.UTF8.GetString(page.Raw));
            // The map image is polled for up to 60 seconds because it is served only once it
            // returns OK.
            ServerFixture.Eventually(() => _server.Call("GET", "/api/map.png", _server.PlayerToken).Status == HttpStatusCode.OK, 60);
            var png = _server.Call("GET", "/api/map.png", _server.PlayerToken).Raw;
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }

        [Fact]
        public void StateFollowsRoleAndSettings()
        {
            var admin = _server.Get("/api/state", _server.AdminToken);
            Assert.Contains("settings", admin.Keys);
            Assert.Contains(Items(admin, "traders"), t => (string)t["label"] == "Haldor");
            // With traders off, players lose the traders list while admins still get it. The
            // settings object stays admin-only either way.
            Settings(new Dictionary<string, object> { ["traders"] = false });
            try
            {
                var player = _server.Get("/api/state", _server.PlayerToken);
                Assert.DoesNotContain("settings", player.Keys);
                Assert.DoesNotContain("traders", player.Keys);
                Assert.Contains("bosses", player.Keys);
                Assert.Contains("traders", _server.Get("/api/state", _server.AdminToken).Keys);
            }
            finally
            {
                Settings(new Dictionary<string, object> { ["traders"] = true });
            }
        }

        [Fact]
        public void LocationLayersFollowSettings()
        {
            var admin = _server.Get("/api/locations", _server.AdminToken);
            // The fixture config maps Crypt2 to a Dungeon labelled Crypt, so a Crypt point is
            // expected in the dungeons layer.
            Assert.Contains(Items(admin, "points"), p => (string)p["label"] == "Crypt" && (string)p["layer"] == "dungeons");
            Settings(new Dictionary<string, object> { ["runestones"] = false });
            try
            {
                var player = _server.Get("/api/locations", _server.PlayerToken);
                // Turning runestones off removes the layer from the player's layer list, from the
                // player's points and from locationLayers in the player state. Other layers such
                // as dungeons stay.
                Assert.DoesNotContain("runestones", (List<object>)player["layers"]);
                Assert.DoesNotContain(Items(player, "points"), p => (string)p["layer"] == "runestones");
                Assert.Contains(Items(player, "points"), p => (string)p["layer"] == "dungeons");
                Assert.DoesNotContain("runestones", (List<object>)_server.Get("/api/state", _server.PlayerToken)["locationLayers"]);
            }
            finally
            {
                Settings(new Dictionary<string, object> { ["runestones"] = true });
            }
        }

        [Fact]
        public void WebPinsBelongToTheirOwner()
        {
            // The last argument sets the owner header. Both calls use the same player token, so
            // the pin belongs to the owner value, not to the token.
            var added = _server.Call("POST", "/api/pins", _server.PlayerToken, new Dictionary<string, object> { ["x"] = 10.0, ["z"] = -20.0, ["label"] = "Base" }, "owner-a");
            Assert.Equal(HttpStatusCode.Created, added.Status);
            string id = (string)added.Body["id"];
            var mine = Items(_server.Call("GET", "/api/state", _server.PlayerToken, null, "owner-a").Body, "pins").Single(p => (string)p["id"] == id);
            Assert.True((bool)mine["mine"]);
            // A second owner using the same token is refused with 403, while the owner can rename
            // and delete.
            Assert.Equal(HttpStatusCode.Forbidden, _server.Call("DELETE", "/api/pins/" + id, _server.PlayerToken, null, "owner-b").Status);
            var rename = new Dictionary<string, object> { ["label"] = "Home" };
            Assert.Equal(HttpStatusCode.OK, _server.Call("PUT", "/api/pins/" + id, _server.PlayerToken, rename, "owner-a").Status);
            Assert.Equal(HttpStatusCode.OK, _server.Call("DELETE", "/api/pins/" + id, _server.PlayerToken, null, "owner-a").Status);

            // An admin-only pin must not show in the player's state; the delete afterwards keeps
            // the shared server clear for later tests.
            var secret = _server.Call("POST", "/api/pins", _server.AdminToken, new Dictionary<string, object> { ["x"] = 1.0, ["z"] = 1.0, ["label"] = "Hidden", ["adminOnly"] = true }, "admin");
            Assert.DoesNotContain(Items(_server.Get("/api/state", _server.PlayerToken), "pins"), p => (string)p["label"] == "Hidden");
            _server.Call("DELETE", "/api/pins/" + secret.Body["id"], _server.AdminToken);
        }

        [Fact]
        public void HeatmapRecordsPlayersWhenSwitchedOn()
        {
            // The heatmap starts switched off, so players get 403 until it is turned on.
            Assert.Equal(HttpStatusCode.Forbidden, _server.Call("GET", "/api/heatmap", _server.PlayerToken).Status);
            using var client = _server.Join("Walker");
            // Moves the client to x 640, z 640; the check below expects that spot in cell 10,10
            // for this player within the last hour.
            client.Type("move 640 640");
            Settings(new Dictionary<string, object> { ["heatmap"] = true });
            try
            {
                ServerFixture.Eventually(() =>
                {
                    var heat = _server.Get("/api/heatmap?hours=1&player=Walker", _server.PlayerToken);
                    // JSON numbers come back as double, so cell coordinates are compared as
                    // doubles. The check repeats for up to 30 seconds.
                    return ((List<object>)heat["cells"]).Cast<List<object>>().Any(cell => (double)cell[0] == 10 && (double)cell[1] == 10);
                }, 30);
            }
            finally
            {
                Settings(new Dictionary<string, object> { ["heatmap"] = false });
            }
        }

        [Fact]
        public void LeaderboardCountsDeathsKillsAndBosses()
        {
            using var client = _server.Join("Hunter");
            // Returns the player's leaderboard row, or null while the name is not yet on the
            // board.
            Dictionary<string, object> Row(string name) =>
                Items(_server.Get("/api/leaderboard", _server.PlayerToken), "players").FirstOrDefault(p => (string)p["name"] == name);
            client.Type("die");
            client.Type("kill creature");
            client.Type("kill boss Moder");
            ServerFixture.Eventually(() =>
            {
                var row = Row("Hunter");
                // Two kills are expected: the creature kill and the boss kill both count.
                return row != null && (double)row["deaths"] == 1 && (double)row["kills"] == 2 && ((List<object>)row["bosses"]).Contains("Moder");
            });

            // The host of a listen server has its own death handed to the local handler.
            var host = new UnityEngine.GameObject("host").AddComponent<Player>();
            host.m_name = "Host";
            // The local-player reference is set only around the hit and cleared right after. The
            // board is then expected to list Host with one death.
            Player.m_localPlayer = host;
            host.Damage(new HitData(null, 10000f));
            Player.m_localPlayer = null;
            Assert.Equal(1.0, Row("Host")["deaths"]);

            // Reports of one boss that keep coming less than 30 s apart are one fight, credited once.
            foreach (int pause in new[] { 25, 7, 1 })
            {
                // Reports arrive at 0, 25, 32 and 33 seconds. Each gap is under 30 s even though
                // the run spans 33 s, so the window counts from the latest report and Bonemass is
                // credited once.
                client.Type("kill boss Bonemass");
                System.Threading.Thread.Sleep(pause * 1000);
            }
            // The total is two: Moder from earlier plus the single Bonemass fight.
            Assert.Equal(2.0, Row("Hunter")["bossKills"]);
        }

        [Fact]
        public void GamePinsFollowTheClientsMinimap()
        {
            using var client = _server.Join("Pinner");
            // A label starting with # is shared to the web map without the mark. The unmarked
            // Private pin is expected to stay off it.
            client.Type("pin add 100 50 #Camp");
            client.Type("pin add 5 5 Private");
            ServerFixture.Eventually(() => Items(_server.Get("/api/state", _server.PlayerToken), "gamePins").Any(p => (string)p["label"] == "Camp" && (string)p["owner"] == "Pinner"));
            Assert.DoesNotContain(Items(_server.Get("/api/state", _server.PlayerToken), "gamePins"), p => (string)p["label"] == "Private");
            client.Type("pin remove #Camp");
            ServerFixture.Eventually(() => !Items(_server.Get("/api/state", _server.PlayerToken), "gamePins").Any(p => (string)p["owner"] == "Pinner"));
        }

        [Fact]
        public void MessagesReachPlayers()
        {
            using var anna = _server.Join("Anna");
            using var bert = _server.Join("Bert");
            Assert.True(Console("say Hello everyone").Ok);
            // say reaches every joined client as a center message. msg reaches only its target,
            // and a name nobody has is refused.
            anna.WaitFor("[Center] Hello everyone");
            bert.WaitFor("[Center] Hello everyone");
            Assert.True(Console("msg Bert Just for you").Ok);
            bert.WaitFor("[Center] Just for you");
            Assert.False(Console("msg Nobody hi").Ok);
        }

        [Fact]
        public void ConsoleManagesPlayersAndBans()
        {
            using var client = _server.Join("Mallory");
            Assert.Contains("Mallory", Console("players").Output);
            // A ban kicks the player. A later join under that name fails with a message containing
            // banned, which Client raises from the host's Could not join line.
            Assert.True(Console("ban Mallory").Ok);
            client.WaitFor("kicked");
            Assert.Contains("Mallory", Console("bans").Output);
            Assert.Contains("banned", Assert.ThrowsAny<System.Exception>(() => _server.Join("Mallory")).Message);
            Assert.True(Console("unban Mallory").Ok);
            // After unban the name can join again, and kick removes it without banning.
            using var again = _server.Join("Mallory");
            Assert.True(Console("kick Mallory").Ok);
            again.WaitFor("kicked");
            Assert.Contains(Items(_server.Get("/api/admin/log", _server.AdminToken), "entries"), e => ((string)e["text"]).StartsWith("ban Mallory"));
        }

        [Fact]
        public void ConsoleChangesTheWorld()
        {
            Assert.StartsWith("help", Console("help").Output);
            Assert.True(Console("addkey defeated_gdking").Ok);
            // Adding the key is expected to mark The Elder defeated in the player state.
            ServerFixture.Eventually(() => Items(_server.Get("/api/state", _server.PlayerToken), "bosses").Any(b => (string)b["label"] == "The Elder" && (bool)b["defeated"]));
            Assert.Contains("defeated_gdking", Console("keys").Output);
            Assert.True(Console("save").Ok);
            // save writes the world file, where the key is expected to appear as text.
            Assert.Contains("defeated_gdking", File.ReadAllText(Path.Combine(_server.Folder, "worlds", "TestWorld.db")));
            // Removing the key restores the world state for the tests that follow.
            Assert.True(Console("removekey defeated_gdking").Ok);
            Assert.False(Console("addkey bad-key").Ok);
            Assert.True(Console("morning").Ok);
            Assert.False(Console("fly").Ok);
        }

        [Fact]
        public void GiveFindsTheItemAndDropsWhatDoesNotFit()
        {
            var items = _server.Call("GET", "/api/admin/items", _server.AdminToken);
            Assert.Equal(HttpStatusCode.OK, items.Status);
            using var client = _server.Join("Gunnar");
            var give = new Dictionary<string, object> { ["player"] = "Gunnar", ["item"] = "raspb", ["count"] = 5.0 };
            // raspb fits only one item, so the give succeeds and the client reports Raspberries.
            Assert.Equal(HttpStatusCode.OK, _server.Call("POST", "/api/admin/give", _server.AdminToken, give).Status);
            client.WaitFor("You received 5 x Raspberries.");
            give["item"] = "wo";
            var ambiguous = _server.Call("POST", "/api/admin/give", _server.AdminToken, give);
            // wo fits more than one item, so the give is refused with 400 and a message starting
            // with Pick one item.
            Assert.Equal(HttpStatusCode.BadRequest, ambiguous.Status);
            Assert.StartsWith("Pick one item", (string)ambiguous.Body["message"]);
            give["count"] = 1000.0;
            give["item"] = "Wood";
            // A thousand Wood go first, so the thousand Stone after them find too little room: 550
            // go into the inventory and 450 are dropped.
            _server.Call("POST", "/api/admin/give", _server.AdminToken, give);
            give["item"] = "stone";
            _server.Call("POST", "/api/admin/give", _server.AdminToken, give);
            client.WaitFor("You received 1000 x Stone (450 on the ground, inventory full).");
            // The newest log entry comes first, so the Stone give is expected at the head of the
            // list.
            Assert.Contains("give 1000 x Stone", Items(_server.Get("/api/admin/log", _server.AdminToken), "entries").Select(e => (string)e["text"]).First());
        }
    }
}
