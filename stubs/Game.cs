/*
 * Stand-in for the survival game that hosts the plug-in, not the game itself: the types and members that src/
 * and example/ call, each doing the game's plain part in-process. There is one player, network objects run
 * their RPCs locally as owner, and every ward belongs to someone else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public enum GlobalKeys { }

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Split("(Clone)")[0];
}

public sealed class Localization
{
    public static readonly Localization instance = new();
    public readonly Dictionary<string, Dictionary<string, string>> m_translations = [];
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)",
        m => m_translations.GetValueOrDefault(m_language)?.GetValueOrDefault(m.Groups[1].Value) ?? m.Value);
}

public class Character : MonoBehaviour
{
    public static bool InInterior(Vector3 position) => Location.GetZoneLocation(position) is { m_interior: true };
}

public class Humanoid : Character { }

public sealed class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NoBuildZone, WrongBiome, NeedDirt }

    public Vector3 m_aim;
    public Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private PieceTable m_buildPieces;
    private bool m_placementGhostValid;

    public void EquipItem(ItemDrop.ItemData item) => m_buildPieces = item.m_shared.m_buildPieces;
    public void UpdatePlacement() => UpdatePlacementGhost(false);
    public bool PlaceSelected() => TryPlacePiece(m_selectedPiece);
    public bool RemoveHovered() => RemovePiece();
    public PlacementStatus GetPlacementStatus() => m_placementStatus;
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);

    /// <summary>
    /// The hovered piece here is the nearest active Piece within 2 units of m_aim, not one found
    /// along the player's look ray as in the game.
    /// </summary>
    public Piece GetHoveringPiece() => Object.FindObjectsOfType<Piece>()
        .Where(p => p.gameObject != m_placementGhost && Vector3.Distance(p.transform.position, m_aim) < 2f)
        .MinBy(p => Vector3.Distance(p.transform.position, m_aim));

    /// <summary>
    /// The ghost is made with network init disabled, so it is never a live network object.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost && (!m_selectedPiece || Utils.GetPrefabName(m_placementGhost) != m_selectedPiece.gameObject.name))
        {
            Object.Destroy(m_placementGhost);
        }

        if (!m_selectedPiece)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }

        if (!m_placementGhost)
        {
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Object.Instantiate(m_selectedPiece.gameObject, m_aim, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
        }

        m_placementGhost.transform.position = m_aim;
        // Only no-build locations are tested, so WrongBiome and NeedDirt are never set in this
        // stub, unlike the game, which makes many more placement checks.
        m_placementStatus = Location.IsInsideNoBuildLocation(m_aim) ? PlacementStatus.NoBuildZone : PlacementStatus.Valid;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center,
                m_placementStatus == PlacementStatus.NoBuildZone ? "$msg_nobuildzone" : "$msg_invalidplacement");
            return false;
        }

        // No resources are taken from the player, unlike the game's placement.
        Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, Quaternion.identity);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece()
    {
        Piece piece = GetHoveringPiece();
        if (!piece) return false;
        // The piece is destroyed outright, with none of the game's removal checks and no return of
        // its resources.
        Object.Destroy(piece.gameObject);
        return true;
    }
}

public sealed class Hud : MonoBehaviour
{
    public TMP_Text m_pieceDescription;

    public void UpdateBuild(Player player)
    {
        if (player.m_selectedPiece) SetupPieceInfo(player.m_selectedPiece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece) => m_pieceDescription.text = Localization.instance.Localize(piece.m_description);
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;
    public string m_centerText;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        // Messages other than center ones are dropped, unlike the game, which shows them.
        if (type == MessageType.Center) m_centerText = Localization.instance.Localize(text);
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private void Awake() => instance = this;
    public DateTime GetTime() => new(TimeSpan.FromSeconds(Time.timeAsDouble).Ticks);
}

public sealed class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec;
    private void Awake() => instance = this;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel;
    public readonly HashSet<GlobalKeys> m_globalKeys = [];
    private void Awake() => instance = this;
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public sealed class ZDO
{
    private readonly Dictionary<string, long> m_values = [];
    public int GetInt(string name) => (int)GetLong(name);
    public long GetLong(string name) => m_values.GetValueOrDefault(name);
    public void Set(string name, long value) => m_values[name] = value;
}

public sealed class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private readonly Dictionary<string, Delegate> m_rpcs = [];
    private ZDO m_zdo;

    private void Awake() => m_zdo = m_forceDisableInit ? null : new ZDO();
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;
    public void Register(string name, Action<long> handler) => m_rpcs[name] = handler;
    public void Register<T>(string name, Action<long, T> handler) => m_rpcs[name] = handler;
    public void InvokeRPC(string method, params object[] parameters) => m_rpcs[method].DynamicInvoke([0L, .. parameters]);

    public void Destroy()
    {
        m_zdo = null;
        Object.Destroy(gameObject);
    }
}

/// <summary>
/// A terrain tile of one biome over the x-z extent of its box collider; m_lava is its lava amount.
/// </summary>
public sealed class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows, Mountain, AshLands, DeepNorth }

    public Biome m_biome;
    public float m_lava;

    public static Heightmap FindHeightmap(Vector3 point) => Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => h.Covers(point));
    /// <summary>
    /// The point and the ocean arguments are ignored, so the whole tile has one biome, unlike the
    /// game, which finds the biome at each point.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel, bool waterAlwaysOcean) => m_biome;
    /// <summary>
    /// The point is ignored, and the tile's single lava amount is compared instead of lava at that
    /// spot.
    /// </summary>
    public bool IsLava(Vector3 point, float lavaValue) => m_lava > lavaValue;

    private bool Covers(Vector3 point)
    {
        Vector3 size = GetComponent<BoxCollider>().size, offset = point - transform.position;
        return MathF.Abs(offset.x) <= size.x / 2f && MathF.Abs(offset.z) <= size.z / 2f;
    }
}

/// <summary>
/// Cover is the share of 18 rays (up, down, and eight each at 45 degrees above and below) that hit something
/// within 30 units; a roof is whatever the upward ray hits.
/// </summary>
public static class Cover
{
    private static readonly int Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    private static readonly RaycastHit[] Hits = new RaycastHit[1];
    private static readonly Vector3[] Rays = [Vector3.up, Vector3.down, .. Enumerable.Range(0, 16).Select(i =>
        new Vector3(MathF.Cos(i * MathF.PI / 4f) * 0.7071f, i < 8 ? 0.7071f : -0.7071f, MathF.Sin(i * MathF.PI / 4f) * 0.7071f))];

    public static bool IsUnderRoof(Vector3 startPos) => Hit(startPos, Vector3.up, 0f);

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float minDistance = 0.25f)
    {
        coverPercentage = Rays.Count(ray => Hit(startPos, ray, minDistance)) / (float)Rays.Length;
        underRoof = IsUnderRoof(startPos);
    }

    private static bool Hit(Vector3 point, Vector3 ray, float start) =>
        Physics.RaycastNonAlloc(point + ray * start, ray, Hits, 30f, Mask, QueryTriggerInteraction.Ignore) > 0;
}

public sealed class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Marble, Ashstone }

    public MaterialType m_materialType;
}

public sealed class Location : MonoBehaviour
{
    public float m_radius;
    public bool m_noBuild, m_interior;

    public static Location GetZoneLocation(Vector3 point) => Object.FindObjectsOfType<Location>()
        .FirstOrDefault(l => Vector3.Distance(l.transform.position, point) <= l.m_radius);

    public static bool IsInsideNoBuildLocation(Vector3 point) => GetZoneLocation(point) is { m_noBuild: true };
}

public sealed class PrivateArea : MonoBehaviour
{
    public float m_radius;

    /// <summary>
    /// The flash and wardCheck arguments are ignored.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) => Object.FindObjectsOfType<PrivateArea>()
        .All(ward => Vector3.Distance(ward.transform.position, point) > ward.m_radius + radius);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public SharedData m_shared = new();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = [];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) =>
        m_effectPrefabs.Select(prefab => Object.Instantiate(prefab, basePos, baseRot)).ToArray();
}

public sealed class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab, m_hideWhenPicked;
    public EffectList m_pickEffector = new();
}

public sealed class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public Requirement[] m_resources = [];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = [];
}

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = [];
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = [];

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}
