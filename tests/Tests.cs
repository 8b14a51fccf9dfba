/*
 * Runs the plug-in through the example host's shared world; each test first clears what another left.
 */
using System;
using System.IO;
using System.Linq;
using Arboriculteur;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Every test drives one shared host world, and the assembly attribute turns off parallel runs,
    /// so two tests never touch that world at once.
    /// </summary>
    public sealed class Tests
    {
        /// <summary>
        /// xUnit builds a new instance for each Fact, so this reset runs before every test and
        /// undoes the crops, pieces, wards, keys, language and setting a previous test left behind.
        /// </summary>
        public Tests()
        {
            Host.Run("lang English");
            // ToArray takes a copy of the active crops, so the loop does not walk the live list
            // while its objects are destroyed. The explicit Component type lets the crops join the
            // WearNTear and PrivateArea results in one sequence.
            foreach (Component c in PlantedCrop.ActiveCrops.ToArray().Concat<Component>(Object.FindObjectsOfType<WearNTear>())
                         .Concat(Object.FindObjectsOfType<PrivateArea>())) Object.Destroy(c.gameObject);
            // With the keys cleared, the boss requirement applies again at the start of each test,
            // as the Fact at 47 expects.
            ZoneSystem.instance.m_globalKeys.Clear();
            // The Fact at 121 turns this setting off, so restoring it here stops a failed
            // assertion there from leaking false into later tests.
            Plugin.NativeCultivatorRemovalEntry.Value = true;
        }

        /// <summary>
        /// ToArray forces every lazily selected command to run in order, and only the last reply is
        /// returned. Calling Run with no lines would fail on the index.
        /// </summary>
        private static string Run(params string[] lines) => lines.Select(Host.Run).ToArray()[^1];

        [Fact]
        public void StartRegistersCropsPatchesAndConfig()
        {
            string[] pieces = Run("pieces").Split('\n');
            // The count of ten reply lines agrees with crop indices 0 to 9 used in SiteRules.
            Assert.Equal(10, pieces.Length);
            Assert.Equal("Raspberries: 3 Raspberries", pieces[0]);
            Assert.Contains(ZNetScene.instance.m_prefabs, p => p.name == "Arboriculteur_LingonberryBush");
            Assert.True(Harmony.HasAnyPatches("arboriculteur"));
            Assert.Contains("NativeCultivatorRemoval = True",
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "arboriculteur.cfg")));
        }

        [Fact]
        public void BossLineShowsUntilKeySet()
        {
            Assert.Equal("Raspberries\nDefeat Eikthyr in this world.", Run("select RaspberryBush"));
            Assert.EndsWith("Boss à vaincre dans ce monde\u00a0: Eikthyr.", Run("lang French", "select RaspberryBush"));
            // The reply is in French because the language set at 48 carries over within the test.
            // Only the crop name is left once "key 42" has run.
            Assert.Equal("Framboises", Run("key 42", "select RaspberryBush"));
        }

        [Fact]
        public void GhostInvalidWithoutBossValidWithIt()
        {
            Assert.Equal("Invalid", Run("select RaspberryBush", "aim 0 32 0"));
            Assert.Equal("Valid", Run("key 42", "aim 0 32 0"));
        }

        [Fact]
        public void PlacingShowsBossThenSiteThenSpacingElsePlantsGrowingCrop()
        {
            // The aimed spot is also underwater according to SiteRules, yet the boss message is
            // the one returned, so the boss check comes before the site checks.
            Assert.Equal("Defeat Eikthyr in this world.", Run("select RaspberryBush", "aim 25 28 0", "place"));
            Assert.Empty(PlantedCrop.ActiveCrops);
            Assert.Equal("placed Raspberries at (0.00, 32.00, 0.00)", Run("key 42", "aim 0 32 0", "place"));
            Assert.Equal("Raspberries\nRaspberries ( Healthy )", Run("hover"));
            Assert.Equal("This plant needs open sky.", Run("roof 0 34.5 0 wood", "aim 0.5 32 0.5", "place"));
            // The dandelion is about 1.41 from the raspberry bush, which the spacing Fact also
            // rejects.
            Assert.Equal("Too close to another crop.", Run("select Pickable_Dandelion", "aim 1 32 1", "place"));
        }

        [Fact]
        public void MushroomsOnlyInMushroomCaves()
        {
            Assert.Equal("placed Mushroom at (0.00, 5000.00, 200.00)", Run("key 42", "select Pickable_Mushroom", "aim 0 5000 200", "place"));
            Assert.Equal("A mystical force stops you", Run("aim 200 5000 200", "place"));
            Assert.Equal("NoBuildZone", Run("select RaspberryBush", "aim 0 5010 200"));
        }

        [Fact]
        public void DormantCropResumesWithTimeLeft()
        {
            // Growth runs for 1 unit under a stone roof, then the roof is removed so the next
            // steps can see the crop pause.
            Run("key 42", "select Pickable_Mushroom", "roof 5 34.5 5 stone", "aim 5 32 5", "place", "wait 1");
            Assert.Equal("Mushroom\nMushroom ( Dormant )", Run("aim 5 34.5 5", "remove", "wait 2", "aim 5 32 5", "hover"));
            // The crop was dormant for the 2-unit wait, which is not counted: 1 + 0.9 = 1.9
            // sheltered time is still not ready, and one more 0.2 step (2.1) is.
            Assert.Equal("Mushroom\nMushroom ( Healthy )", Run("roof 5 34.5 5 stone", "wait 0.9", "hover"));
            Assert.Contains("Ready to harvest", Run("wait 0.2", "hover"));
        }

        [Fact]
        public void HoverTextFollowsStateAndLanguage()
        {
            Run("key 42", "select RaspberryBush", "aim 0 32 0", "place", "wait 3.1");
            Assert.Equal("Raspberries\nRaspberries ( Ready to harvest )\n[<color=yellow><b>E</b></color>] Pick up", Run("hover"));
            Assert.Equal("Framboises\nFramboises ( Prêt à récolter )\n[<color=yellow><b>E</b></color>] Ramasser", Run("lang French", "hover"));
        }

        [Fact]
        public void HarvestDropsYieldThenRegrows()
        {
            Run("key 42", "select RaspberryBush", "aim 0 32 0", "place");
            Assert.Equal("nothing to pick", Run("pick 0"));
            // The first pick works only after the 3.1 wait, and it drops two berries slightly
            // above the plant.
            Assert.Equal("picked\ndrop Raspberries x2 at (0.00, 32.22, 0.00)\neffect vfx_Pick(Clone)", Run("wait 3.1", "pick 0"));
            // Regrowth counts from the pick: 3.9 later is too soon, and 4.1 is enough.
            Assert.Equal("nothing to pick", Run("wait 3.9", "pick 0"));
            Assert.StartsWith("picked", Run("wait 0.2", "pick 0"));
        }

        [Fact]
        public void MushroomGoneAfterLastPick()
        {
            Assert.Equal("nothing to pick", Run("key 42", "select Pickable_Mushroom", "aim 0 5000 200", "place", "pick 2"));
            // After picks 0, 1 and 2, following a wait long enough to ripen, the mushroom no
            // longer exists.
            Run("wait 2.1", "pick 0", "pick 1", "pick 2");
            Assert.Equal("nothing there", Run("hover"));
        }

        [Fact]
        public void UprootUnlessWardedAndNativeRemovalSetting()
        {
            // The ward, 3 units from the bush, blocks uprooting until it is destroyed.
            Run("key 42", "select RaspberryBush", "aim 0 32 0", "place", "ward 0 32 3");
            Assert.Equal("refused; Raspberries stays", Run("remove"));
            Object.Destroy(Object.FindObjectsOfType<PrivateArea>()[0].gameObject);
            Assert.Equal("removed; Raspberries is gone", Run("remove"));
            Assert.Equal("Valid", Run("aim 0 32 0"));
            Plugin.NativeCultivatorRemovalEntry.Value = false;
            // With the setting off, the remove command leaves a built piece in place, and turning
            // the setting back on lets it succeed.
            Assert.Equal("refused; Stone roof stays", Run("roof 0 32.5 0 stone", "aim 0 32.5 0", "remove"));
            Plugin.NativeCultivatorRemovalEntry.Value = true;
            Assert.Equal("removed; Stone roof is gone", Run("remove"));
        }

        [Fact]
        public void SiteRules()
        {
            // SiteProblem returns null for an acceptable spot and otherwise the message shown to
            // the player, indexed into Catalog.Crops.
            string Site(int crop, float x, float y, float z) => CropPlacement.SiteProblem(Catalog.Crops[crop], new Vector3(x, y, z));
            Assert.Equal("Plant this crop in the ground.", Site(0, 0, 5000, 200));
            Assert.Equal("The plant is underwater.", Site(0, 25, 28, 0));
            Assert.Null(Site(7, 60, 32, 0));
            Assert.Equal("Ashlands soil outside lava required.", Site(7, 75, 32, 0));
            Assert.Equal("Ashlands soil outside lava required.", Site(7, 0, 32, 0));
            Assert.Null(Site(9, 100, 42, 0));
            Assert.Equal("Mountain or Deep North ground required.", Site(9, 0, 32, 0));
            Assert.Equal("Choose a bear or troll cave.", Site(1, 200, 5000, 200));
            Assert.Equal("Stone shelter required.", Site(1, 5, 32, 5));
            // A wood roof blocks crop 0, which needs open sky, and is accepted for crop 2, but it
            // does not satisfy crop 1's stone shelter.
            Run("roof 5 34.5 5 wood");
            Assert.Equal("This plant needs open sky.", Site(0, 5, 32, 5));
            Assert.Null(Site(2, 5, 32, 5));
            Assert.Equal("Stone shelter required.", Site(1, 5, 32, 5));
            Run("roof 5 35 5 stone");
            Assert.Null(Site(1, 5, 32, 5));
            // At y 33 the spot is above the ground, so crop 1 has no surface under it even with
            // the stone roof.
            Assert.Equal("A solid surface is required.", Site(1, 5, 33, 5));
        }

        [Fact]
        public void SpacingUsesLargerSpacingWithinVerticalBand()
        {
            Run("key 42", "select RaspberryBush", "aim 0 32 0", "place", "select Pickable_Dandelion");
            // The offset of (1, 1) gives about 1.41, which is rejected, while (1.1, 1.1) gives
            // about 1.56, which passes, so the larger spacing lies between them.
            Assert.Equal("Invalid", Run("aim 1 32 1"));
            Assert.Equal("Valid", Run("aim 1.1 32 1.1"));
            Run("select Pickable_Mushroom", "aim 0 5000 200", "place", "roof 0 5000.4 200 stone");
            // The roofs give surfaces to aim at above the mushroom. A height difference of 0.5 is
            // still inside the vertical band, while 0.8 at 158 is outside it.
            Assert.Equal("Invalid", Run("aim 0 5000.5 200"));
            Run("roof 0 5000.7 200 stone");
            Assert.Equal("Valid", Run("aim 0 5000.8 200"));
        }

        [Fact]
        public void CropCycleMasksAndPause()
        {
            // These check the pure mask and time helpers on exact values, without any host world.
            Assert.False(CropCycle.CanPick(CropCycle.ReadyMask(0), 0));
            Assert.True(CropCycle.CanPick(CropCycle.ReadyMask(3), 2));
            Assert.False(CropCycle.CanPick(CropCycle.Finished, 0));
            Assert.Equal(5, CropCycle.Pick(CropCycle.ReadyMask(3), 1));
            Assert.Equal(170, CropCycle.Resume(100, 150, 80));
            Assert.Equal(0, CropCycle.TimeLeft(100, 150, 0));
        }
    }
}
