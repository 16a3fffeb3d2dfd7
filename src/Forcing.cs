using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SoDEssentialShops {
    internal static class Forcing {
        /// <summary>
        /// Saved original preset fields, so Restore can put back exactly what Arm changed. Pause
        /// counts placed addresses left before forcePick returns; Waiting holds a type that reached
        /// the minimum while others have not.
        /// </summary>
        sealed class Armed {
            public AddressPreset Preset = null!;
            public int Quota, Count, Pause;
            // What the preset looked like before the mod changed it.
            public bool Important, ForcePick, HardSize, Waiting;
            public float MinLand, MaxLand;
            public int MaxInstances;
        }
        static readonly Dictionary<string, Armed> armed = new();
        /// <summary>
        /// Original maxInstances of capped black market presets, restored only on Disarm so the cap
        /// holds after a type's quota is met.
        /// </summary>
        static readonly Dictionary<string, (AddressPreset preset, int instances)> capped = new();

        internal static int Quota() {
            int tiles = CitySize.Tiles();
            int perTiles = Plugin.OneMorePerTiles.Value;
            // Example: MinimumPerCity 1, OneMorePerTiles 8, 20 tiles gives 1 + 20/8 = 1 + 2 = 3.
            return Math.Max(1, Plugin.MinimumPerCity.Value) + (perTiles > 0 ? tiles / perTiles : 0);
        }

        internal static void Arm() {
            // Clears state left by an earlier generation that never reached its quota, so
            // originals are never saved twice.
            Disarm("a new city starts generating");
            var types = Counts(Plugin.Shops.Value);
            var all = Toolbox.Instance?.allAddressPresets;
            // Returns before Buildings.Arm, so with no shop types nothing else is changed for this
            // city.
            if (types.Count == 0 || all == null) return;
            int quota = Quota();
            Buildings.Arm();
            try {
                var names = new List<string>();
                for (int i = 0; i < all.Count; i++)
                    if (all[i] != null && all[i].company != null) names.Add(all[i].name);
                Plugin.L.LogDebug(
                    "Business types in the game: " + string.Join(", ", names.OrderBy(n => n)));
            } catch { }
            for (int i = 0; i < all.Count; i++) {
                var p = all[i];
                // Names not in the game are skipped silently; the final log shows how many were
                // found.
                if (p == null || !types.ContainsKey(p.name) || armed.ContainsKey(p.name)) continue;
                int q = types[p.name] > 0 ? types[p.name] : quota;
                armed[p.name] = new Armed { Preset = p, Quota = q, Important = p.important, ForcePick = p.forcePick,
                    HardSize = p.hardSizeLimits, MinLand = p.minimumLandValue, MaxLand = p.maximumLandValue,
                    MaxInstances = p.maxInstances };
                p.important = true;
                p.forcePick = true;
                p.hardSizeLimits = false;      // a shop spot in an unusually small/large plot still counts
                p.minimumLandValue = 0f;
                p.maximumLandValue = 1f;
                // Only raised, never lowered, so the preset can reach its quota.
                if (p.maxInstances < q) p.maxInstances = q;
            }
            // Runs after arming so a listed black market quota above the cap is cut down to it.
            CapBlackMarkets(all);
            Plugin.L.LogInfo("New city: making sure it gets " +
                string.Join(", ", armed.Values.Select(x => $"{x.Quota} {x.Preset.name}")) +
                $" ({armed.Count} of {types.Count} shop types found)");
        }

        // Name:count entries, comma separated; a count that is missing or does not parse is 0.
        internal static Dictionary<string, int> Counts(string? list) {
            var types = new Dictionary<string, int>();
            foreach (var item in (list ?? "").Split(',')) {
                var kv = item.Split(':');
                var name = kv[0].Trim();
                if (name.Length == 0) continue;
                // A later duplicate name overwrites the earlier entry.
                types[name] = kv.Length > 1 && int.TryParse(kv[1], out var c) ? c : 0;
            }
            return types;
        }

        internal static bool IsBlackMarket(string n) =>
            n.IndexOf("Blackmarket", StringComparison.OrdinalIgnoreCase) >= 0 || n == "WeaponsDealer";

        // The black market types and the weapons dealer: at most the configured number of each per city.
        static void CapBlackMarkets(Il2CppSystem.Collections.Generic.List<AddressPreset> all) {
            int max = Plugin.MaxBlackMarkets.Value;
            if (max <= 0) return;
            for (int i = 0; i < all.Count; i++) {
                var p = all[i];
                if (p == null || p.company == null || !IsBlackMarket(p.name)) continue;
                if (capped.ContainsKey(p.name)) continue;
                // A listed type's original limit is the one Arm saved before raising it.
                armed.TryGetValue(p.name, out var a);
                capped[p.name] = (p, a?.MaxInstances ?? p.maxInstances);
                p.maxInstances = max;
                // Keeps a listed type from waiting forever for a count the cap forbids.
                if (a != null && a.Quota > max) a.Quota = max;
            }
            Plugin.L.LogInfo($"At most {max} of each black market type: {string.Join(", ", capped.Keys)}");
        }

        internal static void Placed(NewAddress address) {
            foreach (var o in armed.Values)
                if (o.Pause > 0 && --o.Pause == 0 && !o.Waiting) o.Preset.forcePick = true;
            var pr = address?.addressPreset;
            if (pr == null || !armed.TryGetValue(pr.name, out var a)) return;
            a.Count++;
            Plugin.L.LogInfo($"Placed {pr.name} {a.Count} of {a.Quota} at {address!.name} (floor {address.floor?.floor})");
            // Once the minimum is met, important goes back to its original value so extra copies
            // compete under normal rules.
            if (a.Count >= Minimum()) try { pr.important = a.Important; } catch { }  // floor met: rules again
            if (a.Count >= a.Quota) {
                Restore(pr.name);
            } else if (a.Count >= Minimum() && armed.Values.Any(o => o != a && o.Count < Minimum())) {
                // This type has reached the minimum, so it waits until the other types reach it too,
                // instead of crowding them out of the last slots.
                pr.forcePick = false;
                a.Waiting = true;
                a.Pause = 0;
                Plugin.L.LogInfo($"{pr.name} waits until every type has {Minimum()}");
            } else if (Plugin.SpreadAddresses.Value > 0) {
                // Give the other new addresses a chance first, so the next shop does not land in the
                // same street (or the same tower).
                pr.forcePick = false;
                a.Pause = Plugin.SpreadAddresses.Value;
            }
            // This placement may have been the last one any type needed to reach the minimum.
            ReleaseWaiting();
        }

        static int Minimum() => Math.Max(1, Plugin.MinimumPerCity.Value);

        // Every type has at least the minimum: the ones that waited can be forced again until their quota.
        static void ReleaseWaiting() {
            if (armed.Values.Any(o => o.Count < Minimum())) return;
            foreach (var o in armed.Values)
                if (o.Waiting) {
                    o.Waiting = false;
                    o.Preset.forcePick = true;
                }
        }

        internal static void Disarm(string why) {
            Buildings.Restore();
            // Copied to a list because Restore removes entries while iterating.
            foreach (var n in armed.Keys.ToList()) {
                var a = armed[n];
                // Warns for every type still armed, since a met quota is already removed in
                // Placed.
                Plugin.L.LogWarning($"Only {a.Count} of {a.Quota} {n} placed before {why}; the game's own rules apply again.");
                Restore(n);
            }
            foreach (var (p, instances) in capped.Values)
                try { p.maxInstances = instances; } catch { }
            capped.Clear();
        }

        static void Restore(string name) {
            var a = armed[name];
            armed.Remove(name);
            try {
                var p = a.Preset;
                p.important = a.Important;
                p.forcePick = a.ForcePick;
                p.hardSizeLimits = a.HardSize;
                p.minimumLandValue = a.MinLand;
                p.maximumLandValue = a.MaxLand;
                // Capped types keep the cap until Disarm. Otherwise the limit is never set below
                // the count already placed, so the city does not end up over its own limit.
                if (!capped.ContainsKey(name)) p.maxInstances = Math.Max(a.MaxInstances, a.Count);
            } catch { }
            // A removed type no longer blocks the others from leaving Waiting.
            ReleaseWaiting();
        }
    }

    internal static class CitySize {
        // A new city's size has two answers that can be different: the size the city data asks for
        // and the menu's choice, which a restart keeps in RestartSafeController. The larger one counts,
        // playable tiles only (the border road is not one): 2x2 = 4, the vanilla 5x4 = 20.
        internal static int Tiles() {
            int a = 0;
            try {
                var s = CityData.Instance.citySize;
                // Subtracts 2 from each side for the border road. Example: citySize 7x6 gives 5*4
                // = 20 tiles.
                a = (int)(Math.Max(0f, s.x - 2f) * Math.Max(0f, s.y - 2f));
            } catch { }
            int b = 0;
            try {
                var r = RestartSafeController.Instance;
                if (r != null) b = Math.Max(0, r.cityX - 2) * Math.Max(0, r.cityY - 2);
            } catch { }
            int n = Math.Max(a, b);
            Plugin.L.LogInfo($"City size: {n} playable tiles (city data {a}, menu {b})");
            return n;
        }
    }

    [HarmonyPatch(typeof(CityConstructor), "GenerateNewCity")]
    internal static class GeneratePatch {
        static void Prefix() {
            // Each step is caught on its own so a failure in one does not stop the other or city
            // generation itself.
            try { Forcing.Arm(); } catch (Exception e) { Plugin.L.LogError("Could not prepare the shops: " + e.Message); }
            try { CityCheck.Arm(); } catch (Exception e) { Plugin.L.LogError("Could not set up the city check: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(CityConstructor), "LoadSaveGame")]
    internal static class LoadPatch {
        /// <summary>
        /// A loaded save was not generated, so any armed state is undone before it is used.
        /// </summary>
        static void Prefix() => Forcing.Disarm("the city finished"); // loading a save, not generating
    }

    [HarmonyPatch(typeof(CityConstructor), "LoadCityStartNewGame")]
    internal static class StartPatch {
        static void Prefix() => Forcing.Disarm("the new game started");
    }

    [HarmonyPatch(typeof(NewAddress), "AssignPurpose")]
    internal static class PlacedPatch {
        static void Postfix(NewAddress __instance) {
            // Swallows every error so a failure here never breaks address assignment in the game.
            try { Forcing.Placed(__instance); } catch { }
        }
    }
}
