using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RepoLateJoin.Client;
using RepoLateJoin.Core;
using RepoLateJoin.Guard;
using RepoLateJoin.Join;
using RepoLateJoin.Lobby;
using RepoLateJoin.Menu;
using UnityEngine;

namespace RepoLateJoin {
    /// <summary>
    /// One mod that lets a player connect while a round is already running and drops them
    /// straight into that round.
    ///
    /// When one of the mods this one supersedes is also installed, it says so in the log.
    /// </summary>
    [BepInPlugin(Guid, "RepoLateJoin", Version)]
    public sealed class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Used as the BepInEx plugin GUID and as the Harmony instance id, so changing it changes
        /// both identities.
        /// </summary>
        internal const string Guid    = "repolatejoin.unified";
        internal const string Version = "2.8.0";

        private Harmony _harmony;

        /// <summary>
        /// Order matters: the logger and config must be bound before anything logs or reads a
        /// setting.
        /// </summary>
        private void Awake() {
            Log.Attach(Logger);
            ModConfig.Bind(Config);
            WarnAboutSupersededMods();

            // Plain log and warning lines are written without stack traces.
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);

            // Someone running the standalone AntiItemTeleport mod already has teleport protection,
            // so ours steps back.
            TeleportGuard.Active = !Chainloader.PluginInfos.ContainsKey("com.tamsin.anti_Item_teleport");
            // Runs before any patch is applied, so the player limit is already watched when
            // GameManager.Awake is patched.
            PlayerLimit.Watch();

            // RoboUnion sets the same value; only one of them should be in charge of it.
            if (ModConfig.MaxPlayersEnabled.Value && Chainloader.PluginInfos.ContainsKey("Marrow.Repo.RoboUnion")) {
                Log.Warn("RoboUnion also sets max players. Use either its MaxPlayers or ours (MorePlayer), not both - they overwrite each other. Turn MorePlayer / Enabled off to let RoboUnion decide.");
            }

            // Hidden and kept across scene loads so the per-frame runner survives every level
            // change.
            var go = new GameObject("RepoLateJoin") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            JoinQueue.Attach(go.AddComponent<Runner>());

            // Patches are applied from two namespaces in two steps; a class in any other namespace
            // is never applied.
            _harmony = new Harmony(Guid);

            // Patches that do not need Photon are applied now, the rest once Photon is initialised.
            int applied = ApplyPatches("RepoLateJoin.Patches");
            // Runs the Late patches and the listeners only once Photon reports it is initialised,
            // because they need Photon.
            PunGate.Initialised += delegate {
                ApplyPatches("RepoLateJoin.Patches.Late");
                Handshake.Listen();
                LevelSnapshot.Listen();
                HostReports.Listen();
            };

            // Always logged at Info so the effective settings appear in every log, whatever the
            // debug setting.
            Log.Info($"RepoLateJoin {Version} loaded. Late join {(ModConfig.On ? "on" : "off")}, AntiCheat {(TeleportGuard.Active ? "on" : "off (standalone AntiItemTeleport loaded)")}, debug logging {(Log.DebugOn ? "on" : "off")}.");
            Log.Debug($"{applied} patch group(s) applied before Photon start.");
        }

        /// <summary>Mods this one makes unnecessary that can also be present in the same game.</summary>
        private static readonly Dictionary<string, string> Superseded = new Dictionary<string, string> {
            { "alder.latejoin", "LateJoin (Alder Labs)" },
            { "birch.laterepo", "LateRepo (Birch)" },
            { "laterepo.fix.runtime", "LateRepo Fix (Cedar Works)" },
            { "jp.laterepo.introfix", "LateRepo Intro Fix (ElmCrafts)" },
            { "fennmark.latejoin", "Late Join (fennmark)" },
            { "halvor.latejoinnow", "LateJoinNow (Halvor)" },
            { "com.repo.latejoinfixed", "LateJoinFixed (Quillon)" },
            { "com.tamsin.anti_Item_teleport", "AntiItemTeleport (tamsin)" },
        };

        /// <summary>Patch failures are a warning, not a fatal error - one broken patch must not take out the others.</summary>
        private int ApplyPatches(string ns) {
            // GetTypes can throw when a referenced assembly fails to load; then no group in this
            // namespace is applied and 0 is returned.
            Type[] patchClasses;
            try {
                patchClasses = typeof(Plugin).Assembly.GetTypes()
                    .Where(t => t.Namespace == ns && t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0)
                    .ToArray();
            } catch (Exception ex) {
                Log.Error("Could not enumerate patch classes: " + ex);
                return 0;
            }

            int applied = 0;
            // Each class is patched on its own, so one failing group leaves the rest applied; the
            // count only includes successes.
            foreach (var patchClass in patchClasses) {
                try {
                    _harmony.CreateClassProcessor(patchClass).Patch();
                    applied++;
                    Log.Debug($"Applied patch group {patchClass.Name}.");
                } catch (Exception ex) {
                    Log.Warn($"Patch group {patchClass.Name} could not be applied ({ex.GetType().Name}: {ex.Message}). That feature is disabled; everything else still works.");
                }
            }
            return applied;
        }

        /// <summary>
        /// Looks up each key of Superseded among the loaded plugin GUIDs and warns once with all
        /// matches joined.
        /// </summary>
        private void WarnAboutSupersededMods() {
            var found = new List<string>();
            try {
                foreach (var pair in Superseded) {
                    if (Chainloader.PluginInfos.ContainsKey(pair.Key)) found.Add(pair.Value);
                }
            } catch (Exception ex) {
                Log.Debug("Could not inspect the loaded plugin list: " + ex);
                return;
            }
            // Nothing is logged when none of the listed mods is loaded.
            if (found.Count == 0) return;
            Log.Warn($"RepoLateJoin already contains the features of: {string.Join(", ", found)}. Remove {(found.Count == 1 ? "it" : "them")} - running both leaves two mods fighting over the same lobby state.");
        }

        /// <summary>Drives the per-frame work once Photon is initialised.</summary>
        private sealed class Runner : MonoBehaviour {
            private void Update() {
                // Nothing runs until Photon is initialised; the first three ticks need only that.
                if (!Core.PunGate.PhotonInitialised) return;

                Handshake.Tick();
                VoiceWatchdog.Tick();
                CartRescue.Tick();

                // The remaining ticks also wait for PunGate.Ready, which is stricter than
                // PhotonInitialised.
                if (!Core.PunGate.Ready) return;

                LobbyGate.Tick();
                ModuleEstimate.Tick();
                LocalCatchUp.Tick();
                LevelSnapshot.Tick();
                TruckScreen.Tick();
            }

            /// <summary>
            /// Drawn every GUI pass, even before Photon is ready.
            /// </summary>
            private void OnGUI() => StatusOverlay.Draw();
        }
    }
}
