/*
 * Each test runs the plugin end to end: Load writes a config file, resets the game singletons and
 * loads the plugin, and Generate builds a city of a given size. The tests then check the rewritten
 * config file, the captured console log, the placed buildings and addresses, and the preset fields
 * through the static helpers. The config path, the current directory, Console output and the
 * singletons are shared by every test, so tests must not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SoDEssentialShops;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test loads the plugin as the loader does, on a fresh game filled by the start's presets, and
// generates a city through the stand-in game so that the patches fire as the game fires them.
public class Jobs {
    /// <summary>
    /// Serves as both the Harmony id and the config file name, so unpatching and the config file
    /// always refer to the same plugin.
    /// </summary>
    const string Guid = "alnotra.sod.essentialshops";
    static readonly string Cfg = Path.Combine("BepInEx", "config", Guid + ".cfg");
    /// <summary>
    /// Replaced on every Load, so it holds only the output written since the most recent Load.
    /// </summary>
    StringWriter log = new();

    /// <summary>
    /// Runs once per test run, so every test uses one fresh temporary folder and the relative
    /// BepInEx path lands there; each Load overwrites the same file.
    /// </summary>
    static Jobs() => Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);

    void Load(string config = "") {
        // Removes patches left by an earlier Load, so a second Load in one test (J7, J8) does not
        // apply the patches twice.
        new Harmony(Guid).UnpatchAll(Guid);
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg)!);
        File.WriteAllText(Cfg, config);
        // Fresh singletons keep buildings and changed presets from leaking between tests;
        // FillPresets runs after them so each test starts from the same values that Presets()
        // snapshots.
        CityConstructor.Instance = new();
        CityData.Instance = new();
        RestartSafeController.Instance = new();
        Toolbox.Instance = new();
        HighlanderSingleton<CityBuildings>.Instance = new();
        Start.FillPresets();
        // Redirected before Plugin.Load so that the load message is captured.
        Console.SetOut(log = new StringWriter());
        new Plugin().Load();
    }

    /// <summary>
    /// Sets the size on both RestartSafeController and CityData before generating; J2 shows 7 by 6
    /// logged as 20 playable tiles.
    /// </summary>
    static void Generate(int x, int y) {
        RestartSafeController.Instance.cityX = x;
        RestartSafeController.Instance.cityY = y;
        CityData.Instance.citySize = new Vector2(x, y);
        CityConstructor.Instance.GenerateNewCity();
    }

    static System.Collections.Generic.List<NewBuilding> City => HighlanderSingleton<CityBuildings>.Instance.buildingDirectory;
    static string[] Buildings => City.Select(b => b.preset.name).ToArray();
    /// <summary>
    /// A null preset becomes an empty string rather than being dropped, so indexes stay in address
    /// order for the spacing check in J4.
    /// </summary>
    static string[] Shops => City.SelectMany(b => b.addresses).Select(a => a.addressPreset?.name ?? "").ToArray();
    /// <summary>
    /// First throws when no preset has the name, which fails the test rather than returning null.
    /// </summary>
    static AddressPreset Shop(string name) => Toolbox.Instance.allAddressPresets.First(p => p.name == name);
    static BuildingPreset Building(string name) => HighlanderSingleton<CityBuildings>.Instance.buildingPresets.First(b => b.name == name);

    /// <summary>
    /// Snapshots every field the patches change, so equal strings before and after prove that each
    /// preset was put back.
    /// </summary>
    static string Presets() => string.Join("; ", Toolbox.Instance.allAddressPresets.Select(p =>
            $"{p.name} {p.important} {p.forcePick} {p.hardSizeLimits} {p.minimumLandValue} {p.maximumLandValue} {p.maxInstances}")
        .Concat(HighlanderSingleton<CityBuildings>.Instance.buildingPresets.Select(b =>
            $"{b.name} {b.minimum} {b.hardLimit} {b.featureImportance} {b.densityMinimum} {b.densityMaximum} " +
            $"{b.landValueMinimum} {b.landValueMaximum} {b.allowedInAllDistricts}")));

    [Fact]
    public void J1_LoadMovesTheEarlierDefaultKeepsFileValuesAndAppliesThePatches() {
        // The file holds an older ShopTypes list; the plugin appends the two newer black market
        // entries, keeps MinimumPerCity 2 and adds the missing SwapOut line.
        Load("[General]\nShopTypes = SyncClinic,PawnShop,BlackmarketTrader:1\nMinimumPerCity = 2\n");
        var file = File.ReadAllText(Cfg);
        Assert.Contains("ShopTypes = SyncClinic,PawnShop,BlackmarketTrader:1,BlackmarketSyncClinic:1,WeaponsDealer:1", file);
        Assert.Contains("MinimumPerCity = 2", file);
        Assert.Contains("SwapOut = Townhouse,ShantyTown", file);
        Assert.Contains("Essential Shops 1.1.6 loaded", log.ToString());
        Generate(4, 4);
        Assert.Contains("WeaponsDealer", Shops);
        Assert.Contains("EdenTower", Buildings);
    }

    [Fact]
    public void J2_ListedShopsAreArmedWithTheSizeQuotaOrTheirCount() {
        // "PawnShop:x" has no usable count and falls back to the size quota, 3 at 7 by 6; "Nope"
        // matches no preset, giving 2 of 3 types found.
        Load("[General]\nShopTypes = SyncClinic:40,PawnShop:x,Nope\nSpreadAddresses = 0\n");
        Generate(7, 6);
        Assert.Contains("City size: 20 playable tiles", log.ToString());
        Assert.Matches("making sure it gets .*(40 SyncClinic.*3 PawnShop|3 PawnShop.*40 SyncClinic).* \\(2 of 3 shop types found\\)", log.ToString());
        Assert.Equal(3, Shop("PawnShop").maxInstances);
        var clinic = Shop("SyncClinic");
        // An armed shop is forced, has hard size limits off and accepts any land value from 0 to
        // 1.
        Assert.Equal((true, false, 0f, 1f, 40),
            (clinic.forcePick, clinic.hardSizeLimits, clinic.minimumLandValue, clinic.maximumLandValue, clinic.maxInstances));
    }

    [Fact]
    public void J3_EveryBlackMarketTypeIsCappedAndTheCapsArePutBack() {
        // The cap of 1 overrides the requested 5 and applies to all three black market types;
        // after a new game starts each goes back to 3.
        Load("[General]\nShopTypes = BlackmarketTrader:5\nMaxBlackMarketsOfEachType = 1\n");
        Generate(7, 6);
        Assert.Contains("making sure it gets 1 BlackmarketTrader", log.ToString());
        foreach (var name in new[] { "BlackmarketTrader", "BlackmarketSyncClinic", "WeaponsDealer" }) {
            Assert.Equal(1, Shops.Count(s => s == name));
            Assert.Equal(1, Shop(name).maxInstances);
        }
        CityConstructor.Instance.LoadCityStartNewGame();
        Assert.All(new[] { "BlackmarketTrader", "BlackmarketSyncClinic", "WeaponsDealer" }, n => Assert.Equal(3, Shop(n).maxInstances));
    }

    [Fact]
    public void J4_PlacedShopsAreCountedAndAMetQuotaPutsThePresetBackNotBelowTheCount() {
        Load("[General]\nShopTypes = SyncClinic\nSpreadAddresses = 0\n");
        Generate(7, 6);
        Assert.Contains("Placed SyncClinic 3 of 3", log.ToString());
        Assert.Equal(new[] { "SyncClinic", "SyncClinic", "SyncClinic" }, Shops.Take(3));
        var clinic = Shop("SyncClinic");
        // Once 3 of 3 are placed the type is no longer forced or important, and maxInstances stays
        // at the count of 3.
        Assert.False(clinic.forcePick || clinic.important);
        Assert.Equal(3, clinic.maxInstances);
    }

    [Fact]
    public void J4_ATypeAtTheMinimumWaitsForTheOthersThenIsForcedAgain() {
        Load("[General]\nShopTypes = SyncClinic:3,PawnShop:3\nMinimumPerCity = 2\nSpreadAddresses = 0\n");
        Generate(7, 6);
        // With a minimum of 2, SyncClinic places two and waits, PawnShop catches up to two, and
        // then both are forced again in turn.
        Assert.Equal(new[] { "SyncClinic", "SyncClinic", "PawnShop", "PawnShop", "SyncClinic", "PawnShop" }, Shops.Take(6));
        Assert.Contains("SyncClinic waits until every type has 2", log.ToString());
    }

    [Fact]
    public void J4_SpreadAddressesPausesATypeForThatManyAddresses() {
        Load("[General]\nShopTypes = PawnShop:2\nSpreadAddresses = 2\n");
        Generate(7, 6);
        var shops = Shops.ToList();
        // Spreading by 2 leaves two other addresses between the two PawnShops, so their indexes
        // differ by 3.
        Assert.Equal(3, shops.LastIndexOf("PawnShop") - shops.IndexOf("PawnShop"));
    }

    [Fact]
    public void J5_StartOrLoadPutsEveryPresetBackAndWarnsForUnmetQuotas() {
        Load("[General]\nShopTypes = SyncClinic:3,PawnShop:5\n[Buildings]\nRequiredInEveryCity = CityHall:2\n");
        var before = Presets();
        Generate(4, 4);
        Assert.NotEqual(before, Presets());
        CityConstructor.Instance.LoadCityStartNewGame();
        Assert.Equal(before, Presets());
        // A 4 by 4 city fits only 1 of 5 PawnShops, and both the new-game path and the save-load
        // path warn about it.
        Assert.Contains("Only 1 of 5 PawnShop placed before the new game started", log.ToString());
        Generate(4, 4);
        CityConstructor.Instance.LoadSaveGame();
        Assert.Equal(before, Presets());
        Assert.Contains("Only 1 of 5 PawnShop placed before the city finished", log.ToString());
    }

    [Fact]
    public void J6_RequiredBuildingsAreRaisedLoosenedAndPutBack() {
        Load("[General]\nOneMorePerTiles = 0\n[Buildings]\nRequiredInEveryCity = CityHall:2,Townhouse\n");
        var before = Presets();
        Generate(7, 6);
        // The log lists the game's building types in alphabetical order.
        Assert.Contains("Building types in the game: AmericanDiner, BrandyNetherland, ChemicalPlant, CityHall", log.ToString());
        Assert.Equal(2, Buildings.Count(b => b == "CityHall"));
        // With OneMorePerTiles 0 the two required CityHalls come first, before the Hotel and the
        // Townhouse.
        Assert.Equal(new[] { "CityHall", "CityHall", "Hotel", "Townhouse" }, Buildings.Take(4));
        var hall = Building("CityHall");
        Assert.Equal((2, 2, 12), (hall.minimum, hall.hardLimit, hall.featureImportance));
        Assert.Equal((BuildingPreset.Density.Low, BuildingPreset.Density.High, BuildingPreset.LandValue.Low, BuildingPreset.LandValue.High, true),
            (hall.densityMinimum, hall.densityMaximum, hall.landValueMinimum, hall.landValueMaximum, hall.allowedInAllDistricts));
        CityConstructor.Instance.LoadCityStartNewGame();
        Assert.Equal(before, Presets());
    }

    [Fact]
    public void J7_ASmallCityKeepsTheLimitsWithAHotelAndIsPutBackAfterwards() {
        Load();
        var before = Presets();
        Generate(4, 4);
        // With default settings a 4 by 4 city has no ChemicalPlant and exactly one Hotel.
        Assert.DoesNotContain("ChemicalPlant", Buildings);
        Assert.Single(Buildings, "Hotel");
        CityConstructor.Instance.LoadCityStartNewGame();
        Assert.Equal(before, Presets());
        Load("[Buildings]\nAlwaysHotel = false\n");
        Generate(4, 4);
        Assert.DoesNotContain("Hotel", Buildings);
    }

    [Fact]
    public void J8_ASmallCityPausesIsCheckedAndGoesOn() {
        Load("[Buildings]\nSmallCityMustHave = EdenTower,AmericanDiner,Bank\n");
        Generate(4, 4);
        // The city is checked at the pause, Bank is reported missing, the hold is released and
        // generation goes on to place shops.
        Assert.Contains("City check (paused): 1 Hotel, 1 CityHall, 1 AmericanDiner, 1 EdenTower -> missing Bank", log.ToString());
        Assert.False(CityConstructor.Instance.useCityConstructionHold);
        Assert.NotEmpty(Shops);
    }

    [Fact]
    public void J8_NoCheckInTheEditorInALargeCityOrWithNothingListed() {
        Load();
        // Set after Load, because Load replaces CityConstructor.
        CityConstructor.Instance.usingCityEditor = true;
        Generate(4, 4);
        Assert.Contains("city editor in use, no check", log.ToString());
        Load();
        Generate(5, 4);
        Load("[Buildings]\nSmallCityMustHave = \n");
        Generate(4, 4);
        // log holds only the output of the last Load, so these checks cover the empty
        // SmallCityMustHave list.
        Assert.DoesNotContain("City check (", log.ToString());
        Assert.DoesNotContain("will pause", log.ToString());
    }

    [Fact]
    public void J9_AMissingEdenTowerIsSwappedInOnTheSameTileWithTheSameId() {
        // Limits of 0 keep EdenTower out until the pause, so a swap is needed.
        Load("[Buildings]\nSwapInEdenTower = true\nSmallCityLimits = EdenTower:0,ChemicalPlant:0,BrandyNetherland:0,AmericanDiner:0\n");
        Generate(4, 4);
        // Placed before the pause: Hotel, CityHall, MixedIndustrial, Townhouse (building 4).
        Assert.Contains("swapped Townhouse for EdenTower (building 4)", log.ToString());
        var eden = City.Single(b => b.preset.name == "EdenTower");
        Assert.Equal(4, eden.buildingID);
        // The new tower keeps building id 4 and is parented to the same tile, and it carries 8
        // addresses.
        Assert.Same(eden.cityTile.transform, eden.transform.parent);
        Assert.DoesNotContain("Townhouse", Buildings);
        Assert.Equal(8, eden.addresses.Count);
    }

    [Fact]
    public void J9_WithNoSwapOutBuildingTheCityStaysAsItWas() {
        // Only ShantyTown may be swapped out and none was placed, so the four buildings stay as
        // generated.
        Load("[Buildings]\nSwapInEdenTower = true\nSwapOut = ShantyTown\nSmallCityLimits = EdenTower:0,ChemicalPlant:0\n");
        Generate(4, 4);
        Assert.Contains("nothing to swap out", log.ToString());
        Assert.Equal(new[] { "Hotel", "CityHall", "BrandyNetherland", "MixedIndustrial" }, Buildings);
    }
}
