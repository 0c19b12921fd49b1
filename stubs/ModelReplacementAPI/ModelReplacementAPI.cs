// Stand-in for ModelReplacementAPI 2.4.20, the plug-in that puts replacement bodies on players:
// registration, the body replacement base class, its held-item updates and the components OblaRix
// uses, written from their callers. It animates nothing.
using System;
using System.Collections.Generic;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Patches;
using UnityEngine;

namespace ModelReplacement
{
    [BepInPlugin("meow.ModelReplacementAPI", "ModelReplacementAPI", "2.4.20")]
    public class ModelReplacementAPI : BaseUnityPlugin
    {
        static readonly HashSet<Type> exceptions = new HashSet<Type>();

        void Awake()
        {
            new Harmony("meow.ModelReplacementAPI").Patch(AccessTools.Method(typeof(GrabbableObject), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(LocateHeldObjectsOnModelReplacementPatch), "LateUpdatePatch"));
        }

        public static void RegisterModelReplacementException(Type bodyReplacement) { exceptions.Add(bodyReplacement); }

        /// <summary>
        /// Puts a replacement of the type on the player, in place of one of another type.
        /// </summary>
        public static void SetPlayerModelReplacement(PlayerControllerB player, Type type)
        {
            if (GetPlayerModelReplacement(player, out var current))
            {
                if (current.GetType() == type) return;
                RemovePlayerModelReplacement(player);
            }
            player.gameObject.AddComponent(type);
        }

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = player.GetComponent<BodyReplacementBase>();
            return modelReplacement != null;
        }

        public static void RemovePlayerModelReplacement(PlayerControllerB player)
        {
            if (!GetPlayerModelReplacement(player, out var current)) return;
            if (current.replacementModel != null) Destroy(current.replacementModel);
            Destroy(current);
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller { get; set; }
        public GameObject replacementModel;
        public AvatarUpdater avatar;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected abstract void AddModelScripts();

        /// <summary>
        /// On any failure the partial copy is destroyed and replacementModel and avatar stay null.
        /// </summary>
        void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            try
            {
                replacementModel = Instantiate(LoadAssetsAndReturnModel());
                replacementModel.transform.SetParent(transform, false);
                var offset = replacementModel.GetComponent<OffsetBuilder>();
                replacementModel.transform.localScale = offset.rootScale;
                replacementModel.transform.localPosition = offset.rootPositionOffset;
                avatar = new AvatarUpdater();
                AddModelScripts();
            }
            catch (Exception error)
            {
                Debug.LogError("ModelReplacementAPI could not create " + GetType().Name + ". " + error);
                if (replacementModel != null) Destroy(replacementModel);
                replacementModel = null;
                avatar = null;
            }
        }

        /// <summary>
        /// Moves the selected item to the replacement's right hand.
        /// </summary>
        public void UpdateItemTransform()
        {
            GrabbableObject item = controller.ItemSlots[controller.currentItemSlot];
            if (item == null || replacementModel == null) return;
            var hand = replacementModel.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.RightHand);
            if (hand != null) item.transform.SetPositionAndRotation(hand.position, hand.rotation);
        }
    }

    public class OffsetBuilder : MonoBehaviour
    {
        public Vector3 rootScale = Vector3.one;
        public Vector3 rootPositionOffset;
        public bool GenerateViewModel, RemoveHelmet, UseNoPostProcessing;
    }

    public class RotationOffset : MonoBehaviour
    {
        public Quaternion offset = Quaternion.identity;
    }
}

namespace ModelReplacement.Patches
{
    public class LocateHeldObjectsOnModelReplacementPatch
    {
        /// <summary>
        /// Runs after each item's LateUpdate: the selected item of a player who wears a replacement
        /// follows that replacement's hand.
        /// </summary>
        public static void LateUpdatePatch(ref GrabbableObject __instance)
        {
            if (__instance.playerHeldBy == null) return;
            if (__instance.playerHeldBy.ItemSlots[__instance.playerHeldBy.currentItemSlot] != __instance) return;
            if (ModelReplacementAPI.GetPlayerModelReplacement(__instance.playerHeldBy, out var replacement)) replacement.UpdateItemTransform();
        }
    }
}

namespace ModelReplacement.Monobehaviors
{
    /// <summary>
    /// Empty in this stub, while in ModelReplacementAPI it sets which renderers the local player
    /// sees in first and third person.
    /// </summary>
    public class ViewStateManager : MonoBehaviour
    {
    }

    /// <summary>
    /// Empty in this stub, while in ModelReplacementAPI it moves MoreCompany cosmetics onto the
    /// replacement body.
    /// </summary>
    public class MoreCompanyCosmeticManager : MonoBehaviour
    {
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    /// <summary>
    /// Only the bone map is kept here, while ModelReplacementAPI's AvatarUpdater also copies the
    /// game rig's bone poses onto the replacement every frame.
    /// </summary>
    public class AvatarUpdater
    {
        /// <summary>
        /// The game's player-rig bone names and the humanoid bones they drive.
        /// </summary>
        public static readonly Dictionary<string, HumanBodyBones> modelToAvatarBone = new Dictionary<string, HumanBodyBones>
        {
            { "spine", HumanBodyBones.Hips }, { "spine.001", HumanBodyBones.Spine }, { "spine.003", HumanBodyBones.Chest }, { "spine.004", HumanBodyBones.Head },
            { "shoulder.L", HumanBodyBones.LeftShoulder }, { "arm.L_upper", HumanBodyBones.LeftUpperArm }, { "arm.L_lower", HumanBodyBones.LeftLowerArm }, { "hand.L", HumanBodyBones.LeftHand },
            { "finger1.L", HumanBodyBones.LeftThumbProximal }, { "finger1.L.001", HumanBodyBones.LeftThumbIntermediate },
            { "finger2.L", HumanBodyBones.LeftIndexProximal }, { "finger2.L.001", HumanBodyBones.LeftIndexIntermediate },
            { "finger3.L", HumanBodyBones.LeftMiddleProximal }, { "finger3.L.001", HumanBodyBones.LeftMiddleIntermediate },
            { "finger4.L", HumanBodyBones.LeftRingProximal }, { "finger4.L.001", HumanBodyBones.LeftRingIntermediate },
            { "finger5.L", HumanBodyBones.LeftLittleProximal }, { "finger5.L.001", HumanBodyBones.LeftLittleIntermediate },
            { "shoulder.R", HumanBodyBones.RightShoulder }, { "arm.R_upper", HumanBodyBones.RightUpperArm }, { "arm.R_lower", HumanBodyBones.RightLowerArm }, { "hand.R", HumanBodyBones.RightHand },
            { "finger1.R", HumanBodyBones.RightThumbProximal }, { "finger1.R.001", HumanBodyBones.RightThumbIntermediate },
            { "finger2.R", HumanBodyBones.RightIndexProximal }, { "finger2.R.001", HumanBodyBones.RightIndexIntermediate },
            { "finger3.R", HumanBodyBones.RightMiddleProximal }, { "finger3.R.001", HumanBodyBones.RightMiddleIntermediate },
            { "finger4.R", HumanBodyBones.RightRingProximal }, { "finger4.R.001", HumanBodyBones.RightRingIntermediate },
            { "finger5.R", HumanBodyBones.RightLittleProximal }, { "finger5.R.001", HumanBodyBones.RightLittleIntermediate },
            { "thigh.L", HumanBodyBones.LeftUpperLeg }, { "shin.L", HumanBodyBones.LeftLowerLeg }, { "foot.L", HumanBodyBones.LeftFoot }, { "toe.L", HumanBodyBones.LeftToes },
            { "thigh.R", HumanBodyBones.RightUpperLeg }, { "shin.R", HumanBodyBones.RightLowerLeg }, { "foot.R", HumanBodyBones.RightFoot }, { "toe.R", HumanBodyBones.RightToes }
        };
    }
}
