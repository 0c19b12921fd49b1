/*
 * Binds the configuration, installs the player update hook, and scans player objects so the
 * configured Steam64 account gets a custom body through ModelReplacementAPI. Awake handles the
 * config, the ID check, compatibility setup and the hook. OnPlayerLateUpdate then limits
 * ScanPlayers to one pass every quarter second. The first ready matching player triggers
 * LoadTemplate, and later passes hand the loaded Template to ElranexBodyReplacement. Nothing here
 * clears loadFailed or assignmentFailed, so once either is set no further loading or assignment
 * happens until restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using UnityEngine;

namespace GalteVik
{
    [BepInPlugin("FenmeRix.OblaRix", "OblaRix", "1.1.3")]
    [BepInDependency("meow.ModelReplacementAPI", "2.4.20")]
    [BepInIncompatibility("FenmeRix.OblaRix.FenmeRixTest")]
    public sealed class OblaRixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and read by the Harmony postfix and by ElranexBodyReplacement, both of
        /// which return or throw while it is null.
        /// </summary>
        internal static OblaRixPlugin Instance;
        /// <summary>
        /// Stays null until LoadTemplate succeeds. ScanPlayers waits for it before assigning.
        /// </summary>
        internal GameObject Template;
        internal ConfigEntry<bool> GenerateArms, RemoveHelmet;
        internal ConfigEntry<float> ModelScale;
        ConfigEntry<string> steamId;
        readonly List<UnityEngine.Object> ownedResources = new List<UnityEngine.Object>();
        /// <summary>
        /// loading keeps a second LoadTemplate from starting while one runs. loadFailed or
        /// assignmentFailed makes every later scan return at once.
        /// </summary>
        bool loading, loadFailed, assignmentFailed;
        /// <summary>
        /// scanState and playerStates hold the last logged message, overall and per player instance
        /// ID, so repeated scans log only changes. nextScan is the unscaled time before which
        /// callbacks skip scanning.
        /// </summary>
        string scanState, modelPath; readonly Dictionary<int, string> playerStates = new Dictionary<int, string>(); bool hookObserved; float nextScan;

        void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            modelPath = Path.Combine(Path.GetDirectoryName(Info.Location), "Elranex.model");
            steamId = Config.Bind("Assignment", "SteamID64", "76561199000000001", "Only this Steam account receives Elranex. Use a 17-digit Steam64 ID. Restart after editing.");
            GenerateArms = Config.Bind("Appearance", "GenerateFirstPersonArms", false, "Generate Elranex first-person arms using ModelReplacementAPI. Optional and disabled by default.");
            RemoveHelmet = Config.Bind("Appearance", "RemoveHelmet", false, "Hide the helmet for Elranex's local player.");
            ModelScale = Config.Bind("Appearance", "Scale", 1f, new ConfigDescription("Scale multiplier after the API's normal player-height adjustment.", new AcceptableValueRange<float>(.25f, 2f)));
            // An invalid ID disables the component and returns before the hook is installed, so no
            // scan ever runs.
            if (!Assignment.TryParse(steamId.Value, out ulong configured)) { Logger.LogError("Invalid SteamID64. Elranex is disabled until the configuration is corrected and the game restarted."); enabled = false; return; }
            // A failure here also disables the component, before the API registration and the hook
            // installation below.
            try { V80Compatibility.Apply(Logger); }
            catch (Exception error) { Logger.LogError("Elranex could not initialize the V80 inventory compatibility fix. " + error); enabled = false; return; }
            ModelReplacementAPI.RegisterModelReplacementException(typeof(ElranexBodyReplacement));
            // A hook failure does not disable the component, but it sets assignmentFailed, which
            // makes every later scan return immediately.
            try { ElranexPlayerDetection.Install(); Logger.LogInfo("OblaRix ready for Steam64 " + configured + ". PlayerControllerB.LateUpdate hook installed (1.1.3)."); }
            catch (Exception error) { assignmentFailed = true; Logger.LogError("Elranex could not install its player update hook. " + error); }        }

        internal void OnPlayerLateUpdate()
        {
            // Logs only the first callback, confirming that the patch is live.
            if (!hookObserved) { hookObserved = true; Logger.LogInfo("Elranex player update hook reached (1.1.3). Starting player scans."); }
            if (loadFailed || assignmentFailed || Time.unscaledTime < nextScan) return;
            // Example: a callback at unscaled time 10.0 sets nextScan to 10.25, and every callback
            // from any player before then returns. Unscaled time keeps the rate independent of the
            // game's time scale.
            nextScan = Time.unscaledTime + .25f; ScanPlayers();
        }

        /// <summary>
        /// Removes Elranex from players that disconnected or no longer match the configured ID.
        /// Assigns it to the match once lobby, suit, renderer and API components are ready.
        /// </summary>
        internal void ScanPlayers()
        {
            if (loadFailed || assignmentFailed) return;
            if (!Assignment.TryParse(steamId.Value, out ulong configured)) return;
            var players = FindObjectsOfType<PlayerControllerB>(true);
            int matches = 0;
            foreach (var player in players)
            {
                if (player == null) continue;
                var existing = player.GetComponent<ElranexBodyReplacement>();
                // A player that already carries the replacement loses it if it disconnected or its
                // ID no longer matches, and it is then skipped for this pass.
                if (existing != null && (player.disconnectedMidGame || !Assignment.Matches(configured, player.playerSteamId)))
                {
                    ModelReplacementAPI.RemovePlayerModelReplacement(player);
                    continue;
                }
                if (!Assignment.Matches(configured, player.playerSteamId)) continue;
                // Counts every player with the configured ID, including those still waiting below,
                // so the summary reports detection as soon as the ID appears.
                matches++;
                if (!player.gameObject.activeInHierarchy || player.disconnectedMidGame || !player.isPlayerControlled) { PlayerState(player, "Waiting: target object active=" + player.gameObject.activeInHierarchy + ", disconnected=" + player.disconnectedMidGame + ", controlled=" + player.isPlayerControlled + "."); continue; }
                var round = StartOfRound.Instance;
                // The suit index must fall inside the unlockables list and point at a non-null
                // entry. For example, with 4 unlockables a currentSuitID of 4 or -1 makes the
                // player wait.
                if (GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController == null || round == null || round.unlockablesList == null || round.unlockablesList.unlockables == null || player.currentSuitID < 0 || player.currentSuitID >= round.unlockablesList.unlockables.Count || round.unlockablesList.unlockables[player.currentSuitID] == null) { PlayerState(player, "Waiting: lobby and suit data are not ready for ModelReplacementAPI."); continue; }
                // Any existing replacement, whether ours or another, stops assignment; only the
                // logged state differs.
                if (ModelReplacementAPI.GetPlayerModelReplacement(player, out var current)) { PlayerState(player, current is ElranexBodyReplacement ? "Elranex is already assigned." : "Assignment blocked by existing replacement: " + current.GetType().FullName + "."); continue; }
                if (player.thisPlayerModel == null || player.thisPlayerModel.sharedMaterial == null || player.thisPlayerModel.sharedMaterial.shader == null) { PlayerState(player, "Waiting: ModelReplacementAPI's primary player renderer/material is not ready."); continue; }
                Material gameMaterial = FindGameMaterial(player);
                if (gameMaterial == null) { PlayerState(player, "Waiting: no compatible player material is available yet."); continue; }
                // Missing API components are added and the player is skipped for this pass so
                // Unity can run their Start methods. The next scan, at least a quarter second
                // later, finds both present and continues.
                bool addedApiComponent = player.GetComponent<ViewStateManager>() == null || player.GetComponent<MoreCompanyCosmeticManager>() == null;
                if (player.GetComponent<ViewStateManager>() == null) player.gameObject.AddComponent<ViewStateManager>();
                if (player.GetComponent<MoreCompanyCosmeticManager>() == null) player.gameObject.AddComponent<MoreCompanyCosmeticManager>();
                if (addedApiComponent) { PlayerState(player, "Restored missing ModelReplacementAPI player components; waiting for their Start methods."); continue; }
                // The first ready match starts loading and the whole scan returns. Later players
                // and the summary log wait for a pass after Template exists.
                if (Template == null) { PlayerState(player, "Target matched. Loading Elranex with material " + gameMaterial.name + "."); if (!loading) LoadTemplate(gameMaterial); return; }
                try
                {
                    ModelReplacementAPI.SetPlayerModelReplacement(player, typeof(ElranexBodyReplacement));
                    if (ModelReplacementAPI.GetPlayerModelReplacement(player, out var assigned) && assigned is ElranexBodyReplacement)
                    {
                        // The result is read back after setting it. A replacement without a model
                        // or avatar counts as failed, is removed, and sets assignmentFailed.
                        if (assigned.replacementModel == null || assigned.avatar == null) { assignmentFailed = true; ModelReplacementAPI.RemovePlayerModelReplacement(player); Logger.LogError("Elranex did not finish initialization. Check the earlier API error and restart after fixing it."); return; }
                        Logger.LogInfo("Applied Elranex to " + player.playerUsername + " (" + player.playerSteamId + ").");
                        PlayerState(player, "Elranex is already assigned.");
                    }
                    else PlayerState(player, "ModelReplacementAPI did not create the replacement; waiting to retry.");
                }
                catch (Exception error) { assignmentFailed = true; Logger.LogError("Elranex assignment failed; further attempts stopped. Restart after fixing the cause. " + error); return; }
            }
            // When nothing matches, the summary lists the distinct IDs seen so the configured
            // value can be checked against them. It is logged only when it differs from the
            // previous summary.
            string state = matches > 0 ? "Target player detected." : "Waiting for Steam64 " + configured + "; player objects=" + players.Length + "; observed IDs=" + string.Join(",", players.Where(p => p != null).Select(p => p.playerSteamId.ToString()).Distinct().ToArray());
            if (scanState != state) { scanState = state; Logger.LogInfo(state); }
        }

        internal void ReportDetectorError(Exception error)
        {
            // Only the first detector error is logged. The flag then makes OnPlayerLateUpdate
            // return early on every later callback.
            if (assignmentFailed) return;
            assignmentFailed = true; Logger.LogError("Elranex player detection failed; further attempts stopped. " + error);
        }

        void PlayerState(PlayerControllerB player, string state)
        {
            // Keyed by Unity instance ID, so each player object logs only when its state text
            // changes. Entries are never removed.
            int id = player.GetInstanceID(); if (playerStates.TryGetValue(id, out string previous) && previous == state) return;
            playerStates[id] = state; Logger.LogInfo("Player " + player.playerUsername + " (" + player.playerSteamId + "): " + state);
        }

        static Material FindGameMaterial(PlayerControllerB player)
        {
            // Tries the player's own model materials first, then every skinned renderer under the
            // player, including inactive ones. The first material with a shader and a
            // _BaseColorMap property wins; null makes ScanPlayers wait.
            if (player.thisPlayerModel != null)
                foreach (var material in player.thisPlayerModel.sharedMaterials)
                    if (material != null && material.shader != null && material.HasProperty("_BaseColorMap")) return material;
            foreach (var renderer in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var material in renderer.sharedMaterials)
                    if (material != null && material.shader != null && material.HasProperty("_BaseColorMap")) return material;
            return null;
        }

        void LoadTemplate(Material gameMaterial)
        {
            // loading is reset in finally, so a failed load clears it too; the failure itself is
            // recorded in loadFailed.
            loading = true; GameObject loaded = null;
            try
            {
                if (!File.Exists(modelPath)) throw new FileNotFoundException("Keep Elranex.model beside OblaRix.dll.", modelPath);
                Logger.LogInfo("Loading Elranex's converted mesh and humanoid rig.");
                // The loaded object survives scene loads. ElranexRig.Apply then sets bone
                // rotations and adds rotation offsets before the OffsetBuilder is configured.
                loaded = BakedModel.Load(modelPath, gameMaterial, ownedResources); DontDestroyOnLoad(loaded);
                var animator = loaded.GetComponent<Animator>(); ElranexRig.Apply(animator);
                var builder = animator.gameObject.AddComponent<OffsetBuilder>();
                // Scale, arm and helmet settings are read once, when the template is built.
                builder.rootScale = Vector3.one * ModelScale.Value;
                builder.GenerateViewModel = GenerateArms.Value;
                builder.RemoveHelmet = RemoveHelmet.Value;
                builder.UseNoPostProcessing = false;
                var skinned = loaded.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // Bounds start from the first skinned renderer and grow to enclose all of them.
                // With no skinned renderers, skinned[0] throws, and the catch records that as a
                // load failure.
                Bounds bounds = skinned[0].bounds;
                foreach (var renderer in skinned) bounds.Encapsulate(renderer.bounds);
                // CalculateRootOffset throws on zero-height bounds or on missing hips, feet and
                // toes; any of these ends in loadFailed.
                builder.rootPositionOffset = ReferencePose.CalculateRootOffset(animator, bounds, ModelScale.Value);
                // The template stays invisible; ElranexBodyReplacement.AddModelScripts turns the
                // renderers back on for the replacement model.
                foreach (var renderer in loaded.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; renderer.receiveShadows = true; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided; }
                // Template is published only after every step has succeeded, so ScanPlayers never
                // sees a half-built object.
                Template = loaded; Logger.LogInfo("Elranex humanoid template loaded. Player assignment will now use ModelReplacementAPI.");
            }
            catch (Exception error) { loadFailed = true; if (loaded != null) UnityEngine.Object.Destroy(loaded); Logger.LogError("Elranex model loading failed; further attempts stopped. " + error); }
            finally { loading = false; }
        }
    }
}
