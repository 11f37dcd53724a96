using System;
using System.Collections.Generic;
using RanUnityClient.Network;
using UnityEngine;

namespace RanUnityClient.World
{
    /// <summary>
    /// The crafting tables, read from <c>Resources/Data/product_recipes.json</c>, which is written
    /// by <c>Tools/import_product.py</c>. Pure data plus the two things the UI needs from it: what
    /// type of work a recipe is and how many of it are affordable.
    /// </summary>
    public static class RanProductTable
    {
        /// <summary>One recipe.</summary>
        public sealed class Recipe
        {
            /// <summary>The list key.</summary>
            public uint Key;

            /// <summary>Everything is consumed.</summary>
            public IReadOnlyList<Ingredient> Materials;

            /// <summary>What is given back. Count is 0 when no result could be read.</summary>
            public Ingredient Result;

            /// <summary>0–100, rolled server-side.</summary>
            public uint Rate;

            /// <summary>A service fee in gold, on top of the materials.</summary>
            public long Price;

            /// <summary>Whether the resulting gear gets random options.</summary>
            public bool RandomOption;

            /// <summary>Required level, or <see cref="NotUseReq"/> for none.</summary>
            public int Level;

            /// <summary>The type bucket, named by <see cref="TypeName"/>.</summary>
            public int ProductType;
        }

        /// <summary><c>NO_USE_REQ</c> — 65535, no level requirement.</summary>
        public const int NotUseReq = 65_535;

        /// <summary>
        /// Filled once by EnsureLoaded, which also appends and replaces the built-in recipes;
        /// callers only ever see it through Recipes.
        /// </summary>
        static readonly List<Recipe> all = new List<Recipe>();
        static string[] typeNames = Array.Empty<string>();
        static bool loaded;

        /// <summary>
        /// The first access triggers the load, so the list is complete from the first read.
        /// </summary>
        public static IReadOnlyList<Recipe> Recipes
        {
            get
            {
                EnsureLoaded();
                return all;
            }
        }

        /// <summary>A tab name for one of the recipes' productType buckets.</summary>
        public static string TypeName(int t)
        {
            EnsureLoaded();
            // An index outside typeNames, including any index when the file gave no names, gets
            // the translated fallback label.
            return t >= 0 && t < typeNames.Length ? typeNames[t] : Tr.T("อื่น ๆ");
        }

        static void EnsureLoaded()
        {
            // The flag is set before loading, so a missing or unparsable file is reported once and
            // the table stays empty instead of retrying on every call.
            if (loaded) return;
            loaded = true;

            var asset = Resources.Load<TextAsset>("Data/product_recipes");
            if (asset == null)
            {
                Debug.LogWarning("[RanProductTable] Resources/Data/product_recipes.json is missing - run Tools/import_product.py.");
                return;
            }

            // FromJson gives null or null fields on bad input, which the next check treats as a
            // failed parse.
            var f = JsonUtility.FromJson<File>(asset.text);
            if (f?.recipes == null)
            {
                Debug.LogWarning("[RanProductTable] product_recipes.json did not parse.");
                return;
            }

            // A file without typeNames still loads, and every tab then uses the fallback name.
            typeNames = f.typeNames ?? Array.Empty<string>();
            foreach (var r in f.recipes)
            {
                var mats = new List<Ingredient>();
                if (r.materials != null)
                    foreach (var m in r.materials)
                    {
                        // Recipes 98 and 99 name material 25.2, which is held as 303.18.
                        if ((r.key == 98 || r.key == 99) && m.mainId == 25 && m.subId == 2)
                        {
                            // Only the item id is swapped; the count from the file is kept.
                            mats.Add(new Ingredient(303, 18, m.count));
                            continue;
                        }

                        mats.Add(new Ingredient(m.mainId, m.subId, m.count));
                    }

                // A recipe with no result gets a default Ingredient with Count 0, which CanMake
                // treats as never craftable.
                all.Add(new Recipe
                {
                    Key         = (uint)r.key,
                    Materials   = mats,
                    Result      = r.result != null ? new Ingredient(r.result.mainId, r.result.subId, r.result.count) : default,
                    Rate        = (uint)r.rate,
                    Price       = r.price,
                    RandomOption = r.randomOption,
                    Level       = r.level,
                    ProductType = r.productType
                });
            }

            // Order matters: the card merge and tier-2 steps replace rows with their keys, while
            // the Ex Armguard step only fills keys still free, so it sees the card keys as taken.
            if (RanItemTable.HasEp9CustomItems)
                AddCardMergeRecipes();

            if (RanItemTable.HasEp9CustomItems)
                AddExArmguardRecipes();

            if (RanItemTable.HasEp9CustomItems)
                AddDarkTier2Recipes();

            Debug.Log($"[RanProductTable] {all.Count} recipes loaded.");
        }

        /// <summary>The card merge recipes, keyed from 124 on: fifteen steps per tab, each
        /// replacing any row that already holds its key.</summary>
        static void AddCardMergeRecipes()
        {
            // Keys 124-138 are tab 0 (steps 1-15) and 139-153 are tab 1 (steps 21-35), so they end
            // just below the Ex Armguard keys at 154.
            var key = 124u;
            for (var tab = 0; tab < 2; tab++)
            for (var step = 1 + tab * 20; step <= 15 + tab * 20; step++)
            {
                var k = key;     // captured by value for the predicate
                // Drops any file row or earlier pass that holds this key, so each key appears
                // once.
                all.RemoveAll(r => r.Key == k);
                // Each recipe turns card step into step + 5, e.g. 1 into 6 and 15 into 20.
                var result = step + 5;
                // Results 6-10 get no random options and 11-20 do, e.g. result 11 gives 10 % 20 /
                // 5 = 2.
                var randomOption = (result - 1) % 20 / 5 >= 2;
                // Steps 1-5 need 6 cards, 6-10 need 4, and 11-15 need 2, and tab 1 repeats this
                // from step 21.
                var matQty = ((step - 1) % 20 / 5) switch { 0 => 6, 1 => 4, _ => 2 };
                all.Add(new Recipe
                {
                    Key = key,
                    Materials = new[] { new Ingredient(382, step, matQty) },
                    Result = new Ingredient(382, result, 1),
                    Rate = 100,
                    Price = 20_000_000,
                    RandomOption = randomOption,
                    Level = 0,
                    ProductType = 9
                });
                // The key keeps counting across both tabs.
                key++;
            }
        }

        /// <summary>Ex Armguard, three sets: material recipes 154-156 and part combines 157-159.
        /// Skips any key an existing table row already owns.</summary>
        static void AddExArmguardRecipes()
        {
            // A snapshot of the keys before this pass; the keys this pass adds, 154-159, never
            // collide with each other.
            var taken = new HashSet<uint>();
            foreach (var r in all) taken.Add(r.Key);
            // Set i uses part 301.partId[i] and makes item 304.(168 + i), i.e. 168, 169 or 170.
            int[] partId = { 423, 426, 429 };
            for (var set = 0; set < 3; set++)
            {
                if (!taken.Contains((uint)(154 + set)))      // material recipe
                    all.Add(new Recipe
                    {
                        Key = (uint)(154 + set),
                        Materials = new[] { new Ingredient(303, 1, 50), new Ingredient(303, 2, 70), new Ingredient(303, 20, 20),
                            new Ingredient(301, partId[set], 1) },
                        Result = new Ingredient(304, 168 + set, 1),
                        Rate = 100, Price = 100_000_000, RandomOption = true,
                        Level = 210, ProductType = 5
                    });
                // The combine consumes the same item it gives back, so it acts as a reroll of its
                // options.
                if (!taken.Contains((uint)(157 + set)))      // part combine
                    all.Add(new Recipe
                    {
                        Key = (uint)(157 + set),
                        Materials = new[] { new Ingredient(303, 15, 1), new Ingredient(303, 16, 1), new Ingredient(303, 17, 1),
                            new Ingredient(303, 20, 1), new Ingredient(304, 168 + set, 1) },
                        Result = new Ingredient(304, 168 + set, 1),
                        Rate = 100, Price = 10_000_000, RandomOption = true,
                        Level = 210, ProductType = 5
                    });
            }
        }

        /// <summary>The tier-2 recipes: for each row an upgrade from the tier-1 item and a reroll of
        /// the tier-2 one, both replacing whatever rows held their keys.</summary>
        static void AddDarkTier2Recipes()
        {
            // Only the two item ids and the two keys are used from each entry.
            foreach (var (tier1, tier2, _, _, upKey, rerollKey, _) in RanItemTable.DarkTier2)
            {
                // The shared base materials, copied into both recipes because Ingredient is a
                // struct.
                var mats = new[] { new Ingredient(303, 15, 1), new Ingredient(303, 16, 1), new Ingredient(303, 17, 1), new Ingredient(303, 20, 1) };
                // Also removes rows added earlier in this load, so this pass has the last word on
                // its keys.
                all.RemoveAll(r => r.Key == upKey || r.Key == rerollKey);

                all.Add(new Recipe
                {
                    Key = upKey,
                    Materials = new[] { mats[0], mats[1], mats[2], mats[3], new Ingredient(304, tier1, 1) },
                    Result = new Ingredient(304, tier2, 1),
                    Rate = 100, Price = 10_000_000, RandomOption = true, Level = 210, ProductType = 5
                });

                all.Add(new Recipe
                {
                    Key = rerollKey,
                    Materials = new[] { mats[0], mats[1], mats[2], mats[3], new Ingredient(304, tier2, 1) },
                    Result = new Ingredient(304, tier2, 1),
                    Rate = 100, Price = 10_000_000, RandomOption = true, Level = 210, ProductType = 5
                });
            }
        }

        /// <summary>How many of an item (by CSV main.sub) the client view currently holds. The
        /// server rechecks on its side.</summary>
        public static int Owned(int mainId, int subId)
        {
            // Adds up every bag stack with this id; 0 when there is none.
            var n = 0;
            foreach (var s in GameSession.Bag) if (s.MainId == mainId && s.SubId == subId) n += s.Count;
            return n;
        }

        /// <summary>How many times a recipe can be run right now — every material on hand and the
        /// fee covered.</summary>
        public static int CanMake(Recipe r)
        {
            // Null recipes and recipes with no readable result are never craftable.
            if (r == null || r.Result.Count <= 0) return 0;

            // Required level: the server refuses the craft below it.
            if (r.Level != NotUseReq && GameSession.Level < r.Level) return 0;

            // Materials with Count 0 or below are skipped, which also avoids dividing by zero;
            // e.g. 13 owned at 6 per craft allows 2.
            var craftable = int.MaxValue;
            foreach (var m in r.Materials)
                if (m.Count > 0) craftable = Mathf.Min(craftable, Owned(m.MainId, m.SubId) / m.Count);
            // With no counting material nothing limits the count, so it is held just under
            // int.MaxValue.
            if (craftable == int.MaxValue) craftable = int.MaxValue - 1;

            // A recipe can price at zero — that is no fee, not a limit.
            var byMoney = r.Price > 0 ? GameSession.Money / r.Price : int.MaxValue;
            // The lower of the material and gold limits, kept within int range and never below 0.
            return Mathf.Max(0, (int)Mathf.Min(craftable, Mathf.Min(byMoney, int.MaxValue)));
        }

        /// <summary>
        /// JsonUtility maps public fields by name, so these names must match the keys in the JSON
        /// file.
        /// </summary>
        [Serializable] sealed class Ing { public int mainId, subId, count; }
        [Serializable]
        sealed class Rec
        {
            /// <summary>
            /// Read as long and cast to uint when the Recipe is built.
            /// </summary>
            public long key;
            public Ing[]  materials;
            public Ing    result;
            public long   rate, price;
            public bool   randomOption;
            public int gradeAttack, gradeDefense, level, productType;    // gradeAttack/gradeDefense deserialized but unused
        }
        [Serializable] sealed class File { public string[] typeNames; public Rec[] recipes; }

        /// <summary>
        /// default(Ingredient) has Count 0, which marks a missing result.
        /// </summary>
        public readonly struct Ingredient
        {
            public readonly int MainId, SubId, Count;
            public Ingredient(int mid, int sid, int count) { MainId = mid; SubId = sid; Count = count; }
        }
    }
}
