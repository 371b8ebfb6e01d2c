// The rules, branches and error paths that the jobs rest on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RuneChart.Core;
using Xunit;

namespace RuneChart.Tests
{
    public sealed class JsonRules
    {
        /// <summary>
        /// Each input breaks JSON in one way: empty text, a trailing comma, a missing colon, a
        /// missing comma between items, an unclosed string, an unknown escape, a cut-off literal, a
        /// lone minus, or text after a complete value.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("[1 2]")]
        [InlineData("\"open")]
        [InlineData("\"bad \\x escape\"")]
        [InlineData("tru")]
        [InlineData("-")]
        [InlineData("1 2")]
        public void ParseRefusesWhatIsNotJson(string text)
        {
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void WriteThenParseKeepsValues()
        {
            // Quotes, backslashes, a newline, a control character and non-ASCII text must all
            // survive a write and a parse.
            var text = Json.Write(new Dictionary<string, object>
            {
                ["text"] = "quote \" slash \\ line\n\u0001 ü",
                ["list"] = new List<object> { 1, 2L, 1.5f, -0.25, true, null },
            });
            var back = (Dictionary<string, object>)Json.Parse(text);
            Assert.Equal("quote \" slash \\ line\n\u0001 ü", back["text"]);
            // Every number comes back as double, whatever its type going in, so the int, long and
            // float return as 1.0, 2.0 and 1.5.
            Assert.Equal(new List<object> { 1.0, 2.0, 1.5, -0.25, true, null }, back["list"]);
            Assert.Equal("[1.5]", Json.Write(new[] { 1.5 }));
        }
    }

    public sealed class ItemMatchRules
    {
        private static readonly List<ItemEntry> Items = new List<ItemEntry>
        {
            new ItemEntry("Wood", "Wood", 50, 1),
            new ItemEntry("ArrowWood", "Wood arrow", 100, 1),
            new ItemEntry("SwordIron", "Iron sword", 1, 4),
        };

        [Fact]
        public void ExactNameWinsOverPartialOnes()
        {
            // wood matches the name Wood exactly and the display name Wood arrow only in part, so
            // the exact match wins with no suggestions. Case is ignored, as IRON SWORD finds Iron
            // sword. arrow fits only index 1.
            Assert.Equal(0, ItemMatch.Resolve(Items, "wood", out var suggestions));
            Assert.Empty(suggestions);
            Assert.Equal(2, ItemMatch.Resolve(Items, "IRON SWORD", out _));
            Assert.Equal(1, ItemMatch.Resolve(Items, "arrow", out _));
        }

        [Fact]
        public void SeveralFitsGiveSuggestionsAndNoneGivesNothing()
        {
            // -1 with suggestions means several items fit: oo fits Wood and ArrowWood but not the
            // sword. -1 with an empty list means nothing fits, as for stone.
            Assert.Equal(-1, ItemMatch.Resolve(Items, "oo", out var suggestions));
            Assert.Equal(2, suggestions.Count);
            Assert.Equal(-1, ItemMatch.Resolve(Items, "stone", out suggestions));
            Assert.Empty(suggestions);
        }
    }

    public sealed class AccessRules
    {
        [Fact]
        public void RolesReachTheirPaths()
        {
            // Role.None reaches nothing here. A player reaches /api/state but is refused
            // /api/adminx.
            Assert.False(RouteAccess.Allows(Role.None, "/api/state"));
            Assert.True(RouteAccess.Allows(Role.Player, "/api/state"));
            Assert.False(RouteAccess.Allows(Role.Player, "/api/adminx"));
            Assert.True(RouteAccess.Allows(Role.Admin, "/api/admin/log"));
        }

        [Fact]
        public void SwitchesBindPlayersOnly()
        {
            var settings = new ViewSettings();
            // The switches limit players only. With pins and resources off, players cannot write
            // pins and see three layers, admins still see all four, and Role.None sees none.
            Assert.False(RouteAccess.HeatmapAllowed(Role.Player, settings));
            Assert.True(RouteAccess.HeatmapAllowed(Role.Admin, settings));
            settings.Pins = false;
            Assert.False(RouteAccess.PinWritesAllowed(Role.Player, settings));
            settings.Resources = false;
            Assert.Equal(new[] { "dungeons", "villages", "runestones" }, LocationsJson.AllowedLayers(Role.Player, settings));
            Assert.Equal(4, LocationsJson.AllowedLayers(Role.Admin, settings).Count);
            Assert.Empty(LocationsJson.AllowedLayers(Role.None, settings));
        }

        [Fact]
        public void BlankTokenDisablesItsRole()
        {
            // A blank player token disables the player role. Presented tokens are trimmed before
            // comparison, and an empty one resolves to None.
            var auth = new TokenAuth("admin-secret", "  ");
            Assert.Equal(Role.Admin, auth.Resolve(" admin-secret "));
            Assert.Equal(Role.None, auth.Resolve(""));
            Assert.False(auth.PlayerViewEnabled);
        }
    }

    public sealed class PinStoreRules
    {
        [Fact]
        public void OnlyTheOwnerOrTheAdminChangesAPin()
        {
            var store = new PinStore();
            // The label is trimmed of spaces and the newline, an unknown icon falls back to flag,
            // and a player's request for an admin-only pin is dropped.
            var pin = store.Add(1f, 2f, "  Camp\n", "unknown", true, "secret", Role.Player);
            Assert.Equal("Camp", pin.Label);
            Assert.Equal("flag", pin.Icon);
            Assert.False(pin.AdminOnly);
            Assert.False(store.TryDelete(pin.Id, "other", Role.Player));
            // An empty owner value never counts as the owner, yet the admin deletes without one.
            // Role.None cannot add at all.
            Assert.False(store.IsOwner(pin, ""));
            Assert.True(store.TryUpdate(pin.Id, "Home", "house", "secret", Role.Player));
            Assert.True(store.TryDelete(pin.Id, "", Role.Admin));
            Assert.Throws<UnauthorizedAccessException>(() => store.Add(0f, 0f, "x", "flag", false, "s", Role.None));
        }

        [Fact]
        public void PlayersNeitherSeeNorChangeAdminPins()
        {
            var store = new PinStore();
            var pin = store.Add(0f, 0f, "Vault", "star", true, "admin", Role.Admin);
            // Players neither see admin-only pins nor update them, even when they send the admin's
            // owner value.
            Assert.Empty(store.VisibleTo(Role.Player));
            Assert.False(store.TryUpdate(pin.Id, "Mine", "flag", "admin", Role.Player));
        }
    }

    public sealed class StatsEventRules
    {
        [Fact]
        public void EventsRoundTrip()
        {
            // The separator | is removed from the name and coordinates keep one decimal, so Mo|der
            // at 12.34 comes back as Moder at 12.3.
            Assert.True(StatsEvent.TryParse(StatsEvent.Boss("Mo|der", 12.34f, -5f), out var boss));
            Assert.Equal(("boss", "Moder", 12.3f, -5f), (boss.Kind, boss.Name, boss.X, boss.Z));
            Assert.True(StatsEvent.TryParse(StatsEvent.Kill("Alice"), out var kill));
            Assert.Equal("Alice", kill.Name);
            Assert.True(StatsEvent.TryParse(StatsEvent.Death(), out _));
        }

        /// <summary>
        /// Refused: a death with an argument, a kill with an empty or extra field, a boss at x
        /// 12000 or NaN, and an unknown kind.
        /// </summary>
        [Theory]
        [InlineData("death|x")]
        [InlineData("kill|")]
        [InlineData("kill|a|b")]
        [InlineData("boss|X|12000|0")]
        [InlineData("boss|X|NaN|0")]
        [InlineData("dance")]
        public void MalformedEventsAreRefused(string payload)
        {
            Assert.False(StatsEvent.TryParse(payload, out _));
        }

        [Fact]
        public void BossCreditGoesToPlayersInRange()
        {
            var players = new[] { new MapPoint("Near", 100f, 0f, false), new MapPoint("Far", 101f, 0f, false) };
            // The range is inclusive: with radius 100, a player exactly 100 away is credited and
            // one 101 away is not.
            Assert.Equal(new[] { "Near" }, StatsEvent.PlayersNear(players, 0f, 0f, 100f));
        }

        [Fact]
        public void TeleportsAddNoDistance()
        {
            var store = new StatsStore();
            // The step from (0,0) to (30,40) adds 50. The 970 jump is treated as a teleport and
            // adds nothing. Three samples of 10 seconds each give 30.
            store.Sample(new[] { ("A", 0f, 0f) }, 10, 1);
            store.Sample(new[] { ("A", 30f, 40f) }, 10, 2);
            store.Sample(new[] { ("A", 1000f, 40f) }, 10, 3);
            store.AddBossKill("A", "Eikthyr");
            var row = (Dictionary<string, object>)store.Board().Single();
            Assert.Equal(50L, row["distance"]);
            Assert.Equal(30L, row["playSeconds"]);
            Assert.Equal(1L, row["bossKills"]);
        }
    }

    public sealed class CommandRules
    {
        [Fact]
        public void QuotesGroupWords()
        {
            // Quotes group words and are removed, and runs of spaces count as one. A closing quote
            // ends a word even with no space after it, and an unclosed quote runs to the end.
            Assert.Equal(new[] { "give", "Bob Smith", "wood" }, CommandLine.Split("give \"Bob Smith\"  wood"));
            Assert.Equal(new[] { "a b", "c" }, CommandLine.Split("\"a b\"c"));
            Assert.Equal(new[] { "open end" }, CommandLine.Split("\"open end"));
        }

        [Fact]
        public void CommandsCheckTheirArguments()
        {
            // The command name ignores case and is lowered. The last argument keeps the rest of
            // the line as typed, inner quotes included.
            Assert.True(AdminCommands.TryParse("MSG \"Bob Smith\" hello \"there\"", out var command, out _));
            Assert.Equal(("msg", "Bob Smith", "hello \"there\""), (command.Name, command.Args[0], command.Args[1]));
            // A wrong argument count returns the usage line, and a say message of 201 characters
            // is refused as too long.
            Assert.False(AdminCommands.TryParse("kick a b", out _, out var error));
            Assert.Equal("Usage: kick <player>", error);
            Assert.False(AdminCommands.TryParse("say", out _, out _));
            Assert.False(AdminCommands.TryParse("say " + new string('x', 201), out _, out error));
            Assert.Contains("too long", error);
            Assert.False(AdminCommands.TryParse("fly", out _, out error));
            Assert.StartsWith("Unknown command", error);
        }

        [Fact]
        public void GiveArgumentsAndStacks()
        {
            // Bob Smith becomes the player because the callback knows that name. The words up to
            // the numbers form the item query, followed by count 20 and quality 2. With no known
            // player, Bob 5 is refused.
            Assert.True(GiveLogic.TryParse(new[] { "Bob", "Smith", "wood", "arrow", "20", "2" }, name => name == "Bob Smith", out var request, out _));
            Assert.Equal(("Bob Smith", "wood arrow", 20, 2), (request.PlayerTarget, request.ItemQuery, request.Count, request.Quality));
            Assert.False(GiveLogic.TryParse(new[] { "Bob", "5" }, name => false, out _, out _));
            // 120 in stacks of 50 splits into 50, 50, 20. A count of 1001 with stacks of 1000 is
            // refused, and so is 51 with stacks of 1, whose error names 51 piles.
            Assert.True(GiveLogic.TrySplitStacks(120, 50, out var stacks, out _));
            Assert.Equal(new[] { 50, 50, 20 }, stacks);
            Assert.False(GiveLogic.TrySplitStacks(1001, 1000, out _, out _));
            Assert.False(GiveLogic.TrySplitStacks(51, 1, out _, out var error));
            Assert.Contains("51 piles", error);
        }

        [Fact]
        public void PlayerTargetsMustBeUnambiguous()
        {
            var names = new[] { "Bob", "bob", "Ann" };
            // Names ignore case, so BOB fits two players and yields -2. The second list is
            // searched too, so host-1 gives index 1. No fit gives -1.
            Assert.Equal(-2, GiveLogic.FindExactTarget(names, new string[0], "BOB"));
            Assert.Equal(1, GiveLogic.FindExactTarget(names, new[] { "", "host-1" }, "host-1"));
            Assert.Equal(-1, GiveLogic.FindExactTarget(names, new string[0], "Cid"));
        }
    }

    public sealed class HttpRulesTests
    {
        [Fact]
        public void TokenComesFromHeaderThenQueryThenCookie()
        {
            // The header wins and is trimmed. The query value is URL-decoded, with %2B becoming
            // plus and + becoming a space. An empty query token and an empty header fall back to
            // the rc_token cookie.
            Assert.Equal("h", HttpRules.ExtractToken("?token=q", " h ", "rc_token=c"));
            Assert.Equal("a+b c", HttpRules.ExtractToken("?x=1&token=a%2Bb+c", null, null));
            Assert.Equal("c", HttpRules.ExtractToken("?token=", "", "other=1; rc_token=c"));
        }

        [Fact]
        public void PinIdsAreShortAscii()
        {
            Assert.True(HttpRules.TryMatchId("/api/pins/abc123", "/api/pins/", out var id));
            Assert.Equal("abc123", id);
            // An empty id, an id with a hyphen and an id of 65 characters are all refused.
            Assert.False(HttpRules.TryMatchId("/api/pins/", "/api/pins/", out _));
            Assert.False(HttpRules.TryMatchId("/api/pins/ab-c", "/api/pins/", out _));
            Assert.False(HttpRules.TryMatchId("/api/pins/" + new string('a', 65), "/api/pins/", out _));
            Assert.True(HttpRules.BodyTooLarge(HttpRules.MaxBodyBytes + 1));
        }
    }

    public sealed class StoreRules
    {
        [Fact]
        public void ExtraLocationsNameEveryKind()
        {
            // Extra entries take the form Name=Kind:Label, separated by commas, with the kind's
            // case ignored. An unknown kind such as 7 or a blank label drops the entry. WithExtra
            // returns a new catalog and leaves Default without Crypt2.
            var catalog = LocationCatalog.Default.WithExtra("Crypt2=dungeon:Crypt, Bad=7:X, NoLabel=Village: ,Stone=Runestone:Rune");
            Assert.True(catalog.TryGet("Crypt2", out var crypt));
            Assert.Equal(LocationKind.Dungeon, crypt.Kind);
            Assert.Equal(LocationKind.Runestone, catalog.TryGet("Stone", out var stone) ? stone.Kind : LocationKind.Trader);
            Assert.False(catalog.TryGet("Bad", out _));
            Assert.False(catalog.TryGet("NoLabel", out _));
            Assert.False(LocationCatalog.Default.TryGet("Crypt2", out _));
        }

        [Fact]
        public void GamePinsKeepMarkedOnesAndMergeNearDuplicates()
        {
            // Only labels starting with # are kept, with the mark and surrounding spaces removed;
            // unmarked and null labels are dropped. Text that is not JSON decodes to an empty
            // list.
            var pins = GamePinCodec.Select(new (string, float, float)[] { ("# Camp ", 1f, 2f), ("Home", 0f, 0f), (null, 0f, 0f) });
            Assert.Equal("Camp", Assert.Single(pins).Label);
            Assert.Empty(GamePinCodec.Decode("not json"));
            var store = new GamePinStore();
            store.Set("A", GamePinCodec.Decode(GamePinCodec.Encode(pins)));
            // Three Camp pins at x 1, 2.5 and 4 end up as two entries, A's first and then B's.
            store.Set("B", new List<GamePin> { new GamePin("Camp", 2.5f, 2f), new GamePin("Camp", 4f, 2f) });
            Assert.Equal(new[] { "A", "B" }, store.All().Select(entry => entry.Owner));
            // A shift of 0.2 in x already counts as a different pin list.
            Assert.False(GamePinCodec.SameAs(pins, new List<GamePin> { new GamePin("Camp", 1.2f, 2f) }));
        }

        [Fact]
        public void SettingsIgnoreValuesOfTheWrongType()
        {
            // The string "false" is not a bool, so traders keeps its default of true. Broken text
            // gives default settings, with the heatmap off.
            var settings = ViewSettings.Load("{\"heatmap\":true,\"traders\":\"false\"}");
            Assert.True(settings.Heatmap);
            Assert.True(settings.Traders);
            Assert.False(ViewSettings.Load("{broken").Heatmap);
        }

        [Fact]
        public void HeatmapCellsFloorAndHoursAreInclusive()
        {
            var heat = new HeatmapStore();
            // x -1 floors to cell -1, not 0, and z 130 falls in cell 2. The query for a over hours
            // 10 to 11 ignores case, skips B and the hour-12 record, and counts 1.
            heat.Record("A", -1f, 130f, 10);
            heat.Record("A", -1f, 130f, 12);
            heat.Record("B", 0f, 0f, 11);
            var cells = (List<object>)heat.Query("a", 10, 11)["cells"];
            Assert.Equal(new List<object> { -1, 2, 1 }, (List<object>)cells.Single());
            // Prune(12) drops records before hour 12, leaving only A's hour-12 record in the same
            // cell with count 1.
            heat.Prune(12);
            Assert.Equal(new List<object> { -1, 2, 1 }, (List<object>)((List<object>)heat.Query(null, 0, 99)["cells"]).Single());
        }

        [Fact]
        public void AdminLogKeepsTheNewestInOrder()
        {
            var log = new AdminLog();
            for (int i = 0; i < AdminLog.MaxEntries + 5; i++)
                log.Add(i, "entry " + i);
            var copy = new AdminLog();
            copy.Load(log.Save());
            var recent = copy.Recent().Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(AdminLog.MaxEntries, recent.Count);
            // Newest comes first. entry 204 was added last, so MaxEntries is 200, and the oldest
            // kept entry has time 5 because the first five were dropped.
            Assert.Equal("entry 204", recent[0]["text"]);
            Assert.Equal(5L, recent[^1]["time"]);
        }

        [Fact]
        public void MapImageCarriesItsCacheKey()
        {
            // Two pixels of three bytes each; the given text is stored in the image and read back
            // unchanged.
            byte[] png = PngWriter.Encode(2, 1, new byte[] { 255, 0, 0, 0, 0, 255 }, "seed=1;v=1;size=2");
            Assert.Equal("seed=1;v=1;size=2", PngWriter.ReadText(png));
        }
    }

    public sealed class MainThreadRules
    {
        [Fact]
        public void WorkRunsOnDrainAndTimesOutWithout()
        {
            var main = new MainThread(TimeSpan.FromMilliseconds(100));
            // Run waits for a Drain on another thread, and with none within 100 ms it throws
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => main.Run(() => 1));
            main.Drain();
            var worker = System.Threading.Tasks.Task.Run(() => main.Run<int>(() => throw new InvalidOperationException("boom")));
            while (main.PendingCount == 0) System.Threading.Thread.Sleep(5);
            // The loop above waits until the worker's call is queued so this Drain runs it. The
            // thrown exception returns through Run and surfaces from Task.Wait as an
            // AggregateException.
            main.Drain();
            Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => worker.Wait()).InnerException);
        }
    }
}
