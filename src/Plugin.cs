/*
 * Entry point for the mod. Awake stores the logger and config, checks for LethalConfig, and
 * creates a hidden GameObject that persists across scenes and carries Runner. Runner.Update runs
 * discovery, network sync and price application in that order, each in its own try, so one failing
 * doesn't stop the others. Discovery waits until 1.5 seconds after a scene load with a
 * StartOfRound present. It then checks the other mods' configs, binds the price settings, adds
 * LethalConfig fields and marks everything dirty.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UniversalMoonCostConfig
{
    // BepInEx plugin: sets the moons' route prices from its config, with LethalConfig fields when that mod is present.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(LethalConfigGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "gardero.UniversalMoonCostConfig";
        public const string Name = "Universal Moon Cost Config";
        public const string Version = "1.0.0";
        
        private const string LethalConfigGuid = "ainavt.lc.lethalconfig";

        internal static ManualLogSource Log;
        internal static ConfigFile Cfg;
        internal static bool HasLethalConfig;

        private void Awake()
        {
            Log = Logger;
            Cfg = Config;
            // Checked once at load; it is turned off later if adding the fields fails.
            HasLethalConfig = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(LethalConfigGuid);
            var go = new GameObject("UniversalMoonCostConfig");
            DontDestroyOnLoad(go);
            // Hidden from the hierarchy and not saved with scenes, so the runner isn't seen or
            // lost on scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            SceneManager.sceneLoaded += (s, m) => Runner.OnSceneLoaded();
            Log.LogInfo($"{Name} {Version} loaded.");
        }
        
    }

    internal sealed class Runner : MonoBehaviour
    {
        private static float _sceneLoadedAt;

        public static void OnSceneLoaded()
        {
            // Leaving the game scene clears the moons, so the next round finds them again.
            if (StartOfRound.Instance == null && Moons.Ready) Moons.Reset();
            _sceneLoadedAt = Time.realtimeSinceStartup;
        }

        private void Update()
        {
            // The order matters: moons must be found before sync and pricing, which both read
            // Moons.Ready.
            try { Discover(); } catch (Exception ex) { DiagnosticsTelemetry.Errors++;  Plugin.Log.LogWarning("Finding moons: " + ex.Message); }
            try { Net.Update(); } catch (Exception ex) { DiagnosticsTelemetry.Errors++;  Plugin.Log.LogWarning("Price sync: " + ex.Message); }
            try { Prices.Update(); } catch (Exception ex) { DiagnosticsTelemetry.Errors++;  Plugin.Log.LogWarning("Setting prices: " + ex.Message); }
        }

        private static void Discover()
        {
            if (Moons.Ready) return;
            if (StartOfRound.Instance == null) return;
            if (Time.realtimeSinceStartup - _sceneLoadedAt < 1.5f) return;   // by then other mods (and LLL) are done with the menu
            // A failed attempt restarts the 1.5-second wait instead of retrying every frame.
            if (!Moons.Discover()) { _sceneLoadedAt = Time.realtimeSinceStartup; return; }

            // This must run before AddMoons, which reads SetElsewhere to decide whether -1 is
            // allowed.
            Elsewhere.Check(Moons.All);
            Prices.Bind(Plugin.Cfg, Moons.All);
            if (Plugin.HasLethalConfig)
            {
                try { LethalConfigSupport.AddMoons(Moons.All); }
                catch (Exception ex)
                {
                    // One failure turns LethalConfig support off for the rest of the session.
                    Plugin.HasLethalConfig = false;
                    Plugin.Log.LogWarning("LethalConfig support off: " + ex.Message);
                }
            }
            DiagnosticsTelemetry.MoonsFound = Moons.All.Count;
            DiagnosticsTelemetry.MoonsSetElsewhere = 0;
            foreach (var m in Moons.All) if (m.SetElsewhere != null) DiagnosticsTelemetry.MoonsSetElsewhere++;
            Plugin.Log.LogInfo(Prices.Summary());
            // Both marks force the prices to be applied and sent at once, without waiting for a
            // change or the heartbeat.
            Prices.MarkDirty();
            Net.MarkDirty();
        }

        


    }
}
