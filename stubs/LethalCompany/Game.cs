// Stand-in for the game's own assembly (Assembly-CSharp): the players, items, lobby and network
// manager with the fields that OblaRix and the ModelReplacementAPI stand-in read. The game's own
// frame logic is not rebuilt, so the LateUpdate bodies do nothing.
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerSteamId;
        public string playerUsername;
        public bool disconnectedMidGame, isPlayerControlled;
        public int currentSuitID;
        public SkinnedMeshRenderer thisPlayerModel;
        public GrabbableObject[] ItemSlots;
        public int currentItemSlot;
        public GrabbableObject ItemOnlySlot;

        void LateUpdate() { }
    }
}

public class GrabbableObject : MonoBehaviour
{
    public PlayerControllerB playerHeldBy;

    public virtual void LateUpdate() { }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public UnlockablesList unlockablesList;

    void Awake() { Instance = this; }
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() { Instance = this; }
}
