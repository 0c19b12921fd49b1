// Stand-in for the Unity engine's humanoid rig: bone names, avatars built from a description, and
// the animator's bone lookup. Nothing is animated.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        /// <summary>
        /// The HumanBodyBones names in enum order, with their words spaced: "Left Upper Leg".
        /// </summary>
        public static string[] BoneName { get; } = Enum.GetNames(typeof(HumanBodyBones)).Where(name => name != "LastBone")
            .Select(name => Regex.Replace(name, "(?<=.)([A-Z])", " $1")).ToArray();
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string boneName, humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public class Avatar : Object
    {
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }
    }

    public static class AvatarBuilder
    {
        static readonly HumanBodyBones[] required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand
        };

        /// <summary>
        /// Human when the description maps humanoid bones; valid when each mapped bone is a
        /// transform under the root and every required bone is mapped.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            // The skeleton rest poses and the twist, stretch and spacing settings are ignored
            // here, while the engine takes the avatar's rest pose from the skeleton.
            var names = go.GetComponentsInChildren<Transform>(true).Select(transform => transform.name).ToHashSet();
            var mapped = (humanDescription.human ?? new HumanBone[0]).Where(bone => HumanTrait.BoneName.Contains(bone.humanName)).ToArray();
            return new Avatar
            {
                humanDescription = humanDescription,
                isHuman = mapped.Length > 0,
                isValid = mapped.Length > 0 && mapped.All(bone => names.Contains(bone.boneName)) &&
                    required.All(bone => mapped.Any(value => value.humanName == HumanTrait.BoneName[(int)bone]))
            };
        }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }

        /// <summary>
        /// The transform under this animator that the avatar maps to the bone, or null.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            // An avatar that is not valid or not human still yields bones here, where the engine
            // returns null for an animator that is not humanoid.
            if (avatar == null || avatar.humanDescription.human == null) return null;
            string humanName = HumanTrait.BoneName[(int)humanBoneId];
            foreach (var bone in avatar.humanDescription.human)
                if (bone.humanName == humanName)
                    return GetComponentsInChildren<Transform>(true).FirstOrDefault(transform => transform.name == bone.boneName);
            return null;
        }
    }
}
