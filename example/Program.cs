// Plays BepInEx and the game for OblaRix: loads the plug-ins as BepInEx would, then runs a lobby of
// one player per Steam64 ID given, frame by frame for about two seconds, as the game would.
using System;
using System.Linq;
using GalteVik;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

var players = Host.Start(args.Select(ulong.Parse).ToArray());
Host.Run(2f);
foreach (var player in players)
    Console.WriteLine(player.playerUsername + " " + player.playerSteamId + " " + (ModelReplacementAPI.GetPlayerModelReplacement(player, out var replacement) ? replacement.GetType().Name : "none"));

public static class Host
{
    /// <summary>
    /// As BepInEx, one manager object gets ModelReplacementAPI and then OblaRix. As the game, a lobby
    /// with one suit and a controlled player per ID, the first of them local.
    /// </summary>
    public static PlayerControllerB[] Start(params ulong[] steamIds)
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<ModelReplacementAPI>();
        manager.AddComponent<OblaRixPlugin>();
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        round.unlockablesList = new UnlockablesList();
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit" });
        var material = new Material(Shader.Find("HDRP/Lit")) { name = "Scavenger suit" };
        material.SetTexture("_BaseColorMap", Texture2D.whiteTexture);
        var players = steamIds.Select((steamId, index) =>
        {
            var player = new GameObject("Player" + (index + 1)).AddComponent<PlayerControllerB>();
            player.playerUsername = player.name;
            player.playerSteamId = steamId;
            player.isPlayerControlled = true;
            player.currentSuitID = 0;
            player.ItemSlots = new GrabbableObject[4];
            player.thisPlayerModel = new GameObject("ScavengerModel").AddComponent<SkinnedMeshRenderer>();
            player.thisPlayerModel.transform.SetParent(player.transform, false);
            player.thisPlayerModel.sharedMaterial = material;
            return player;
        }).ToArray();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = players.FirstOrDefault();
        return players;
    }

    public static void Run(float seconds)
    {
        for (float time = 0f; time < seconds; time += 1f / 60f) Time.RunFrame(1f / 60f);
    }
}
