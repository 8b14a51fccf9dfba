/*
 * Holds the table of plantable crops and the pure arithmetic that planted crops use for ripe slots
 * and growth timing. Each row gives the source prefab name, the boss name and global key that gate
 * planting, the habitat rule, the minimum spacing, cost, yield per pick, days to first ripening
 * and days to regrow. CropCycle stores ripe slots as bits of an int mask, uses -1 as the finished
 * marker and shifts due times by the time a crop spent paused.
 */
using UnityEngine;

namespace Arboriculteur
{
    internal enum Habitat { OpenSoil, StoneShelter, Soil, Ashlands, Cold }

    internal sealed class CropSpec(string source, string boss, GlobalKeys key, Habitat habitat, float spacing,
        int cost, int yield, int firstDays, int regrowDays)
    {
        internal string Source { get; } = source;
        internal string Boss { get; } = boss;
        internal GlobalKeys Key { get; } = key;
        internal Habitat Habitat { get; } = habitat;
        internal float Spacing { get; } = spacing;
        internal int Cost { get; } = cost;
        internal int Yield { get; } = yield;
        internal int FirstDays { get; } = firstDays;
        internal int RegrowDays { get; } = regrowDays;

        /// <summary>
        /// Every StoneShelter row counts as a mushroom, so Pickable_SmokePuff also follows the
        /// mushroom rules.
        /// </summary>
        internal bool IsMushroom => Habitat == Habitat.StoneShelter;
        internal bool IsBush => Source.EndsWith("Bush", System.StringComparison.Ordinal);
    }

    internal static class Catalog
    {
        /// <summary>
        /// PlantedCrop.Spec looks rows up by CropIndex, so inserting or reordering rows changes
        /// which spec an index selects. Mushroom rows have RegrowDays 0 because a mushroom is
        /// removed after its last pick.
        /// </summary>
        internal static readonly CropSpec[] Crops =
        [
            new("RaspberryBush", "Eikthyr", (GlobalKeys)42, Habitat.OpenSoil, 1.5f, 3, 2, 3, 4),
            new("Pickable_Mushroom", "Eikthyr", (GlobalKeys)42, Habitat.StoneShelter, 0.8f, 1, 1, 2, 0),
            new("Pickable_Dandelion", "Eikthyr", (GlobalKeys)42, Habitat.Soil, 0.6f, 2, 1, 2, 2),
            new("BlueberryBush", "The Elder", (GlobalKeys)45, Habitat.Soil, 1.5f, 3, 2, 3, 4),
            new("Pickable_Mushroom_yellow", "The Elder", (GlobalKeys)45, Habitat.StoneShelter, 0.8f, 1, 1, 3, 0),
            new("Pickable_Thistle", "The Elder", (GlobalKeys)45, Habitat.Soil, 0.8f, 2, 1, 3, 3),
            new("CloudberryBush", "Yagluth", (GlobalKeys)44, Habitat.OpenSoil, 1.2f, 3, 2, 3, 4),
            new("Pickable_Fiddlehead", "Fader", (GlobalKeys)48, Habitat.Ashlands, 1.0f, 2, 1, 3, 3),
            new("Pickable_SmokePuff", "Fader", (GlobalKeys)48, Habitat.StoneShelter, 0.8f, 1, 1, 3, 0),
            new("LingonberryBush", "Kall Fimbulbringer", (GlobalKeys)49, Habitat.Cold, 1.2f, 3, 2, 4, 5),
        ];
    }

    internal static class CropCycle
    {
        internal const int Finished = -1;

        /// <summary>
        /// Sets the lowest count bits: ReadyMask(1) is 1 and ReadyMask(3) is 7. A count of 0 gives
        /// 0, which means still growing.
        /// </summary>
        internal static int ReadyMask(int count) => (1 << count) - 1;

        /// <summary>
        /// Only slots 0 to 2 can be picked. Requiring mask &gt; 0 keeps Finished (-1, all bits set)
        /// from looking ripe.
        /// </summary>
        internal static bool CanPick(int mask, int slot) => mask > 0 && slot >= 0 && slot < 3 && (mask & (1 << slot)) != 0;

        internal static int Pick(int mask, int slot) => mask & ~(1 << slot);

        /// <summary>
        /// While paused, the time left is frozen at the pause moment. With due 100, paused at 80
        /// and now 150, it returns 20, and Resume gives 150 + 20 = 170.
        /// </summary>
        internal static long TimeLeft(long due, long now, long pausedAt) => System.Math.Max(0L, due - (pausedAt > 0L ? pausedAt : now));

        internal static long Resume(long due, long now, long pausedAt) => now + TimeLeft(due, now, pausedAt);
    }
}
