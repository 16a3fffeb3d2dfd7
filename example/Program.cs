// The start: does the loader's part (creates the plugin and calls Load) and the player's (a city size,
// a new city, then the new game or a loaded save) on the stand-ins in stubs/, and prints the city.
// Usage: dotnet run --project example -- cityX cityY [load]   (the menu's size, border included)
using System;
using System.Linq;
using SoDEssentialShops;
using UnityEngine;

public static class Start {
    // A small fixed set of the game's building and business types.
    public static void FillPresets() {
        var buildings = HighlanderSingleton<CityBuildings>.Instance.buildingPresets;
        foreach (var (name, minimum, hardLimit, importance, addresses) in new[] {
            ("ChemicalPlant", 0, 1, 3, 0), ("CityHall", 1, 1, 10, 1), ("BrandyNetherland", 0, 1, 2, 0),
            ("Hotel", 0, 1, 4, 1), ("MixedIndustrial", 0, 2, 1, 2), ("AmericanDiner", 0, 2, 2, 1),
            ("EdenTower", 0, 2, 5, 8), ("Townhouse", 0, 8, 0, 2), ("ShantyTown", 0, 8, 0, 1) })
            buildings.Add(new BuildingPreset { name = name, minimum = minimum, hardLimit = hardLimit,
                featureImportance = importance, addresses = addresses, densityMinimum = BuildingPreset.Density.Medium,
                landValueMinimum = BuildingPreset.LandValue.Medium, landValueMaximum = BuildingPreset.LandValue.High });
        foreach (var (name, maxInstances) in new[] { ("Bar", 6), ("Bakery", 6), ("Launderette", 6), ("SyncClinic", 2),
            ("PawnShop", 2), ("BlackmarketTrader", 3), ("BlackmarketSyncClinic", 3), ("WeaponsDealer", 3) })
            Toolbox.Instance.allAddressPresets.Add(new AddressPreset { name = name, company = name,
                maxInstances = maxInstances, minimumLandValue = 0.25f, maximumLandValue = 0.75f, hardSizeLimits = true });
    }

    public static void Main(string[] args) {
        int x = args.Length > 0 ? int.Parse(args[0]) : 4, y = args.Length > 1 ? int.Parse(args[1]) : 4;
        new Plugin().Load();
        FillPresets();
        RestartSafeController.Instance.cityX = x;
        RestartSafeController.Instance.cityY = y;
        RestartSafeController.Instance.seed = $"{x}x{y}";
        CityData.Instance.citySize = new Vector2(x, y);
        CityConstructor.Instance.GenerateNewCity();
        if (args.Contains("load")) CityConstructor.Instance.LoadSaveGame();
        else CityConstructor.Instance.LoadCityStartNewGame();

        var city = HighlanderSingleton<CityBuildings>.Instance.buildingDirectory;
        Console.WriteLine($"City {x}x{y}: {city.Count} buildings");
        foreach (var b in city)
            Console.WriteLine($"  building {b.buildingID}: {b.preset.name}, " +
                string.Join(", ", b.addresses.Select(a => a.addressPreset?.name ?? "empty")));
        Console.WriteLine("Businesses placed: " + string.Join(", ", city.SelectMany(b => b.addresses)
            .GroupBy(a => a.addressPreset?.name ?? "empty").Select(g => $"{g.Count()} {g.Key}")));
    }
}
