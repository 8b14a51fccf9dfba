/*
 * The plug-in's start. Awake binds the config and applies every Harmony patch of the assembly. When the scene
 * loads its prefabs, RegisterCrops builds one cultivator piece per Catalog row from the row's source prefab.
 * Text, Localize and IsCultivator serve the other files.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Arboriculteur
{
    [BepInPlugin(Guid, "Arboriculteur", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        private const string Guid = "arboriculteur";
        internal static ConfigEntry<bool> NativeCultivatorRemovalEntry;

        internal static bool NativeCultivatorRemoval => NativeCultivatorRemovalEntry.Value;

        private void Awake()
        {
            NativeCultivatorRemovalEntry = Config.Bind("General", "NativeCultivatorRemoval", true,
                "With the cultivator, remove pieces that are not crops as the game does.");
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        internal static string Text(string fr, string en) => Localization.instance.GetSelectedLanguage() == "French" ? fr : en;

        internal static string Localize(string text) => Localization.instance.Localize(text);

        internal static bool IsCultivator(PieceTable table) => table != null && table == CultivatorPieces();

        private static PieceTable CultivatorPieces() =>
            ObjectDB.instance?.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Mushrooms get three slots, the rest one. Each slot shows a copy of the source's model and, for bushes,
        /// a copy of the berries that the source's Pickable hides when picked.
        /// </summary>
        private static GameObject Build(int index, GameObject source, Transform parent)
        {
            CropSpec spec = Catalog.Crops[index];
            Pickable pickable = source.GetComponent<Pickable>();
            ItemDrop item = pickable.m_itemPrefab.GetComponent<ItemDrop>();
            GameObject prefab = new("Arboriculteur_" + spec.Source);
            prefab.transform.parent = parent;
            prefab.AddComponent<ZNetView>();
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = item.m_itemData.m_shared.m_name;
            piece.m_resources = [new Piece.Requirement { m_resItem = item, m_amount = spec.Cost }];
            PlantedCrop crop = prefab.AddComponent<PlantedCrop>();
            crop.CropIndex = index;
            crop.HarvestItem = item;
            crop.HarvestEffect = pickable.m_pickEffector;
            crop.Targets = new CropTarget[spec.IsMushroom ? 3 : 1];
            for (int slot = 0; slot < crop.Targets.Length; slot++)
            {
                GameObject child = new("slot" + slot);
                child.transform.parent = prefab.transform;
                child.transform.localPosition = new Vector3(0.25f * slot, 0f, 0f);
                child.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
                CropTarget target = crop.Targets[slot] = child.AddComponent<CropTarget>();
                target.Crop = crop;
                target.Slot = slot;
                target.Visual = Object.Instantiate(source.transform.GetChild(0), child.transform);
                target.Fruit = spec.IsBush ? Object.Instantiate(pickable.m_hideWhenPicked, child.transform) : null;
            }

            return prefab;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RegisterCrops
        {
            /// <summary>
            /// The prefabs wait under an inactive parent so that, like Unity prefabs, they never wake or start.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                GameObject prefabs = new("Arboriculteur_prefabs");
                prefabs.SetActive(false);
                PieceTable cultivator = CultivatorPieces();
                for (int i = 0; i < Catalog.Crops.Length; i++)
                {
                    GameObject source = __instance.m_prefabs.Find(prefab => prefab.name == Catalog.Crops[i].Source);
                    if (source == null) continue;
                    GameObject crop = Build(i, source, prefabs.transform);
                    __instance.m_prefabs.Add(crop);
                    cultivator.m_pieces.Add(crop);
                }
            }
        }
    }
}
