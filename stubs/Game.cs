// Stand-in for the game: the city constructor, the city's data, the presets, buildings and addresses,
// with the members the plugin reads and writes. Its build is kept plain: one building a playable tile,
// a hold at the end of the CityBuilding state if one was asked for, then each building's addresses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HighlanderSingleton<T> where T : new() {
    public static T Instance { get; set; } = new();
}

public class CityData {
    public static CityData Instance { get; set; } = new();
    public Vector2 citySize;
}

// The menu's choice, kept across a restart.
public class RestartSafeController {
    public static RestartSafeController Instance { get; set; } = new();
    public int cityX, cityY;
    public string seed = "";
}

public class Toolbox {
    public static Toolbox Instance { get; set; } = new();
    public Il2CppSystem.Collections.Generic.List<AddressPreset> allAddressPresets = new();
}

public class AddressPreset : UnityEngine.Object {
    // Set for a business.
    public object? company;
    public bool important, forcePick, hardSizeLimits;
    public float minimumLandValue, maximumLandValue = 1f;
    public int maxInstances;
}

public class BuildingPreset : UnityEngine.Object {
    public enum Density { Low, Medium, High }
    public enum LandValue { Low, Medium, High }
    public int minimum, hardLimit, featureImportance;
    public Density densityMinimum, densityMaximum;
    public LandValue landValueMinimum, landValueMaximum;
    public bool allowedInAllDistricts;
    // The stand-in's own: how many addresses a building of this type gets.
    public int addresses;
}

public class CityBuildings : HighlanderSingleton<CityBuildings> {
    public Il2CppSystem.Collections.Generic.List<BuildingPreset> buildingPresets = new();
    public Il2CppSystem.Collections.Generic.List<NewBuilding> buildingDirectory = new();
    public GameObject buildingPrefab = new() { name = "Building" };
    public CityBuildings() => buildingPrefab.AddComponent<NewBuilding>();
}

public class CityTile : MonoBehaviour {
    public CityTile(IntPtr pointer) : base(pointer) { }
}

public class NewBuilding : MonoBehaviour {
    public NewBuilding(IntPtr pointer) : base(pointer) { }
    public BuildingPreset preset = null!;
    public CityTile cityTile = null!;
    public int buildingID;
    public readonly List<NewAddress> addresses = new();

    public void Setup(CityTile tile, BuildingPreset preset, bool fromSave, int id) {
        cityTile = tile;
        this.preset = preset;
        buildingID = id;
        HighlanderSingleton<CityBuildings>.Instance.buildingDirectory.Add(this);
    }

    public void RemoveBuilding() => HighlanderSingleton<CityBuildings>.Instance.buildingDirectory.Remove(this);
}

public class NewFloor {
    public int floor;
}

public class NewAddress : UnityEngine.Object {
    // The business next in turn; each city starts from the first.
    internal static int turn;
    public AddressPreset? addressPreset;
    public NewFloor? floor;

    // A forced preset still under its maximum first, else the next business in turn under its maximum.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignPurpose() {
        var all = Toolbox.Instance.allAddressPresets;
        int placed(AddressPreset p) =>
            HighlanderSingleton<CityBuildings>.Instance.buildingDirectory.Sum(b => b.addresses.Count(a => a.addressPreset == p));
        addressPreset = all.FirstOrDefault(p => p.forcePick && placed(p) < p.maxInstances);
        var businesses = all.Where(p => p.company != null).ToList();
        for (int i = 0; addressPreset == null && i < businesses.Count; i++) {
            var p = businesses[turn++ % businesses.Count];
            if (placed(p) < p.maxInstances) addressPreset = p;
        }
    }
}

public class CityConstructor {
    public enum LoadState { Generating, CityBuilding, Addresses }
    public static CityConstructor Instance { get; set; } = new();
    public LoadState loadState;
    public bool useCityConstructionHold, stateComplete;
    // The stand-in's own: set while the city editor is in use.
    public bool usingCityEditor;
    LoadState? holdAt;

    public bool IsUsingCityEditor() => usingCityEditor;
    public void StopCityConstructionAtEndOfLoadState(LoadState state) => holdAt = state;
    public void ClearCityConstructionHoldStatus() {
        useCityConstructionHold = false;
        holdAt = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewCity() {
        var city = HighlanderSingleton<CityBuildings>.Instance;
        city.buildingDirectory.Clear();
        NewAddress.turn = 0;
        loadState = LoadState.CityBuilding;
        stateComplete = false;
        var size = CityData.Instance.citySize;
        int tiles = (int)(Math.Max(0f, size.x - 2f) * Math.Max(0f, size.y - 2f));
        var count = city.buildingPresets.ToDictionary(p => p, p => 0);
        bool lay(BuildingPreset p) {
            if (city.buildingDirectory.Count >= tiles || count[p] >= p.hardLimit) return false;
            count[p]++;
            var tile = new GameObject { name = "Tile" }.AddComponent<CityTile>();
            var go = UnityEngine.Object.Instantiate(city.buildingPrefab, tile.transform);
            go.GetComponent<NewBuilding>().Setup(tile, p, false, city.buildingDirectory.Count + 1);
            return true;
        }
        // Each preset's minimum, the most important first, then the rest in list order.
        foreach (var p in city.buildingPresets.OrderByDescending(p => p.featureImportance))
            while (count[p] < p.minimum && lay(p)) { }
        for (bool more = true; more;) {
            more = false;
            foreach (var p in city.buildingPresets) more |= lay(p);
        }
        stateComplete = true;
        if (holdAt == LoadState.CityBuilding) {
            useCityConstructionHold = true;
            while (useCityConstructionHold) MonoBehaviour.RunFrame();
        }
        loadState = LoadState.Addresses;
        foreach (var b in city.buildingDirectory)
            for (int i = 0; i < b.preset.addresses; i++) {
                var address = new NewAddress { name = $"{b.preset.name} {b.buildingID}.{i + 1}", floor = new NewFloor { floor = i } };
                b.addresses.Add(address);
                address.AssignPurpose();
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCityStartNewGame() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSaveGame() { }
}
