/*
 * Redirects one array read in each of two ModelReplacementAPI methods, so that a player's selected
 * item is looked up safely instead of by raw indexing. Apply runs once under a lock. It refuses
 * any API build other than the one whose IL it expects, then finds both target methods and
 * attaches ReplaceItemSlotRead to each as a Harmony transpiler. The transpiler checks the exact
 * instruction run around the single ItemSlots[currentItemSlot] read and swaps it for a call to
 * GetSelectedItem. If the slot index is out of range, GetSelectedItem returns ItemOnlySlot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Patches;

namespace GalteVik
{
    internal static class V80Compatibility
    {
        /// <summary>
        /// Harmony owner id, so the UnpatchAll call on failure removes only the patches made here.
        /// </summary>
        private const string HarmonyId = "FenmeRix.OblaRix.V80ItemSlots";
        private static readonly object Sync = new object();
        /// <summary>
        /// Set only after both targets are patched and always read or written under Sync, so
        /// repeated or concurrent calls patch at most once.
        /// </summary>
        private static bool applied;

        internal static void Apply(ManualLogSource logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("logger");
            }
            lock (Sync)
            {
                if (applied) return;

                Assembly api = typeof(BodyReplacementBase).Assembly;
                // If the API assembly already contains this type, nothing is patched and applied
                // stays false, so a later call runs this check again.
                if (api.GetType("ModelReplacement.V80ItemSlotCompatibility", false) != null)
                {
                    logger.LogInfo("ModelReplacementAPI already includes the V80 item-slot fix.");
                    return;
                }
                // The exact-IL checks in ReplaceItemSlotRead assume this build's layout, so every
                // other version is refused before anything is patched.
                if (api.GetName().Version != new Version(2, 4, 20, 0))
                {
                    throw new NotSupportedException(
                        "Elranex's V80 item-slot fix supports ModelReplacementAPI 2.4.20.0 or the existing patched API. Found " +
                        api.GetName().Version + ".");
                }

                Type locatePatch = api.GetType("ModelReplacement.Patches.LocateHeldObjectsOnModelReplacementPatch", true);
                MethodInfo[] targets = new MethodInfo[]
                {
                    RequireMethod(typeof(BodyReplacementBase), "UpdateItemTransform"),
                    RequireMethod(locatePatch, "LateUpdatePatch")
                };
                MethodInfo transpiler = typeof(V80Compatibility).GetMethod(
                    "ReplaceItemSlotRead", BindingFlags.NonPublic | BindingFlags.Static);

                Harmony harmony = new Harmony(HarmonyId);
                try
                {
                    foreach (MethodInfo target in targets)
                    {
                        // Harmony passes each target to the transpiler as __originalMethod, which
                        // selects the instruction shape to expect.
                        harmony.Patch(target, transpiler: new HarmonyMethod(transpiler));
                    }
                    applied = true;
                    logger.LogInfo("Enabled the V80 utility-slot fix for both ModelReplacementAPI item updates.");
                }
                catch
                {
                    // If the second target fails, this also removes the patch already on the
                    // first, so neither method is left altered.
                    harmony.UnpatchAll(HarmonyId);
                    throw;
                }
            }
        }

        /// <summary>
        /// Searches only methods declared on the type itself. Two methods with the name, such as
        /// overloads, throw, and so does none.
        /// </summary>
        private static MethodInfo RequireMethod(Type type, string name)
        {
            MethodInfo found = null;
            foreach (MethodInfo candidate in type.GetMethods(
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly))
            {
                if (candidate.Name != name) continue;
                if (found != null) throw new AmbiguousMatchException(type.FullName + "." + name);
                found = candidate;
            }
            if (found == null) throw new MissingMethodException(type.FullName, name);
            return found;
        }

        private static IEnumerable<CodeInstruction> ReplaceItemSlotRead(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            FieldInfo itemSlots = typeof(PlayerControllerB).GetField("ItemSlots");
            FieldInfo currentSlot = typeof(PlayerControllerB).GetField("currentItemSlot");
            FieldInfo heldBy = typeof(GrabbableObject).GetField("playerHeldBy");

            // Exactly one ldfld of ItemSlots may exist in the method; a second one throws instead
            // of guessing which read to replace.
            int start = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, itemSlots))
                {
                    if (start != -1) throw LayoutError(__originalMethod);
                    start = i;
                }
            }
            if (itemSlots == null || currentSlot == null || heldBy == null || start < 0)
            {
                throw LayoutError(__originalMethod);
            }

            int end;
            if (__originalMethod.DeclaringType == typeof(BodyReplacementBase) &&
                __originalMethod.Name == "UpdateItemTransform")
            {
                // controller.ItemSlots[controller.currentItemSlot]
                end = start + 4;
                // The run is five instructions: ldfld ItemSlots, ldarg.0, call get_controller,
                // ldfld currentItemSlot, ldelem.ref. That is why end = start + 4.
                if (end >= code.Count ||
                    code[start + 1].opcode != OpCodes.Ldarg_0 ||
                    code[start + 2].opcode != OpCodes.Call || !IsControllerGetter(code[start + 2].operand) ||
                    code[start + 3].opcode != OpCodes.Ldfld || !Equals(code[start + 3].operand, currentSlot) ||
                    code[end].opcode != OpCodes.Ldelem_Ref)
                {
                    throw LayoutError(__originalMethod);
                }
            }
            else if (__originalMethod.DeclaringType.FullName ==
                     "ModelReplacement.Patches.LocateHeldObjectsOnModelReplacementPatch" &&
                     __originalMethod.Name == "LateUpdatePatch")
            {
                // __instance.playerHeldBy.ItemSlots[__instance.playerHeldBy.currentItemSlot]
                end = start + 5;
                // ldarg.0 followed by ldind.ref shows __instance arrives by reference. The run is
                // six instructions ending in ldelem.ref, hence end = start + 5.
                if (end >= code.Count ||
                    code[start + 1].opcode != OpCodes.Ldarg_0 ||
                    code[start + 2].opcode != OpCodes.Ldind_Ref ||
                    code[start + 3].opcode != OpCodes.Ldfld || !Equals(code[start + 3].operand, heldBy) ||
                    code[start + 4].opcode != OpCodes.Ldfld || !Equals(code[start + 4].operand, currentSlot) ||
                    code[end].opcode != OpCodes.Ldelem_Ref)
                {
                    throw LayoutError(__originalMethod);
                }
            }
            else
            {
                throw LayoutError(__originalMethod);
            }

            // The player already on the stack for ldfld becomes GetSelectedItem's argument. Its
            // GrabbableObject result stands where ldelem.ref's result was, so the stack after end
            // is unchanged.
            code[start].opcode = OpCodes.Call;
            code[start].operand = typeof(V80Compatibility).GetMethod(
                "GetSelectedItem", BindingFlags.NonPublic | BindingFlags.Static);
            // The index load and element read become nops in place rather than being removed. Only
            // opcode and operand change, so the list length and any labels on those instructions
            // are kept.
            for (int i = start + 1; i <= end; i++)
            {
                code[i].opcode = OpCodes.Nop;
                code[i].operand = null;
            }
            return code;
        }

        /// <summary>
        /// Identifies the controller property getter by declaring type, name, return type and an
        /// empty parameter list.
        /// </summary>
        private static bool IsControllerGetter(object operand)
        {
            MethodInfo method = operand as MethodInfo;
            return method != null &&
                   method.DeclaringType == typeof(BodyReplacementBase) &&
                   method.Name == "get_controller" &&
                   method.ReturnType == typeof(PlayerControllerB) &&
                   method.GetParameters().Length == 0;
        }

        private static InvalidOperationException LayoutError(MethodBase method)
        {
            return new InvalidOperationException(
                "Elranex could not safely patch the item-slot read in " + method.DeclaringType.FullName + "." + method.Name +
                ". Expected exactly one original ModelReplacementAPI 2.4.20 read.");
        }

        /// <summary>
        /// Example: with ItemSlots of length 4 and currentItemSlot 4, the index is out of range, so
        /// ItemOnlySlot is returned instead of an IndexOutOfRangeException being thrown. A null
        /// ItemSlots or a negative slot takes the same path, and a null player yields null.
        /// </summary>
        private static GrabbableObject GetSelectedItem(PlayerControllerB player)
        {
            if (player == null) return null;
            if (player.ItemSlots != null && player.currentItemSlot >= 0 && player.currentItemSlot < player.ItemSlots.Length)
            {
                return player.ItemSlots[player.currentItemSlot];
            }
            return player.ItemOnlySlot;
        }
    }
}
