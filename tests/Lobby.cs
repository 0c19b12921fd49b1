using System;
using System.IO;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

// The plug-in's statics and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the example's host afresh, as a new game session would: earlier objects and hooks are
/// gone, SteamID64 is written in the config, and the console is captured.
/// </summary>
static class Lobby
{
    internal static StringWriter Log;

    internal static PlayerControllerB[] Start(string steamId, params ulong[] steamIds)
    {
        foreach (var transform in UnityEngine.Object.FindObjectsOfType<UnityEngine.Transform>(true))
            if (transform != null) UnityEngine.Object.Destroy(transform.gameObject);
        new Harmony("tests").UnpatchAll("meow.ModelReplacementAPI");
        new Harmony("tests").UnpatchAll("FenmeRix.OblaRix.PlayerDetection");
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/FenmeRix.OblaRix.cfg", "[Assignment]\nSteamID64 = " + steamId + "\n");
        Log = new StringWriter();
        Console.SetOut(Log);
        return Host.Start(steamIds);
    }

    internal static int Count(string text) => Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;
}
