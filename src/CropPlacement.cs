/*
 * Decides whether a crop may stand at a point and hooks that decision into the game's build flow
 * through Harmony patches. SiteProblem checks habitat, SpacingProblem checks distance to other
 * live crops and BossProblem checks the world key. Problem chains them and returns the first
 * message, or null. The patches invalidate the preview, let mushroom ghosts into the two named
 * caves despite no-build zones, explain refused placements and turn cultivator removal into
 * uprooting. PlantedCrop also calls SiteProblem on every tick to pause growth.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Arboriculteur
{
    internal static class CropPlacement
    {
        private static readonly int CoverLayers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int TerrainLayer = LayerMask.GetMask("terrain");
        /// <summary>
        /// Hit buffers are shared by every call, so hits beyond 16 or 8 are dropped and the methods
        /// must not run concurrently.
        /// </summary>
        private static readonly RaycastHit[] RoofHits = new RaycastHit[16];
        private static readonly RaycastHit[] FloorHits = new RaycastHit[8];
        /// <summary>
        /// Reflective access to private Player members that the prefix and the no-build check need
        /// outside a patch.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly System.Action<Player, bool> UpdateGhost =
            AccessTools.MethodDelegate<System.Action<Player, bool>>(AccessTools.Method(typeof(Player), "UpdatePlacementGhost"));
        private static readonly System.Action<Player, bool> SetGhostValid =
            AccessTools.MethodDelegate<System.Action<Player, bool>>(AccessTools.Method(typeof(Player), "SetPlacementGhostValid"));

        /// <summary>
        /// Returns null when the spot suits the crop, otherwise a localized reason. Indoors,
        /// mushrooms are accepted only in the named caves. Outdoors they need a stone shelter,
        /// probed 0.35 above the point. Both need a floor on any cover layer. Every other crop
        /// needs terrain under a heightmap, outside any interior.
        /// </summary>
        internal static string SiteProblem(CropSpec spec, Vector3 position)
        {
            if (spec.IsMushroom)
            {
                bool interior = Character.InInterior(position);
                if (interior && !InMushroomCave(position))
                {
                    return Plugin.Text("Choisis une grotte d’ours ou de troll.", "Choose a bear or troll cave.");
                }

                if (!interior && !HasStoneShelter(position + Vector3.up * 0.35f))
                {
                    return Plugin.Text("Abri de pierre requis.", "Stone shelter required.");
                }

                return HasGround(position, CoverLayers) ? null
                    : Plugin.Text("Une surface ferme est requise.", "A solid surface is required.");
            }

            Heightmap heightmap = Heightmap.FindHeightmap(position);
            // The null check also guards the GetBiome and IsLava calls below.
            if (heightmap == null || Character.InInterior(position) || !HasGround(position, TerrainLayer))
            {
                return Plugin.Text("Ce pied doit être planté en pleine terre.", "Plant this crop in the ground.");
            }

            // A 0.05 margin keeps spots right at the waterline valid.
            if (position.y < ZoneSystem.instance.m_waterLevel - 0.05f)
            {
                return Plugin.Text("Le pied est sous l’eau.", "The plant is underwater.");
            }

            // The sky check starts 0.55 up so the crop's own ground does not count as a roof.
            if (spec.Habitat == Habitat.OpenSoil && Cover.IsUnderRoof(position + Vector3.up * 0.55f))
            {
                return Plugin.Text("Ce pied a besoin de pousser à ciel ouvert.", "This plant needs open sky.");
            }

            Heightmap.Biome biome = heightmap.GetBiome(position, 0.02f, false);
            if (spec.Habitat == Habitat.Ashlands && (biome != Heightmap.Biome.AshLands || heightmap.IsLava(position, 0.5f)))
            {
                return Plugin.Text("Sol des Ashlands hors lave requis.", "Ashlands soil outside lava required.");
            }

            return spec.Habitat == Habitat.Cold && biome != Heightmap.Biome.Mountain && biome != Heightmap.Biome.DeepNorth
                ? Plugin.Text("Terrain des Montagnes ou du Grand Nord requis.", "Mountain or Deep North ground required.")
                : null;
        }

        /// <summary>
        /// The ray starts 0.1 above the point and reaches 0.35 down, so the floor must lie between
        /// 0.1 above and 0.25 below it. A normal.y of at least 0.5 allows slopes up to 60 degrees.
        /// Colliders under a PlantedCrop, the ghost's included, are skipped so a crop never counts
        /// as a floor.
        /// </summary>
        private static bool HasGround(Vector3 position, int mask)
        {
            int count = Physics.RaycastNonAlloc(position + Vector3.up * 0.1f, Vector3.down, FloorHits, 0.35f, mask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = FloorHits[i];
                if (hit.normal.y >= 0.5f && hit.collider != null && hit.collider.GetComponentInParent<PlantedCrop>() == null)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasStoneShelter(Vector3 point)
        {
            // The game's cover test must first report a roof with at least 0.8 cover. The upward
            // sphere cast then decides whether that roof is stone.
            Cover.GetCoverForPoint(point, out float cover, out bool underRoof, 0.25f);
            if (!underRoof || cover < 0.8f)
            {
                return false;
            }

            int count = Physics.SphereCastNonAlloc(point, 0.1f, Vector3.up, RoofHits, 100f, CoverLayers,
                QueryTriggerInteraction.Ignore);
            // Hits are not sorted, so a stone, marble or ashstone piece anywhere within 100 units
            // above passes, even behind a nearer non-stone roof. Colliders tagged leaky are
            // ignored.
            for (int i = 0; i < count; i++)
            {
                Collider roof = RoofHits[i].collider;
                if (roof == null || roof.CompareTag("leaky"))
                {
                    continue;
                }

                WearNTear wear = roof.GetComponentInParent<WearNTear>();
                if (wear != null && wear.m_materialType is WearNTear.MaterialType.Stone or WearNTear.MaterialType.Marble
                        or WearNTear.MaterialType.Ashstone)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool InMushroomCave(Vector3 position)
        {
            if (!Character.InInterior(position))
            {
                return false;
            }

            // The cave is recognized only by the prefab name of the zone's location.
            Location location = Location.GetZoneLocation(position);
            if (location == null)
            {
                return false;
            }

            string name = Utils.GetPrefabName(location.gameObject);
            return name == "BearCave" || name == "TrollCave02";
        }

        /// <summary>
        /// Uses the larger of the two spacings and measures horizontal distance only, for crops
        /// within 0.6 vertically. A raspberry (1.5) next to a dandelion (0.6) at offset (1, 0, 1)
        /// gives 2 &lt; 2.25, so it is too close.
        /// </summary>
        private static string SpacingProblem(CropSpec spec, Vector3 position)
        {
            foreach (PlantedCrop other in PlantedCrop.ActiveCrops)
            {
                Vector3 offset = other.transform.position - position;
                float spacing = Mathf.Max(spec.Spacing, other.Spec.Spacing);
                if (Mathf.Abs(offset.y) <= 0.6f && offset.x * offset.x + offset.z * offset.z < spacing * spacing)
                {
                    return Plugin.Text("Trop près d’un autre pied.", "Too close to another crop.");
                }
            }

            return null;
        }

        /// <summary>
        /// The order sets which message the player sees: boss first, then site, then spacing.
        /// </summary>
        private static string Problem(PlantedCrop ghost)
        {
            CropSpec spec = ghost.Spec;
            Vector3 position = ghost.transform.position;
            return BossProblem(spec) ?? SiteProblem(spec, position) ?? SpacingProblem(spec, position);
        }

        /// <summary>
        /// A missing ZoneSystem is reported the same way as an unmet boss.
        /// </summary>
        private static string BossProblem(CropSpec spec) => ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(spec.Key)
            ? Plugin.Text("Boss à vaincre dans ce monde\u00a0: " + spec.Boss + ".", "Defeat " + spec.Boss + " in this world.")
            : null;

        /// <summary>
        /// Replaces Location.IsInsideNoBuildLocation inside UpdatePlacementGhost. It answers as the
        /// original does, except for a mushroom ghost inside a bear or troll cave, which is never
        /// treated as being in a no-build zone.
        /// </summary>
        private static bool IsNoBuildLocation(Vector3 position, Player player)
        {
            GameObject ghost = Ghost(player);
            return (ghost == null || !ghost.TryGetComponent(out PlantedCrop crop) || !crop.Spec.IsMushroom ||
                    !InMushroomCave(position))
                   && Location.IsInsideNoBuildLocation(position);
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class ShowBossInCultivator
        {
            private static void Postfix(Hud __instance, Piece piece)
            {
                if (piece && piece.TryGetComponent(out PlantedCrop crop) && BossProblem(crop.Spec) is { } problem)
                {
                    // Appends the boss requirement to the cultivator's piece description while the
                    // key is missing.
                    __instance.m_pieceDescription.text += "\n" + problem;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class ValidatePreview
        {
            /// <summary>
            /// Only downgrades Valid, so the game's own rejection reasons stay in place.
            /// SetGhostValid recolours the ghost to match.
            /// </summary>
            private static void Postfix(Player __instance, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
            {
                if (___m_placementStatus == Player.PlacementStatus.Valid && ___m_placementGhost != null &&
                    ___m_placementGhost.TryGetComponent(out PlantedCrop crop) && Problem(crop) != null)
                {
                    ___m_placementStatus = Player.PlacementStatus.Invalid;
                    SetGhostValid(__instance, false);
                }
            }

            /// <summary>
            /// Before each call to IsInsideNoBuildLocation it pushes the Player (ldarg.0), so the
            /// stack holds position then player, and retargets the call to IsNoBuildLocation.
            /// Labels move to the pushed instruction so that branches aimed at the call still load
            /// the player first.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                MethodInfo noBuild = AccessTools.Method(typeof(Location), nameof(Location.IsInsideNoBuildLocation));
                MethodInfo check = AccessTools.Method(typeof(CropPlacement), nameof(IsNoBuildLocation));
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(noBuild))
                    {
                        CodeInstruction player = new(OpCodes.Ldarg_0);
                        player.labels.AddRange(instruction.labels);
                        instruction.labels.Clear();
                        yield return player;
                        instruction.operand = check;
                    }

                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class ExplainRejectedPlacement
        {
            /// <summary>
            /// Refreshes the ghost first so that Ghost and GetPlacementStatus describe the current
            /// aim. Non-crop pieces, missing ghosts and statuses other than the four listed fall
            /// through to the game. When Problem finds a reason, it is shown centre screen and the
            /// original method is skipped with a false result.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (!piece.TryGetComponent(out PlantedCrop pending))
                {
                    return true;
                }

                UpdateGhost(__instance, true);
                GameObject ghost = Ghost(__instance);
                Player.PlacementStatus status = __instance.GetPlacementStatus();
                if (ghost == null || !ghost.TryGetComponent(out PlantedCrop actual) ||
                    (status != Player.PlacementStatus.Valid && status != Player.PlacementStatus.Invalid &&
                     status != Player.PlacementStatus.NeedDirt && status != Player.PlacementStatus.WrongBiome))
                {
                    return true;
                }

                if (Problem(actual) is not { } problem)
                {
                    return true;
                }

                __instance.Message(MessageHud.MessageType.Center, problem);
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Uproot
        {
            /// <summary>
            /// With the cultivator, a hovered crop is uprooted through its RPC and the game's
            /// removal is skipped. For anything else, NativeCultivatorRemoval decides whether the
            /// game's own removal runs.
            /// </summary>
            private static bool Prefix(Player __instance, PieceTable ___m_buildPieces, ref bool __result)
            {
                if (!Plugin.IsCultivator(___m_buildPieces))
                {
                    return true;
                }

                Piece hover = __instance.GetHoveringPiece();
                if (hover != null && hover.TryGetComponent(out PlantedCrop crop))
                {
                    __result = crop.RequestUproot();
                    return false;
                }

                return Plugin.NativeCultivatorRemoval;
            }
        }
    }
}
