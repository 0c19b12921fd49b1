/*
 * Supplies the helpers behind assignment and model setup. These are Steam64 ID parsing and
 * matching, the ModelReplacementAPI body class that hands out the loaded template, a rig pass that
 * records rotation offsets against a stored reference pose, and the math that places the model's
 * root. OblaRixPlugin calls Assignment on every scan and runs ElranexRig.Apply and
 * ReferencePose.CalculateRootOffset while building the template. The API calls
 * ElranexBodyReplacement's overrides when a replacement is set. ReferencePose holds the fixed
 * positions and rotations that both setup steps compare against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace GalteVik
{
    public static class Assignment
    {
        public static bool TryParse(string value, out ulong id)
        {
            id = 0;
            // Requires exactly 17 characters, the fixed prefix, a successful unsigned parse, and a
            // value above the constant; any failure returns false. id is zero when an earlier
            // check fails, but a string that parses yet is not above the constant leaves its
            // parsed value in id.
            return value != null && value.Length == 17 && value.StartsWith("7656119", StringComparison.Ordinal) && ulong.TryParse(value, out id) && id > 76561197960265728UL;
        }
        /// <summary>
        /// Zero on either side never matches, so a player whose ID is still zero is never treated
        /// as the target.
        /// </summary>
        public static bool Matches(ulong configured, ulong actual) => configured != 0 && actual != 0 && configured == actual;
    }

    public sealed class ElranexBodyReplacement : BodyReplacementBase
    {
        /// <summary>
        /// The true argument includes renderers on inactive children, so none of the template's
        /// disabled renderers stays off.
        /// </summary>
        protected override void AddModelScripts() { foreach (var renderer in replacementModel.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true; }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            var plugin = OblaRixPlugin.Instance;
            // Throws when called before the template exists; ScanPlayers sets the replacement only
            // once Template is non-null.
            if (ReferenceEquals(plugin, null) || plugin.Template == null) throw new InvalidOperationException("Elranex template is not ready.");
            // Returns the shared template object itself, after resetting its local scale to one
            // and its pose to the origin with no rotation.
            plugin.Template.transform.localScale = Vector3.one;
            plugin.Template.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            return plugin.Template;
        }
    }

    internal sealed class ElranexRig : AvatarUpdater
    {
        internal static void Apply(Animator animator)
        {
            // Bones are matched to transforms by name, taking the first child with that name.
            // Skeleton entries with no matching transform are skipped.
            var all = animator.gameObject.GetComponentsInChildren<Transform>(true);
            // Writes each skeleton bone's rotation from the avatar description back as its local
            // rotation, so offsets are measured from that stored pose.
            foreach (var bone in animator.avatar.humanDescription.skeleton)
            {
                var transform = all.FirstOrDefault(value => value.name == bone.name);
                if (transform != null) transform.localRotation = bone.rotation;
            }
            var reference = ReferencePose.GetRotations();
            // Copies modelToAvatarBone so the spine overrides below leave the shared table
            // unchanged.
            var map = new Dictionary<string, HumanBodyBones>(modelToAvatarBone, StringComparer.Ordinal);
            bool hasUpperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest) != null;
            // With an upper chest, spine.002 maps to Chest and spine.003 to UpperChest. Without
            // one, spine.003 maps to Chest and spine.002 keeps its table entry.
            if (hasUpperChest) map["spine.002"] = HumanBodyBones.Chest;
            map["spine.003"] = hasUpperChest ? HumanBodyBones.UpperChest : HumanBodyBones.Chest;
            foreach (var entry in map)
            {
                var transform = animator.GetBoneTransform(entry.Value);
                // Entries whose bone is missing from the avatar, or whose name has no reference
                // rotation, get no offset.
                if (transform != null && reference.TryGetValue(entry.Key, out Quaternion rotation))
                {
                    var offset = transform.gameObject.AddComponent<RotationOffset>();
                    // The offset is the rotation that carries the reference rotation to the bone's
                    // current world rotation; when the two are equal it is identity.
                    offset.offset = Quaternion.Inverse(rotation) * transform.rotation;
                }
            }
        }
    }
    internal static class ReferencePose
    {
        /// <summary>
        /// The y values of HipsPosition and of the toe or foot positions below feed referenceHeight
        /// in CalculateRootOffset.
        /// </summary>
        internal static readonly Vector3 HipsPosition = new Vector3(0, 1.2622944f, -0.09272201f);
        internal static readonly Vector3 SpinePosition = new Vector3(0.000000000000030441368f, 1.4085414f, -0.05483783f);

        internal static readonly Vector3 LeftToesPosition = new Vector3(-0.1584645f, -0.010062802f, 0.068162985f);
        internal static readonly Vector3 RightToesPosition = new Vector3(0.1657071f, -0.010440803f, 0.057560906f);
        internal static readonly Vector3 LeftFootPosition = new Vector3(-0.1553287f, 0.077057555f, -0.04766048f);
        internal static readonly Vector3 RightFootPosition = new Vector3(0.16240005f, 0.077721484f, -0.05746692f);

        /// <summary>
        /// The height delta is scaled along this vector; its x is effectively zero, so the offset
        /// moves mainly in y and z.
        /// </summary>
        static readonly Vector3 HipInverseUp = new Vector3(-0.00000010660793f, 0.86307454f, -0.22357298f);

        internal static Vector3 CalculateRootOffset(Animator animator, Bounds modelBounds, float modelScale)
        {
            if (animator == null) throw new ArgumentNullException("animator");
            // extents.y is half the bounds height. The checks below reject zero, negative, NaN and
            // infinite heights and scales, and an avatar without hips.
            float currentHeight = modelBounds.extents.y;
            if (currentHeight <= 0f || float.IsNaN(currentHeight) || float.IsInfinity(currentHeight)) throw new ArgumentException("The model must have finite, nonzero skinned bounds.");
            if (modelScale <= 0f || float.IsNaN(modelScale) || float.IsInfinity(modelScale)) throw new ArgumentOutOfRangeException("modelScale");
            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            if (hips == null) throw new ArgumentException("The humanoid avatar must contain hips.");

            Transform leftReference = animator.GetBoneTransform(HumanBodyBones.LeftToes);
            Transform rightReference = animator.GetBoneTransform(HumanBodyBones.RightToes);
            Vector3 leftLocal = LeftToesPosition;
            Vector3 rightLocal = RightToesPosition;
            // Toes are preferred, and feet are used only when both toe bones are missing, together
            // with the foot reference positions. If only one side exists, that side alone sets
            // both heights below.
            if (leftReference == null && rightReference == null)
            {
                leftReference = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                rightReference = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                leftLocal = LeftFootPosition;
                rightLocal = RightFootPosition;
            }
            if (leftReference == null && rightReference == null) throw new ArgumentException("The humanoid avatar must contain feet or toes.");
            float actualHeight = leftReference != null && rightReference != null
                ? (leftReference.position.y + rightReference.position.y) * .5f
                : leftReference != null ? leftReference.position.y : rightReference.position.y;
            float referenceHeight = leftReference != null && rightReference != null
                ? (leftLocal.y + rightLocal.y) * .5f
                : leftReference != null ? leftLocal.y : rightLocal.y;
            // Example: bounds extents.y of 0.9 and a scale of 1 give uniformScale 1.465/0.9 ≈
            // 1.6278. With both toes at world y 0.05 and hips at 0.95, actualHeight minus hips.y
            // is -0.9, which scales to -1.465.
            float uniformScale = 1.465f / currentHeight * modelScale;
            // Continuing: referenceHeight is the toe average ≈ -0.01025, so the delta is -0.01025
            // - 1.26229 + 1.465 ≈ 0.19245.
            float maximumHeightDelta = referenceHeight - HipsPosition.y - (actualHeight - hips.position.y) * uniformScale;
            // Multiplying by HipInverseUp gives about (0, 0.1661, -0.0430), which LoadTemplate
            // stores as the builder's root position offset.
            return HipInverseUp * maximumHeightDelta;
        }

        /// <summary>
        /// Keys are compared ordinally against the names used in ElranexRig.Apply. Each call builds a
        /// new dictionary.
        /// </summary>
        internal static Dictionary<string, Quaternion> GetRotations() =>
            new Dictionary<string, Quaternion>(StringComparer.Ordinal)
            {
                { "spine", new Quaternion(0.12639649f, -0.00000023650632f, -0.000000030135297f, 0.9919798f) },
                { "spine.001", new Quaternion(0.095710926f, -0.000000118662f, -0.000000011409663f, 0.9954092f) },
                { "spine.002", new Quaternion(0.017602552f, -0.000000119209034f, 0.0000000002452893f, 0.9998451f) },
                { "spine.003", new Quaternion(-0.035710074f, -0.00000011927635f, 0.000000006596345f, 0.9993622f) },
                { "shoulder.L", new Quaternion(-0.48973152f, 0.50033516f, 0.49966472f, 0.5100617f) },
                { "arm.L_upper", new Quaternion(-0.7339971f, 0.67302173f, -0.040365193f, -0.081612684f) },
                { "arm.L_lower", new Quaternion(-0.7362502f, 0.67066705f, -0.040314563f, -0.08072178f) },
                { "hand.L", new Quaternion(-0.5140182f, 0.47665706f, 0.4704767f, 0.53594315f) },
                { "finger5.L", new Quaternion(0.013960492f, -0.122404836f, 0.66726166f, 0.7345638f) },
                { "finger5.L.001", new Quaternion(-0.17880636f, -0.13006642f, 0.80150926f, 0.55560225f) },
                { "finger4.L", new Quaternion(-0.0648905f, -0.07896751f, 0.6732184f, 0.73234576f) },
                { "finger4.L.001", new Quaternion(-0.027446099f, -0.059287686f, 0.8398368f, 0.53889316f) },
                { "finger3.L", new Quaternion(-0.017874219f, -0.02438416f, 0.71825045f, 0.6951274f) },
                { "finger3.L.001", new Quaternion(0.010554342f, -0.04593746f, 0.8380089f, 0.54361707f) },
                { "finger2.L", new Quaternion(0.00082967826f, -0.011169321f, 0.6973147f, 0.7166776f) },
                { "finger2.L.001", new Quaternion(0.032191917f, -0.025644023f, 0.8749317f, 0.48249415f) },
                { "finger1.L", new Quaternion(0.18517825f, 0.16860205f, 0.6767169f, 0.6923413f) },
                { "finger1.L.001", new Quaternion(0.03330569f, 0.017522547f, 0.714852f, 0.6982624f) },
                { "shoulder.R", new Quaternion(-0.49077132f, -0.49931467f, -0.50068444f, 0.50906134f) },
                { "arm.R_upper", new Quaternion(-0.5300529f, -0.50260735f, -0.503137f, 0.46182567f) },
                { "arm.R_lower", new Quaternion(-0.7283316f, -0.6667459f, 0.11033738f, -0.11317505f) },
                { "hand.R", new Quaternion(-0.51996106f, -0.51033854f, -0.45818207f, 0.50918f) },
                { "finger5.R", new Quaternion(-0.054162618f, 0.016203085f, -0.6140409f, 0.7872469f) },
                { "finger5.R.001", new Quaternion(-0.15208758f, 0.063779615f, -0.80226886f, 0.57373005f) },
                { "finger4.R", new Quaternion(-0.04556026f, 0.0023397137f, -0.67061794f, 0.74039876f) },
                { "finger4.R.001", new Quaternion(-0.10774975f, 0.032901496f, -0.8134386f, 0.57063574f) },
                { "finger3.R", new Quaternion(-0.0074658752f, -0.03550613f, -0.6911992f, 0.7217529f) },
                { "finger3.R.001", new Quaternion(-0.0463604f, -0.0069759325f, -0.82483906f, 0.5634205f) },
                { "finger2.R", new Quaternion(0.041853994f, -0.078056596f, -0.71481794f, 0.69367915f) },
                { "finger2.R.001", new Quaternion(-0.0120287845f, -0.030357908f, -0.8355307f, 0.5484726f) },
                { "finger1.R", new Quaternion(0.18769486f, -0.22029f, -0.6545502f, 0.6984318f) },
                { "finger1.R.001", new Quaternion(0.031098688f, -0.06868927f, -0.71509755f, 0.6949461f) },
                { "spine.004", new Quaternion(0.022720095f, -0.00000011918473f, -0.00000000036471004f, 0.99974185f) },
                { "thigh.L", new Quaternion(0.99917924f, -0.008936019f, 0.03230247f, 0.022749925f) },
                { "shin.L", new Quaternion(0.99945444f, 0.0007038034f, 0.030207673f, -0.013335306f) },
                { "foot.L", new Quaternion(0.8938854f, 0.0069676177f, 0.038162712f, 0.4466139f) },
                { "toe.L", new Quaternion(-0.03860532f, 0.67573607f, 0.73612213f, 0.0038228573f) },
                { "thigh.R", new Quaternion(0.9992668f, 0.011121959f, -0.031773318f, 0.018236643f) },
                { "shin.R", new Quaternion(0.9993965f, 0.0014982255f, -0.029757904f, -0.017856808f) },
                { "foot.R", new Quaternion(0.8959387f, -0.0055838292f, -0.03707501f, 0.44259244f) },
                { "toe.R", new Quaternion(0.037177056f, 0.67243624f, 0.7392049f, -0.004853835f) }
            };
    }
}
