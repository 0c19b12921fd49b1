/*
 * Hooks a Harmony postfix onto PlayerControllerB.LateUpdate so the plugin gets a regular callback
 * while players update. Install throws if either method cannot be resolved. The postfix forwards
 * to OnPlayerLateUpdate and passes any exception to ReportDetectorError, so the exception does not
 * escape into the game's update.
 */
using System;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Monobehaviors;
using GameNetcodeStuff;
using UnityEngine;

namespace GalteVik
{
    internal static class ElranexPlayerDetection
    {
        internal static void Install()
        {
            var original = AccessTools.DeclaredMethod(typeof(PlayerControllerB), "LateUpdate", Type.EmptyTypes);
            var postfix = AccessTools.DeclaredMethod(typeof(ElranexPlayerDetection), "AfterPlayerLateUpdate", Type.EmptyTypes);
            if (original == null || postfix == null) throw new MissingMethodException("Elranex player update hook could not find its methods.");
            new Harmony("FenmeRix.OblaRix.PlayerDetection").Patch(original, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>
        /// Runs after every player's LateUpdate, so it fires once per player object each frame. It
        /// does nothing until Awake has set Instance.
        /// </summary>
        static void AfterPlayerLateUpdate()
        {
            OblaRixPlugin plugin = OblaRixPlugin.Instance;
            if (ReferenceEquals(plugin, null)) return;
            try { plugin.OnPlayerLateUpdate(); }
            catch (Exception error) { plugin.ReportDetectorError(error); }
        }
    }
}
