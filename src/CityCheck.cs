using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoDEssentialShops;

/// <summary>
/// Pauses the build of a small city after its buildings are placed, checks
/// that the listed shops are there, then lets the build go on.
/// </summary>
public class CityCheck : MonoBehaviour
{
    private static bool pending;
    private static float since;
    /// <summary>
    /// Set to a state no real build has, so the first state seen is always logged.
    /// </summary>
    private CityConstructor.LoadState last = (CityConstructor.LoadState)(-1);

    public CityCheck(System.IntPtr ptr) : base(ptr) { }

    // Arms the check for a new city, if it is small enough.
    internal static void Arm()
    {
        // Cleared first, so a city that is skipped never runs a check left from the last one.
        pending = false;
        var cc = CityConstructor.Instance;
        if (cc == null || string.IsNullOrWhiteSpace(Plugin.SmallCityMustHave.Value)) return;
        if (cc.IsUsingCityEditor()) { Plugin.L.LogInfo("City check: city editor in use, no check"); return; }
        var tiles = CitySize.Tiles();
        // Zero or less means the size could not be read; such a city is skipped like a large one.
        if (tiles <= 0 || tiles > Plugin.SmallCityTiles.Value) return;

        // Pause the build once the buildings have been laid.
        cc.StopCityConstructionAtEndOfLoadState(CityConstructor.LoadState.CityBuilding);
        // Only set once the stop is requested; Update waits on this flag.
        pending = true;
        since = Time.unscaledTime;
        string seed = "?";
        try { seed = RestartSafeController.Instance?.seed ?? "?"; } catch { }
        Plugin.L.LogInfo($"City check: will pause after the buildings (seed {seed})");
    }

    // Replaces the first listed building found in the city with an EdenTower on the same tile.
    private static void SwapInEden(Il2CppSystem.Collections.Generic.List<NewBuilding> dir)
    {
        try
        {
            BuildingPreset? eden = null;
            var presets = HighlanderSingleton<CityBuildings>.Instance.buildingPresets;
            for (int i = 0; i < presets.Count; i++)
                if (presets[i]?.name == "EdenTower") { eden = presets[i]; break; }
            if (eden == null) { Plugin.L.LogInfo("City check: no EdenTower preset found, no swap"); return; }

            // Names are tried in listed order; the first with any building in the city is the one
            // removed.
            var wanted = Plugin.SwapOut.Value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            NewBuilding? victim = null;
            foreach (var name in wanted)
            {
                for (int i = 0; i < dir.Count && victim == null; i++)
                    if (dir[i]?.preset?.name == name) victim = dir[i];
                if (victim != null) break;
            }
            if (victim == null) { Plugin.L.LogInfo("City check: nothing to swap out"); return; }

            // Remove it, then build the EdenTower on the same tile.
            var tile = victim.cityTile;
            var id = victim.buildingID;
            var oldName = victim.preset.name;
            // The tile and id are read before removal so the new building takes the same place and
            // number.
            victim.RemoveBuilding();
            var go = GameObject.Instantiate(HighlanderSingleton<CityBuildings>.Instance.buildingPrefab, tile.transform);
            go.GetComponent<NewBuilding>().Setup(tile, eden, false, id);
            Plugin.L.LogInfo($"City check: swapped {oldName} for EdenTower (building {id})");
        }
        catch (System.Exception e) { Plugin.L.LogWarning("City check: swap failed, city unchanged: " + e); }
    }

    private void Update()
    {
        if (!pending) return;
        try
        {
            var cc = CityConstructor.Instance;
            if (cc == null) return;

            if (cc.loadState != last)
            {
                last = cc.loadState;
                Plugin.L.LogDebug($"City check: state {last}, hold {cc.useCityConstructionHold}, complete {cc.stateComplete}");
            }
            // The build has laid its buildings and is paused.
            bool paused = cc.useCityConstructionHold && cc.loadState == CityConstructor.LoadState.CityBuilding && cc.stateComplete;
            // Past the pause already: check the city anyway.
            bool past = cc.loadState > CityConstructor.LoadState.CityBuilding;
            // Waits up to 600 seconds of unscaled time, so a hold that never comes still gets
            // checked and released.
            if (!paused && !past && Time.unscaledTime - since < 600f) return;

            // Now it is safe to read the city, then let the build go on.
            var got = new Dictionary<string, int>();
            var dir = HighlanderSingleton<CityBuildings>.Instance?.buildingDirectory;
            for (int i = 0; dir != null && i < dir.Count; i++)
            {
                var nm = dir[i]?.preset?.name ?? "?";
                // The border does not count as a shop.
                if (nm.StartsWith("Boundary")) continue;
                // Counts each preset name; a building with no preset is counted under "?".
                got[nm] = got.TryGetValue(nm, out var c) ? c + 1 : 1;
            }

            // The listed shops that are not in the city.
            var missing = Plugin.SmallCityMustHave.Value
                .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
                .Where(x => !got.ContainsKey(x)).ToList();
            Plugin.L.LogInfo($"City check ({(paused ? "paused" : past ? "already past the pause" : "timed out")}): "
                + string.Join(", ", got.Select(kv => kv.Value + " " + kv.Key))
                + (missing.Count == 0 ? " -> OK" : " -> missing " + string.Join(", ", missing)));

            // Only swaps while paused; once past the pause the city is only logged.
            if (paused && missing.Contains("EdenTower") && Plugin.SwapIn.Value)
                SwapInEden(dir!);

            // Cleared before the hold is released, so the check runs only once per city.
            pending = false;
            cc.ClearCityConstructionHoldStatus();
        }
        catch (System.Exception e)
        {
            // Cleared even on failure, so a check that throws is not retried each frame.
            pending = false;
            Plugin.L.LogWarning("City check failed, continuing: " + e.Message);
            // Never strand the build: release the hold no matter what.
            try { CityConstructor.Instance.ClearCityConstructionHoldStatus(); } catch { }
        }
    }
}
