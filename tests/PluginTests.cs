/*
 * Drives OblaRixPlugin through Lobby and Host, given the configured ID text and the players' Steam
 * IDs and then run for a span, and checks the outcome through ModelReplacementAPI, Harmony's patch
 * registry and the shared log. The cases cover setup, assignment to the matching player only,
 * removal when a player leaves or changes ID, deference to another replacement, failures that are
 * logged once and stop further attempts, held-item placement and repeated patching.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GalteVik;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Patches;
using UnityEngine;
using Xunit;

public class PluginTests
{
    const ulong First = 76561199000000001, Second = 76561199000000002;

    /// <summary>
    /// Harmony gives null for a method it never patched, which the disabled-plugin test accepts
    /// alongside an empty postfix list.
    /// </summary>
    static Patches DetectionHook() => Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(PlayerControllerB), "LateUpdate"));

    [Fact]
    public void LoadingBindsTheSettingsAndInstallsTheHook()
    {
        Lobby.Start("76561199000000001");
        string config = File.ReadAllText("BepInEx/config/FenmeRix.OblaRix.cfg");
        // With only the ID given, the other settings keep their defaults in the written config.
        foreach (var setting in new[] { "SteamID64 = 76561199000000001", "GenerateFirstPersonArms = False", "RemoveHelmet = False", "Scale = 1" })
            Assert.Contains(setting, config);
        Assert.Contains(DetectionHook().Postfixes, patch => patch.owner == "FenmeRix.OblaRix.PlayerDetection");
        Assert.Contains("OblaRix ready for Steam64 76561199000000001.", Lobby.Log.ToString());
    }

    [Fact]
    public void InvalidSteamIdDisablesThePlugin()
    {
        Lobby.Start("123", First);
        Host.Run(1f);
        Assert.Equal(1, Lobby.Count("Invalid SteamID64."));
        Assert.False(OblaRixPlugin.Instance.enabled);
        Assert.True(DetectionHook() == null || DetectionHook().Postfixes.Count == 0);
        Assert.DoesNotContain("Player Player1", Lobby.Log.ToString());
    }

    [Fact]
    public void GivesElranexToTheConfiguredPlayerOnly()
    {
        // Lines after the ID set Appearance options, and the 1.5 scale and RemoveHelmet checked
        // below must come from them.
        var players = Lobby.Start("76561199000000001\n[Appearance]\nScale = 1.5\nRemoveHelmet = true", First, Second);
        Host.Run(1.5f);
        Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out var replacement));
        Assert.IsType<ElranexBodyReplacement>(replacement);
        Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[1], out _));
        Assert.Same(players[0].transform, replacement.replacementModel.transform.parent);
        Assert.Equal(2, replacement.replacementModel.GetComponentsInChildren<Renderer>(true).Count(renderer => renderer.enabled));
        // The loaded template keeps every renderer off while the copy on the player has two
        // enabled, so only the copy shows.
        Assert.DoesNotContain(OblaRixPlugin.Instance.Template.GetComponentsInChildren<Renderer>(true), renderer => renderer.enabled);
        Assert.NotEmpty(OblaRixPlugin.Instance.Template.GetComponentsInChildren<RotationOffset>(true));
        var builder = OblaRixPlugin.Instance.Template.GetComponent<OffsetBuilder>();
        Assert.True(builder.RemoveHelmet && !builder.GenerateViewModel && builder.rootPositionOffset.y != 0f);
        Assert.Equal(1.5f, replacement.replacementModel.transform.localScale.y);
        Assert.Equal(1, Lobby.Count("Applied Elranex to Player1 (76561199000000001)."));
        // Each message counted exactly once shows that later scans see the assignment and neither
        // redo nor re-log it.
        Assert.Equal(1, Lobby.Count("Player Player1 (76561199000000001): Elranex is already assigned."));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TakesElranexFromAPlayerWhoLeftOrNoLongerMatches(bool disconnected)
    {
        var players = Lobby.Start("76561199000000001", First, Second);
        Host.Run(1.5f);
        ModelReplacementAPI.GetPlayerModelReplacement(players[0], out var replacement);
        // Either leaving mid game or a changed ID ends the match; the log then lists the IDs seen,
        // in player order.
        if (disconnected) players[0].disconnectedMidGame = true;
        else players[0].playerSteamId = 76561199000000003;
        Host.Run(.5f);
        Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out _));
        Assert.True(replacement.replacementModel == null);
        if (!disconnected) Assert.Contains("Waiting for Steam64 76561199000000001; player objects=2; observed IDs=76561199000000003,76561199000000002", Lobby.Log.ToString());
    }

    [Fact]
    public void LeavesAnotherReplacementAlone()
    {
        var players = Lobby.Start("76561199000000001", First);
        ModelReplacementAPI.SetPlayerModelReplacement(players[0], typeof(OtherReplacement));
        Host.Run(1.5f);
        ModelReplacementAPI.GetPlayerModelReplacement(players[0], out var replacement);
        Assert.IsType<OtherReplacement>(replacement);
        // Counted once, so repeated scans do not repeat the message.
        Assert.Equal(1, Lobby.Count("Assignment blocked by existing replacement: PluginTests+OtherReplacement."));
    }

    [Fact]
    public void DetectorErrorIsLoggedOnceAndStopsScans()
    {
        var players = Lobby.Start("76561199000000001", First);
        var materials = players[0].thisPlayerModel.sharedMaterials;
        // A null material array must make detection fail; restoring it below checks that scanning
        // stays stopped instead of resuming.
        players[0].thisPlayerModel.sharedMaterials = null;
        Host.Run(1f);
        players[0].thisPlayerModel.sharedMaterials = materials;
        Host.Run(1.5f);
        Assert.Equal(1, Lobby.Count("Elranex player detection failed; further attempts stopped."));
        Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out _));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MissingOrRefusedModelIsLoggedAndNotLoadedAgain(bool missing)
    {
        string path = Path.Combine(Path.GetDirectoryName(typeof(OblaRixPlugin).Assembly.Location), "Elranex.model");
        byte[] model = File.ReadAllBytes(path);
        try
        {
            // ModelTests reads this same file, so the finally block writes the original bytes back
            // whatever the outcome.
            if (missing) File.Delete(path);
            else File.WriteAllBytes(path, model.Take(100).ToArray());
            var players = Lobby.Start("76561199000000001", First);
            Host.Run(2f);
            Assert.Equal(1, Lobby.Count("Elranex model loading failed; further attempts stopped."));
            // A missing file fails before the load message, while the 100-byte truncation gets far
            // enough to log it once.
            Assert.Equal(missing ? 0 : 1, Lobby.Count("Loading Elranex's converted mesh and humanoid rig."));
            Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out _));
        }
        finally { File.WriteAllBytes(path, model); }
    }

    [Fact]
    public void ReplacementWithoutModelStopsAssignment()
    {
        var players = Lobby.Start("76561199000000001", First);
        while (OblaRixPlugin.Instance.Template == null) Host.Run(.1f);
        Object.Destroy(OblaRixPlugin.Instance.Template.GetComponent<OffsetBuilder>());
        Host.Run(1.5f);
        Assert.Equal(1, Lobby.Count("Elranex did not finish initialization."));
        Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out _));
    }

    [Theory]
    [InlineData(4)]
    [InlineData(1)]
    public void HeldItemFollowsTheReplacementsRightHand(int slot)
    {
        var players = Lobby.Start("76561199000000001", First);
        Host.Run(1.5f);
        var item = new GameObject("Shovel").AddComponent<GrabbableObject>();
        item.playerHeldBy = players[0];
        players[0].currentItemSlot = slot;
        // Slot 1 goes into ItemSlots; whether slot 4 does too or lands in ItemOnlySlot depends on
        // ItemSlots.Length.
        if (slot < players[0].ItemSlots.Length) players[0].ItemSlots[slot] = item;
        else players[0].ItemOnlySlot = item;
        Host.Run(.01f);
        ModelReplacementAPI.GetPlayerModelReplacement(players[0], out var replacement);
        var hand = replacement.replacementModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
        // Positions must match exactly after the short step, and no error may be logged along the
        // way.
        Assert.Equal(hand.position, item.transform.position);
        Assert.DoesNotContain("[Error", Lobby.Log.ToString());
    }

    [Fact]
    public void ApplyingTheV80FixAgainPatchesNothingMore()
    {
        Lobby.Start("76561199000000001");
        V80Compatibility.Apply(new ManualLogSource("test"));
        // Exactly one transpiler on each target after a second Apply means the repeat added
        // nothing.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(BodyReplacementBase), "UpdateItemTransform")).Transpilers);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(LocateHeldObjectsOnModelReplacementPatch), "LateUpdatePatch")).Transpilers);
    }

    public sealed class OtherReplacement : BodyReplacementBase
    {
        /// <summary>
        /// Its model carries an OffsetBuilder, which the initialization test shows a replacement
        /// needs, so this one loads fully and can block Elranex.
        /// </summary>
        protected override GameObject LoadAssetsAndReturnModel() => new GameObject("Other").AddComponent<OffsetBuilder>().gameObject;
        protected override void AddModelScripts() { }
    }
}
