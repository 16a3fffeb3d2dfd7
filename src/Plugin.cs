/*
 * Plugin entry point for BepInEx's IL2CPP loader. Load binds every setting into a static field
 * that the rest of the mod reads: Forcing reads ShopTypes, MinimumPerCity, OneMorePerTiles,
 * SpreadAddresses and MaxBlackMarkets while a city is generated. It then adds the CityCheck
 * component and applies the four Harmony patches. Generation arms the forcing, and each address
 * that gets a purpose updates the counts. Loading a save or starting the new game disarms it and
 * restores the presets.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDEssentialShops {
    [BepInPlugin("alnotra.sod.essentialshops", "Essential Shops", VER)]
    public sealed class Plugin : BasePlugin {
        public const string VER = "1.1.6";
        /// <summary>
        /// These fields hold null until Load assigns them, so nothing may read them before the
        /// plugin has loaded.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource L = null!;
        internal static ConfigEntry<string> Shops = null!;
        /// <summary>
        /// Forcing.Quota takes Math.Max(1, MinimumPerCity) plus tiles / OneMorePerTiles. For
        /// example, 1 + 20 / 8 = 1 + 2 = 3 for a 5x4 city, and a MinimumPerCity of 0 still counts
        /// as 1.
        /// </summary>
        internal static ConfigEntry<int> MinimumPerCity = null!, OneMorePerTiles = null!, SpreadAddresses = null!;
        /// <summary>
        /// A value of 0 or less makes CapBlackMarkets return without capping. Otherwise it also
        /// lowers a listed black market type's quota to this value.
        /// </summary>
        internal static ConfigEntry<int> MaxBlackMarkets = null!;
        internal static ConfigEntry<string> RequiredBuildings = null!, OptionalInSmallCities = null!;
        internal static ConfigEntry<int> SmallCityTiles = null!;
        internal static ConfigEntry<string> SmallCityMustHave = null!;
        internal static ConfigEntry<bool> SwapIn = null!, AlwaysHotel = null!;
        internal static ConfigEntry<string> SwapOut = null!;
        public override void Load() {
            L = Log;
            // Forcing.Counts parses this value. "PawnShop" or "PawnShop:x" gives 0, which means
            // the size-based quota, while "PawnShop:2" gives exactly 2. Entries with empty names
            // are skipped.
            Shops = Config.Bind("General", "ShopTypes",
                "SyncClinic,PawnShop,BlackmarketTrader:1,BlackmarketSyncClinic:1,WeaponsDealer:1",
                "Shop types every newly generated city gets. Internal names, comma separated. Name alone = the " +
                "size-based number below; Name:count = exactly that many at least (one of each black market type is " +
                "enough). Empty = off.");
            MaxBlackMarkets = Config.Bind("General", "MaxBlackMarketsOfEachType", 1,
                "At most this many of each black market type (trader, black market Sync Clinic, weapons dealer) in " +
                "a new city. The ones listed in ShopTypes are still always placed. 0 = no limit.");
            // Only a value that is exactly this three-type string is replaced by the five-type
            // default. Any other user value is kept.
            if (Shops.Value == "SyncClinic,PawnShop,BlackmarketTrader:1") {
                Shops.Value = "SyncClinic,PawnShop,BlackmarketTrader:1,BlackmarketSyncClinic:1,WeaponsDealer:1";
                Log.LogInfo("ShopTypes updated to the 1.1.0 default (all three black market shops)");
            }
            MinimumPerCity = Config.Bind("General", "MinimumPerCity", 1,
                "Every new city gets at least this many of each listed shop type.");
            OneMorePerTiles = Config.Bind("General", "OneMorePerTiles", 8,
                "One more of each shop type per this many city tiles (the largest vanilla city, 5x4, has 20 tiles, " +
                "so 8 gives 1 + 2 = 3). Shops the game places by itself count too. 0 = only MinimumPerCity.");
            // After a forced shop is placed, Forcing.Placed clears its forcePick and sets a pause
            // of this many placements. Every later placement counts the pause down, and forcing
            // resumes at 0 unless the type is waiting for the others to reach the minimum.
            SpreadAddresses = Config.Bind("General", "SpreadAddresses", 25,
                "After each shop, this many other addresses are filled before the next one is forced, so the shops " +
                "spread out instead of lining up in one street. 0 = no spacing.");
            RequiredBuildings = Config.Bind("Buildings", "RequiredInEveryCity", "",
                "Building types every new city must contain, as Name:count, comma separated (internal names are " +
                "listed in the log when a city is generated). Without a building that has shop spaces, no shop can " +
                "be placed at all.");
            OptionalInSmallCities = Config.Bind("Buildings", "SmallCityLimits",
                "ChemicalPlant:0,BrandyNetherland:0,MixedIndustrial:0,Hotel:0,AmericanDiner:1",
                "Small cities have only a few building plots, and the game tends to fill the last one with a " +
                "Chemical Plant or the Brandy Netherland, neither of which has shop spaces. In small cities these " +
                "types get at most this many (Name:count, 0 = none). Everything else stays allowed, so every plot " +
                "can still be filled. Empty = keep the game's rules.");
            AlwaysHotel = Config.Bind("Buildings", "AlwaysHotel", true,
                "Every new city gets a hotel, whatever its size (also when SmallCityLimits says Hotel:0). In a 2x2 " +
                "city that means City Hall, a hotel, a diner and the office tower with the shops.");
            // At the default of 4, a 2x2 city (4 tiles) counts as small but a 3x2 city (6 tiles)
            // does not.
            SmallCityTiles = Config.Bind("Buildings", "SmallCityTiles", 4,
                "A city with this many tiles or fewer counts as small (a 2x2 city has 4 tiles, the same count as " +
                "OneMorePerTiles).");
            SmallCityMustHave = Config.Bind("Buildings", "SmallCityMustHave", "EdenTower,AmericanDiner",
                "Generation of a small city pauses right after the buildings are chosen (the way the city editor " +
                "does) and the city is checked for these buildings. Empty = no check.");
            SwapIn = Config.Bind("Buildings", "SwapInEdenTower", false,
                "If a small city has no EdenTower (the commercial tower with offices and shop spaces), one of the " +
                "buildings in SwapOut is replaced by it at that pause, the way the city editor changes a building " +
                "type. Experimental, off by default: the building limits already give small cities an EdenTower.");
            SwapOut = Config.Bind("Buildings", "SwapOut", "Townhouse,ShantyTown",
                "Buildings without shop spaces that may be replaced by the EdenTower in a small city.");
            AddComponent<CityCheck>();
            // The prefix on GenerateNewCity arms the forcing. The prefixes on LoadSaveGame and
            // LoadCityStartNewGame disarm it, and the postfix on AssignPurpose counts each placed
            // address.
            var h = new Harmony("alnotra.sod.essentialshops");
            h.PatchAll(typeof(GeneratePatch));
            h.PatchAll(typeof(LoadPatch));
            h.PatchAll(typeof(StartPatch));
            h.PatchAll(typeof(PlacedPatch));
            L.LogInfo($"Essential Shops {VER} loaded");
        }
    }
}
