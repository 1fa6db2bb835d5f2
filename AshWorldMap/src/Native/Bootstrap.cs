/*
 * Starts the world map mod on load, but only once HarmonyHome.Ensure returns true; any exception
 * during startup is written to the mod's log instead of being thrown.
 */
using System;
using System.Runtime.CompilerServices;
using AshForge.NativeKit;
using AshWorldMap;
using Dec;

namespace AshWorldMap.Native;

public class Bootstrap : Dec.Dec
{
    public override void PostLoad(Action<string> reporter)
    {
        try
        {
            if (HarmonyHome.Ensure("World Map", "ashworldmap.log"))
                Start();
        }
        catch (Exception ex)
        {
            HarmonyHome.Report("World Map", "ashworldmap.log", "could not start: " + ex);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Start()
    {
        WorldMapMod.ApplyAll("game mod loader");
    }
}
