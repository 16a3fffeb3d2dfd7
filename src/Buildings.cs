using System;
using System.Collections.Generic;
using System.Linq;

namespace SoDEssentialShops;

/// <summary>Raises the settings of the buildings a new city must have, and puts them back.</summary>
internal static class Buildings
{
    // The buildings that were raised, by name.
    private static readonly Dictionary<string, (BuildingPreset b, int archetype, int feature)> raised = new();

    // Each raised building's settings before raising, so they can be put back.
    private static readonly List<(BuildingPreset b, int minimum, int importance, int hardLimit)> changed = new();

    // The settings that stop a building being placed, kept so they can be relaxed
    // and put back afterwards:
    //   district: whether it may be built in every district
    //   limits:   the density and land value it may be built in
    private static readonly List<(BuildingPreset b, bool allDistricts)> looseDistricts = new();
    /// <summary>
    /// The lists are filled together, so both always hold the same buildings in the same order.
    /// </summary>
    private static readonly List<(BuildingPreset b, BuildingPreset.Density densityMin, BuildingPreset.Density densityMax,
        BuildingPreset.LandValue valueMin, BuildingPreset.LandValue valueMax)> looseLimits = new();

    // Raises the buildings every new city must have (RequiredInEveryCity, and a hotel with
    // AlwaysHotel) and, in a small city, lowers the SmallCityLimits types to their counts.
    internal static void Arm()
    {
        var presets = HighlanderSingleton<CityBuildings>.Instance?.buildingPresets;
        if (presets == null || presets.Count == 0) return;
        Plugin.L.LogInfo("Building types in the game: " + string.Join(", ", presets.Select(b => b.name).OrderBy(n => n)));
        // A name with no usable count wants one.
        var wanted = Forcing.Counts(Plugin.RequiredBuildings.Value).ToDictionary(kv => kv.Key, kv => Math.Max(1, kv.Value));
        if (Plugin.AlwaysHotel.Value && !wanted.ContainsKey("Hotel")) wanted["Hotel"] = 1;
        var limits = Forcing.Counts(Plugin.OptionalInSmallCities.Value);
        int tiles = CitySize.Tiles();
        bool small = tiles > 0 && tiles <= Plugin.SmallCityTiles.Value;
        if (small)
            foreach (var b in presets)
            {
                if (!limits.TryGetValue(b.name, out int max)) continue;
                changed.Add((b, b.minimum, b.featureImportance, b.hardLimit));
                if (b.hardLimit > max) b.hardLimit = max;
                if (b.minimum > max) b.minimum = max;
            }
        int top = presets.Max(b => b.featureImportance);
        var optional = new HashSet<string>(limits.Keys);
        // After the limits, so that AlwaysHotel wins over Hotel:0.
        foreach (var b in presets)
            Change(b, wanted, optional, small, top);
    }

    /// <summary>
    /// Does nothing for a building not in wanted; calling it twice for one building records its
    /// settings twice, and Restore puts back the first record last.
    /// </summary>
    private static void Change(BuildingPreset b, Dictionary<string, int> wanted, HashSet<string> optional, bool small, int top)
    {
        if (!wanted.TryGetValue(b.name, out int min)) return;
        // Remember the settings before changing them.
        changed.Add((b, b.minimum, b.featureImportance, b.hardLimit));
        // Raise the minimum and the hard limit to the wanted count.
        if (b.minimum < min) b.minimum = min;
        if (b.hardLimit < min) b.hardLimit = min;
        // Puts EdenTower above CityHall and both above the other listed buildings; with top 10
        // that is 13, 12 and 11.
        b.featureImportance = b.name == "EdenTower" ? top + 3 : (b.name == "CityHall" ? top + 2 : top + 1);
        raised[b.name] = (b, 0, 0);
        // Loosen where it may be built, once per building.
        if (!looseLimits.Any(l => l.b.Pointer == b.Pointer))
        {
            // Keyed on the native pointer, so a second call for the same preset keeps the first,
            // unloosened settings.
            looseLimits.Add((b, b.densityMinimum, b.densityMaximum, b.landValueMinimum, b.landValueMaximum));
            looseDistricts.Add((b, b.allowedInAllDistricts));
            // The widest range any enum allows, whatever its values are.
            var densities = (BuildingPreset.Density[])Enum.GetValues(typeof(BuildingPreset.Density));
            var values = (BuildingPreset.LandValue[])Enum.GetValues(typeof(BuildingPreset.LandValue));
            b.densityMinimum = densities.Min();
            b.densityMaximum = densities.Max();
            b.landValueMinimum = values.Min();
            b.landValueMaximum = values.Max();
            b.allowedInAllDistricts = true;
        }
        Plugin.L.LogInfo($"New city: at least {min} {b.name}, placed first");
    }

    // Puts back the importance of every changed building, and the settings
    // that stopped them being placed.
    internal static void Restore()
    {
        // Each setting is put back inside its own try, so one failing building does not stop the
        // rest being restored.
        foreach (var l in looseLimits)
            try { l.b.densityMinimum = l.densityMin; l.b.densityMaximum = l.densityMax; l.b.landValueMinimum = l.valueMin; l.b.landValueMaximum = l.valueMax; } catch { }
        looseLimits.Clear();
        foreach (var l in looseDistricts)
            try { l.b.allowedInAllDistricts = l.allDistricts; } catch { }
        looseDistricts.Clear();
        // Last to first, so a building recorded twice gets its first record back last.
        for (int i = changed.Count - 1; i >= 0; i--)
            try
            {
                var c = changed[i];
                c.b.minimum = c.minimum;
                c.b.featureImportance = c.importance;
                c.b.hardLimit = c.hardLimit;
            }
            catch { }
        changed.Clear();
        // Cleared with the others so the next city starts from an empty record.
        raised.Clear();
    }
}
