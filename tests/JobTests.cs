/*
 * Runs the plug-in end to end. Each test builds a round with Round, runs frames with Frames and
 * injects messages with Send, all reached through the static import of Host. It then checks what
 * the frames did to the route pages and confirm nodes, the price config entries, the LethalConfig
 * fields and the named price messages.
 */
using System.Collections.Generic;
using System.Linq;
using LethalConfig;
using LethalLevelLoader;
using Unity.Netcode;
using UnityEngine.SceneManagement;
using Xunit;
using static UniversalMoonCostConfig.Tests.Host;

namespace UniversalMoonCostConfig.Tests
{
    // One test a job, driven through Plugin's Awake and Runner's frames.
    public class JobTests
    {
        [Fact]
        public void RoundTerminalGetsTheConfigPrices()
        {
            // Two levels share one name, so the second key gets " (1)" appended. Neither 123 nor
            // 456 is a round price, so the asserts show config values written to both each route
            // page and its confirm node.
            var pages = Round(("41 Experimentation", 0), ("41 Experimentation", 60));
            Frames(2f);

            Assert.Equal(new[] { "Experimentation", "Experimentation (1)" }, Moons.All.Select(m => m.Key));
            Assert.Equal(new[] { 123, 456 }, pages.Select(p => p.itemCost));
            Assert.Equal(new[] { 123, 456 }, pages.Select(p => p.terminalOptions[0].result.itemCost));
        }

        [Fact]
        public void MoonPricedElsewhereIsLeftAlone()
        {
            var pages = Round(("Dunes", 300), ("Vow", 700), ("Marsh", 900));
            // Marsh is registered with LethalLevelLoader after the round is built but before any
            // frame runs, and its RoutePrice is still rewritten to 250.
            var marsh = new ExtendedLevel { SelectableLevel = StartOfRound.Instance.levels[2], RoutePrice = 900 };
            PatchedContent.ExtendedLevels.Add(marsh);
            Frames(2f);

            Assert.Equal("tests.othermod.cfg", Moons.All.First(m => m.Key == "Dunes").SetElsewhere.File);
            Assert.Equal("LethalLevelLoader.cfg", Moons.All.First(m => m.Key == "Vow").SetElsewhere.File);
            // A moon priced in another mod's config gets -1 in its own entry, and its page keeps
            // the round's price.
            Assert.Equal(-1, Prices.Price["Dunes"].Value);
            Assert.Equal(-1, Prices.Price["Vow"].Value);
            Assert.Equal(new[] { 300, 700, 250 }, pages.Select(p => p.itemCost));
            Assert.Equal(250, marsh.RoutePrice);
        }

        [Fact]
        public void ChangedSettingIsAppliedAndOverwritesArePutBackThenGivenUp()
        {
            var pages = Round(("Rend", 550));
            Frames(2f);
            Prices.Price["Rend"].Value = 600;   // as LethalConfig changes it
            Frames(0.2f);
            Assert.Equal(600, pages[0].itemCost);

            // Three overwrites in a row are each put back within 1.1 seconds. The fourth is left,
            // and the moon is marked GaveUp.
            for (int i = 0; i < 3; i++)
            {
                pages[0].itemCost = 1;
                Frames(1.1f);
                Assert.Equal(600, pages[0].itemCost);
            }
            pages[0].itemCost = 1;
            Frames(1.1f);
            Assert.Equal(1, pages[0].itemCost);
            Assert.True(Moons.All[0].GaveUp);
        }

        [Fact]
        public void LethalConfigGetsAFieldPerMoon()
        {
            Round(("Titan", 700), ("Dunes", 300));
            Frames(2f);

            var fields = LethalConfigManager.Items.Where(f => f.Entry.Definition.Section == "Titan" || f.Entry.Definition.Section == "Dunes").ToList();
            // Sorted by descending section, Titan comes before Dunes. A moon priced elsewhere gets
            // a minimum of -1 instead of 0.
            Assert.Equal(new[] { 0, -1 }, fields.OrderByDescending(f => f.Entry.Definition.Section).Select(f => f.Options.Min));
            Assert.True(fields[0].Options.CanModifyCallback().Result);

            var host = new NetworkManager();
            host.StartHost();
            // When the Singleton is a client of another host, the fields become read-only.
            NetworkManager.Singleton = new NetworkManager();
            NetworkManager.Singleton.StartClient();
            Frames(0.2f);
            Assert.False(fields[0].Options.CanModifyCallback().Result);
            host.Shutdown();
        }

        [Fact]
        public void HostSendsItsPricesAndAClientTakesTheHosts()
        {
            var game = new NetworkManager();
            var pages = Round(("Offense", 100), ("Gordion", 40));
            NetworkManager.Singleton = game;
            game.StartHost();
            var player = new NetworkManager();
            player.StartClient();
            var received = new List<string>();
            player.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, (sender, reader) => { reader.ReadValueSafe(out string text); received.Add(text); });
            Frames(2f);
            // The message is the line "1", then one "Name=price" line per moon in name order, each
            // ending with '\n'. Two more identical messages within five seconds show that it is
            // sent again.
            Assert.Equal(new[] { "1\nGordion=40\nOffense=100\n" }, received);
            Frames(5f);
            Assert.Equal(2, received.Count);
            Assert.Equal(received[0], received[1]);

            // The game joins another host.
            Prices.Price["Gordion"].Value = 45;
            game.Shutdown();
            var host = new NetworkManager();
            host.StartHost();
            game.StartClient();
            var other = new NetworkManager();
            other.StartClient();
            Frames(0.2f);
            Send(host, "1\nOffense=5\n");
            Assert.Equal(5, pages[0].itemCost);
            Assert.Equal(40, pages[1].itemCost);   // left out by the host: left alone
            // The game ignores a message from a non-host client and one whose first line is not
            // "1".
            Send(other, "1\nOffense=9\n");
            Send(host, "2\nOffense=7\n");
            Assert.Equal(5, pages[0].itemCost);
            Send(host, "1\nbad\nOffense=x\nOffense=-5\n");
            // A bad line and a non-numeric price are skipped, and -5 is clamped to 0.
            Assert.Equal(0, pages[0].itemCost);

            host.Shutdown();
            Frames(0.2f);
            // Once the host leaves, the game's own prices return, including the 45 set while it
            // was a client.
            Assert.Equal(new[] { 100, 45 }, pages.Select(p => p.itemCost));
        }

        [Fact]
        public void SceneWithNoRoundDropsTheMoons()
        {
            Round(("Gloom", 10));
            Frames(2f);
            Assert.True(Moons.Ready);

            SceneManager.LoadScene("Menu");
            // These asserts run right after LoadScene with no frame in between, so the moons are
            // dropped while sceneLoaded is being raised.
            Assert.False(Moons.Ready);
            Assert.Empty(Moons.All);

            Round(("Gloom", 10));
            Frames(2f);
            Assert.Equal("Gloom", Assert.Single(Moons.All).Key);
        }
    }
}
