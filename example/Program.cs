/*
 * Drives the plug-in from the command line. The first argument becomes the config folder, --join
 * reads a price message from a file, --other adds a setting for OtherMod to bind, and every other
 * NAME=PRICE argument becomes a level; an lll: prefix also registers that level with
 * LethalLevelLoader at the same route price. After the plug-ins load, one round's terminal is
 * built and frames run. Without --join, a second manager joins as a player and prints the price
 * message it receives; with --join, a separate host sends the file's text to the game. The program
 * prints prices and LethalConfig fields, then prints the prices again after leaving and hosting a
 * new round alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using LethalConfig;
using LethalLevelLoader;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UniversalMoonCostConfig;

// One more installed mod, whose config binds the --other settings.
[BepInPlugin("example.othermod", "Other Mod", "1.0.0")]
internal sealed class OtherMod : BaseUnityPlugin
{
    /// <summary>
    /// Must be filled before Chainloader.Load creates OtherMod, because Awake reads it then. Each
    /// tuple becomes one int setting in example.othermod.cfg inside the config folder.
    /// </summary>
    internal static readonly List<(string Section, string Setting, int Value)> Settings = new List<(string, string, int)>();

    private void Awake()
    {
        foreach (var s in Settings) Config.Bind(s.Section, s.Setting, s.Value, "");
    }
}

// Plays the host's part on the stand-ins of stubs/: loads the plug-ins, builds a round's terminal,
// runs frames, and has a player join, or the game join a host.
internal static class Program
{
    private const string MessageName = "gardero.UniversalMoonCostConfig.Prices";
    /// <summary>
    /// Used only when no level argument is given. Split cuts at the last '=', so "41
    /// Experimentation=0" gives the name "41 Experimentation" and the price 0.
    /// </summary>
    private static readonly string[] DefaultLevels = { "41 Experimentation=0", "7 Dunes=300", "12 Harbor=550" };

    /// <summary>
    /// _levels, _prices and _extended are parallel arrays indexed by level. _extended[i] stays null
    /// unless the level was given with lll:.
    /// </summary>
    private static SelectableLevel[] _levels;
    private static int[] _prices;
    private static ExtendedLevel[] _extended;
    private static TerminalNode[] _pages, _confirms;

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: CONFIGDIR [--join FILE] [--other SECTION/SETTING=N]... [LEVEL=PRICE]...");
            return 2;
        }
        // ConfigPath has to be set before Chainloader.Load, because each plug-in's constructor
        // builds its .cfg path from it. CreateDirectory also succeeds when the folder already
        // exists.
        Paths.ConfigPath = Directory.CreateDirectory(args[0]).FullName;
        string join = null;
        var levels = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            // ++i consumes the following argument as the value, so a trailing --join or --other
            // with nothing after it throws IndexOutOfRangeException.
            if (args[i] == "--join") join = File.ReadAllText(args[++i]);
            else if (args[i] == "--other")
            {
                var (name, value) = Split(args[++i]);
                // "Sec/Key=5" gives section "Sec", setting "Key" and value 5. A name without '/'
                // makes IndexOf return -1, and Substring(0, -1) throws.
                OtherMod.Settings.Add((name.Substring(0, name.IndexOf('/')), name.Substring(name.IndexOf('/') + 1), value));
            }
            else levels.Add(args[i]);
        }
        if (levels.Count == 0) levels.AddRange(DefaultLevels);
        var parsed = levels.Select(Split).ToArray();
        _levels = parsed.Select(l => new SelectableLevel { PlanetName = l.Name.StartsWith("lll:") ? l.Name.Substring(4) : l.Name }).ToArray();
        _prices = parsed.Select(l => l.Value).ToArray();

        var plugins = new List<Type>();
        if (parsed.Any(l => l.Name.StartsWith("lll:"))) plugins.Add(typeof(LethalLevelLoaderPlugin));
        plugins.Add(typeof(LethalConfigPlugin));
        if (OtherMod.Settings.Count > 0) plugins.Add(typeof(OtherMod));
        // Plugin is added last, so every other plug-in's Awake has run before Plugin's Awake,
        // including OtherMod binding its settings.
        plugins.Add(typeof(Plugin));
        Chainloader.Load(plugins.ToArray());

        // The levels LethalLevelLoader added, as that mod keeps them.
        _extended = new ExtendedLevel[_levels.Length];
        for (int i = 0; i < _levels.Length; i++)
        {
            if (!parsed[i].Name.StartsWith("lll:")) continue;
            // The ExtendedLevel holds the same SelectableLevel object as _levels[i], so both refer
            // to one level.
            _extended[i] = new ExtendedLevel { SelectableLevel = _levels[i], RoutePrice = _prices[i] };
            PatchedContent.ExtendedLevels.Add(_extended[i]);
            // Binds the same starting price in LethalLevelLoader's config, under the section
            // "Custom Level: " plus the planet name.
            LethalLevelLoader.Tools.ConfigLoader.configFile.Bind("Custom Level: " + _levels[i].PlanetName, "Route Price", _prices[i], "");
        }

        var game = new NetworkManager();
        NetworkManager.Singleton = game;
        NetworkManager host = null;
        if (join == null) game.StartHost();
        else
        {
            // The separate host must start before game.StartClient, which fails when no server is
            // listening. The game then joins as client 1.
            host = new NetworkManager();
            host.StartHost();
            game.StartClient();
        }
        StartRound();

        if (join == null)
        {
            var player = new NetworkManager();
            player.StartClient();
            string received = null;
            // The handler is registered before the frames run, so it catches messages sent during
            // them. received keeps only the last one.
            player.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, (sender, reader) => reader.ReadValueSafe(out received));
            Run(6f);
            Console.WriteLine("The joining player received:\n" + received);
        }
        else
        {
            // The buffer is sized exactly: 4 bytes for the length plus 2 per character, e.g. 16
            // bytes for a 6-character message.
            using (var writer = new FastBufferWriter(FastBufferWriter.GetWriteSize(join), Allocator.Temp))
            {
                writer.WriteValueSafe(join);
                host.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            Run(2f);
        }
        PrintTerminal();
        foreach (var item in LethalConfigManager.Items)
        {
            var can = item.Options.CanModifyCallback();
            Console.WriteLine($"LethalConfig field [{item.Entry.Definition.Section}] = {item.Entry.Value}, {item.Options.Min}..{item.Options.Max}, " + (can.Result ? "editable" : "not editable: " + can.Reason));
        }

        Console.WriteLine("Leaving the game; a new round alone:");
        // Shutting the host down ends the session for every manager, so the later game.Shutdown
        // then finds nothing to remove.
        host?.Shutdown();
        game.Shutdown();
        Run(1f);
        SceneManager.LoadScene("Menu");
        // Hosting after the menu scene starts a session of one, with the game as client 0.
        game.StartHost();
        StartRound();
        PrintTerminal();
        return 0;
    }

    private static (string Name, int Value) Split(string arg)
    {
        int eq = arg.LastIndexOf('=');
        // Cutting at the last '=' lets a name itself contain '='. An argument without '=' or with
        // a non-numeric price throws.
        return (arg.Substring(0, eq), int.Parse(arg.Substring(eq + 1)));
    }

    // The round's scene: the levels, and a "route" keyword leading to each level's route page,
    // whose confirm option leads to a node with the level's index.
    private static void StartRound()
    {
        SceneManager.LoadScene("Round");
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        StartOfRound.Instance.levels = _levels;
        _pages = new TerminalNode[_levels.Length];
        _confirms = new TerminalNode[_levels.Length];
        var route = new TerminalKeyword { compatibleNouns = new CompatibleNoun[_levels.Length] };
        for (int i = 0; i < _levels.Length; i++)
        {
            // Each confirm node carries the level's index, each route page carries -2, and both
            // start at the command-line price.
            _confirms[i] = new TerminalNode { buyRerouteToMoon = i, itemCost = _prices[i] };
            _pages[i] = new TerminalNode { buyRerouteToMoon = -2, itemCost = _prices[i], terminalOptions = new[] { new CompatibleNoun { result = _confirms[i] } } };
            route.compatibleNouns[i] = new CompatibleNoun { result = _pages[i] };
        }
        new GameObject("Terminal").AddComponent<Terminal>().terminalNodes = new TerminalNodesList { allKeywords = new[] { route } };
        // Three seconds of frames follow every new round.
        Run(3f);
    }

    private static void Run(float seconds)
    {
        for (float t = 0; t < seconds; t += 0.1f) Frame.Step(0.1f);
    }

    private static void PrintTerminal()
    {
        for (int i = 0; i < _levels.Length; i++)
            Console.WriteLine($"{_levels[i].PlanetName}: route {_pages[i].itemCost}, confirm {_confirms[i].itemCost}" + (_extended[i] != null ? $", RoutePrice {_extended[i].RoutePrice}" : ""));
    }
}
