/*
 * Example host: plays the plug-in loader's and the game's part. It loads the plug-in as the loader does, builds a
 * small world of game stand-in objects, lets the scene load its prefabs and runs typed commands, one a line.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Each row is the source prefab name, the item prefab name, the English name and the
        /// French name. A source name ending in "Bush" also gets a berries child below.
        /// </summary>
        private static readonly string[][] Crops =
        [
            ["RaspberryBush", "Raspberry", "Raspberries", "Framboises"],
            ["Pickable_Mushroom", "Mushroom", "Mushroom", "Champignon"],
            ["Pickable_Dandelion", "Dandelion", "Dandelion", "Pissenlit"],
            ["BlueberryBush", "Blueberries", "Blueberries", "Myrtilles"],
            ["Pickable_Mushroom_yellow", "MushroomYellow", "Yellow mushroom", "Champignon jaune"],
            ["Pickable_Thistle", "Thistle", "Thistle", "Chardon"],
            ["CloudberryBush", "Cloudberry", "Cloudberries", "Plaquebières"],
            ["Pickable_Fiddlehead", "Fiddleheadfern", "Fiddlehead", "Crosse de fougère"],
            ["Pickable_SmokePuff", "SmokePuff", "Smoke puff", "Vesse-de-loup"],
            ["LingonberryBush", "Lingonberry", "Lingonberries", "Airelles"],
        ];

        /// <summary>
        /// Each row is a localization key, its English text and its French text, loaded by the
        /// static constructor into the two translation tables.
        /// </summary>
        private static readonly string[][] Words =
        [
            ["piece_plant_healthy", "Healthy", "En bonne santé"],
            ["KEY_Use", "E", "E"],
            ["inventory_pickup", "Pick up", "Ramasser"],
            ["msg_invalidplacement", "Invalid placement", "Placement invalide"],
            ["msg_nobuildzone", "A mystical force stops you", "Une force mystique vous en empêche"],
        ];

        public static readonly Player Player;
        private static readonly Hud Hud;
        private static readonly PieceTable Cultivator;

        /// <summary>
        /// The order matters. The plug-ins are added before the scene wakes, so their Harmony
        /// patches are in place when the ZNetScene Awake postfix runs. The translation tables exist
        /// before the crop loop adds to them. ObjectDB is activated before ZNetScene, so the
        /// postfix can find the cultivator through ObjectDB.instance.
        /// </summary>
        static Host()
        {
            // Every type in the Arboriculteur assembly that carries BepInPlugin gets its own
            // active GameObject. AddComponent wakes it at once, so the plug-in's Awake runs here.
            foreach (Type type in Assembly.Load("Arboriculteur").GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin))))
            {
                new GameObject(type.Name).AddComponent(type);
            }

            // The singletons sit on one active object, and each one's Awake sets its static
            // instance as it is added. The day length of 1800 is in seconds and is what the wait
            // command multiplies by.
            GameObject game = new("Game");
            game.AddComponent<ZNet>();
            game.AddComponent<ZoneSystem>().m_waterLevel = 30f;
            game.AddComponent<EnvMan>().m_dayLengthSec = 1800f;
            game.AddComponent<MessageHud>();
            Hud = game.AddComponent<Hud>();
            // Hud.UpdateBuild writes the selected piece's localized description into this text,
            // and select reads it back.
            Hud.m_pieceDescription = game.AddComponent<TMP_Text>();
            // Both tables are built from Words, and the crop loop then adds item names to these
            // same dictionaries.
            Localization.instance.m_translations["English"] = Words.ToDictionary(w => w[0], w => w[1]);
            Localization.instance.m_translations["French"] = Words.ToDictionary(w => w[0], w => w[2]);

            // Objects under this inactive parent are never woken by AddComponent and are skipped
            // by FindObjectsOfType, so the prefabs stay out of hovering, casts and Starts.
            GameObject prefabs = new("Prefabs");
            prefabs.SetActive(false);
            // ObjectDB and ZNetScene are made inactive so that their Awake, and the plug-in's
            // postfix on the scene, wait until the item and prefab lists are filled.
            ObjectDB objectDB = Inactive<ObjectDB>();
            ZNetScene scene = Inactive<ZNetScene>();
            // One pick effect is shared as the only effect of every Pickable.
            GameObject pickEffect = Child("vfx_Pick", prefabs.transform);
            foreach (string[] crop in Crops)
            {
                GameObject item = Child(crop[1], prefabs.transform);
                // The key is the lowercased item name with a prefix: "Raspberry" gives
                // "item_raspberry", and the item's name "$item_raspberry" localizes to
                // "Raspberries" or "Framboises".
                string word = "item_" + crop[1].ToLowerInvariant();
                item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + word;
                Localization.instance.m_translations["English"][word] = crop[2];
                Localization.instance.m_translations["French"][word] = crop[3];
                objectDB.m_items.Add(item);
                // The source is found by this exact name when the plug-in builds its crop piece
                // from it.
                GameObject source = Child(crop[0], prefabs.transform);
                Pickable pickable = source.AddComponent<Pickable>();
                pickable.m_itemPrefab = item;
                pickable.m_pickEffector.m_effectPrefabs = [pickEffect];
                // "model" must be the source's first child, because the plug-in copies GetChild(0)
                // as each slot's visual.
                Child("model", source.transform);
                // Only the four bush rows get a berries child to hide when picked. The others
                // leave m_hideWhenPicked null.
                if (crop[0].EndsWith("Bush")) pickable.m_hideWhenPicked = Child("berries", source.transform);
                scene.m_prefabs.Add(source);
            }

            // The item must be named "Cultivator", because the plug-in finds the cultivator's
            // piece table by looking up this name in ObjectDB.
            GameObject cultivator = Child("Cultivator", prefabs.transform);
            ItemDrop tool = cultivator.AddComponent<ItemDrop>();
            // The piece table sits on the same item, and the Cultivator field keeps it for the
            // pieces and select commands.
            tool.m_itemData.m_shared.m_buildPieces = Cultivator = cultivator.AddComponent<PieceTable>();
            objectDB.m_items.Add(cultivator);
            // ObjectDB must wake before the scene, whose Awake postfix needs ObjectDB.instance.
            objectDB.gameObject.SetActive(true);
            scene.gameObject.SetActive(true);

            // Equipping stores the cultivator's piece table on the player.
            Player = new GameObject("Player").AddComponent<Player>();
            Player.EquipItem(tool.m_itemData);
            // Tile tops lie 1 unit above their centers: 32 here, over a 40-wide square spanning x
            // from -20 to 20.
            Ground(new Vector3(0f, 31f, 0f), 40f, Heightmap.Biome.Meadows);
            // This tile's top at 28 lies below the water level of 30.
            Ground(new Vector3(25f, 27f, 0f), 10f, Heightmap.Biome.Meadows);
            Ground(new Vector3(60f, 31f, 0f), 20f, Heightmap.Biome.AshLands);
            // A lava amount of 1 makes IsLava true for any threshold below 1.
            Ground(new Vector3(75f, 31f, 0f), 10f, Heightmap.Biome.AshLands).m_lava = 1f;
            Ground(new Vector3(100f, 41f, 0f), 20f, Heightmap.Biome.Mountain);
            // The caves sit at a height of 5000, so their radius of 20 never reaches any point
            // near the ground tiles.
            Cave("BearCave", new Vector3(0f, 5000f, 200f));
            Cave("Crypt", new Vector3(200f, 5000f, 200f));
        }

        /// <summary>
        /// Reads until end of input. Each line is echoed after "&gt; ", followed by its result.
        /// </summary>
        public static void Main()
        {
            for (string line; (line = Console.ReadLine()) != null;) Console.WriteLine("> " + line + "\n" + Run(line));
        }

        public static string Run(string line)
        {
            // Empty entries are dropped, so a blank line gives no first word and returns an empty
            // string.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // A missing argument throws IndexOutOfRangeException, a bad number
                // FormatException, and an unknown material name ArgumentException, and all three
                // end in the catch below. The material name ignores case, as in "roof 0 40 0
                // stone". Point reads the words after the command as x, y and z.
                return words.FirstOrDefault() switch
                {
                    null => "",
                    "lang" => Language(words[1]),
                    "key" => Key(int.Parse(words[1])),
                    "pieces" => string.Join("\n", Cultivator.m_pieces.Select(p => p.GetComponent<Piece>()).Select(p =>
                        L(p.m_name) + ": " + string.Join(", ", p.m_resources.Select(r => r.m_amount + " " + L(r.m_resItem.m_itemData.m_shared.m_name))))),
                    "select" => Select(words[1]),
                    "aim" => Aim(Point(words)),
                    "place" => Place(),
                    "roof" => Roof(Point(words), Enum.Parse<WearNTear.MaterialType>(words[4], true)),
                    "ward" => Ward(Point(words)),
                    "wait" => Wait(double.Parse(words[1], CultureInfo.InvariantCulture)),
                    "hover" => Hover(),
                    "pick" => Pick(int.Parse(words[1])),
                    "remove" => Remove(),
                    _ => "unknown command: " + line,
                };
            }
            catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException)
            {
                return "bad arguments: " + line;
            }
            finally
            {
                // Advancing by zero after every command, even a failed one, runs the Starts of
                // anything the command created, plus any invoke due at the current time, before
                // the next command.
                Time.Advance(0);
            }
        }

        private static string Language(string language)
        {
            // Any name is accepted. With a language that has no table, every $key stays
            // untranslated.
            Localization.instance.SetLanguage(language);
            return "language " + language;
        }

        private static string Key(int key)
        {
            // The number is cast to GlobalKeys as it stands, and adding it a second time changes
            // nothing.
            ZoneSystem.instance.m_globalKeys.Add((GlobalKeys)key);
            return "key " + key + " set";
        }

        private static string Select(string source)
        {
            // Crop pieces are named "Arboriculteur_" plus the source name, so "select
            // RaspberryBush" finds the raspberry piece. No match gives null and the "no crop"
            // reply.
            Piece piece = Cultivator.m_pieces.Find(p => p.name == "Arboriculteur_" + source)?.GetComponent<Piece>();
            if (!piece) return "no crop from " + source;
            Player.m_selectedPiece = piece;
            // UpdateBuild fills the description, which is joined straight after the name with no
            // separator.
            Hud.UpdateBuild(Player);
            return L(piece.m_name) + Hud.m_pieceDescription.text;
        }

        private static string Aim(Vector3 point)
        {
            // Setting the aim and then updating recomputes the placement status, which is returned
            // by name, such as "Valid" or "NoBuildZone".
            Player.m_aim = point;
            Player.UpdatePlacement();
            return Player.GetPlacementStatus().ToString();
        }

        private static string Place()
        {
            if (!Player.m_selectedPiece) return "no crop selected";
            // Clearing the center text first means any text found afterwards came from this
            // attempt. A refusal that shows no message gives "nothing placed".
            MessageHud.instance.m_centerText = null;
            return Player.PlaceSelected() ? "placed " + L(Player.m_selectedPiece.m_name) + " at " + Player.m_aim
                : MessageHud.instance.m_centerText ?? "nothing placed";
        }

        // A 12 by 12 roof gives a point up to 6 units below it a cover of 1.
        private static string Roof(Vector3 point, WearNTear.MaterialType material)
        {
            // The 0.2-thick box is on the "piece" layer, so cover rays hit it. Its Piece component
            // also lets hover and remove find it within 2 units of the aim.
            GameObject roof = Box("Roof", point, new Vector3(12f, 0.2f, 12f), "piece");
            roof.AddComponent<Piece>().m_name = material + " roof";
            roof.AddComponent<WearNTear>().m_materialType = material;
            return material + " roof at " + point;
        }

        private static string Ward(Vector3 point)
        {
            // The ward's radius of 8 blocks any access check whose point lies within 8 plus the
            // checked radius.
            GameObject ward = new("Ward");
            ward.transform.position = point;
            ward.AddComponent<PrivateArea>().m_radius = 8f;
            return "ward of another player at " + point;
        }

        private static string Wait(double days)
        {
            // Days are turned into seconds: "wait 0.5" advances 900 seconds, running every
            // repeating invoke that falls due on the way.
            Time.Advance(days * EnvMan.instance.m_dayLengthSec);
            // The result is the clock in days, so half a day from the start prints "day 0.50".
            return "day " + (Time.timeAsDouble / EnvMan.instance.m_dayLengthSec).ToString("F2", CultureInfo.InvariantCulture);
        }

        private static string Hover()
        {
            Piece piece = Player.GetHoveringPiece();
            if (!piece) return "nothing there";
            // Only hoverables on active objects are gathered. With none, the reply is just the
            // piece name. Otherwise the first line is the first slot's hover name, followed by one
            // hover text per slot.
            Hoverable[] slots = piece.GetComponentsInChildren<Hoverable>();
            return slots.Length == 0 ? L(piece.m_name)
                : string.Join("\n", slots.Select(slot => slot.GetHoverText()).Prepend(slots[0].GetHoverName()));
        }

        private static string Pick(int slot)
        {
            Piece piece = Player.GetHoveringPiece();
            // Inactive children are included so that a slot is still found after picking. No
            // hovered piece gives an empty array and the "no crop slot" reply.
            Interactable[] slots = piece ? piece.GetComponentsInChildren<Interactable>(true) : [];
            if (slot < 0 || slot >= slots.Length) return "no crop slot there";
            // The snapshot of active transforms taken before the pick lets the code below report
            // only what the pick created.
            Transform[] before = Object.FindObjectsOfType<Transform>();
            bool picked = slots[slot].Interact(Player, false, false);
            // Only new root objects are listed, so the children of a spawned object are not listed
            // again. An object with an ItemDrop is shown as a drop with its name, stack and
            // position, and anything else as an effect by object name.
            return string.Join("\n", Object.FindObjectsOfType<Transform>().Except(before).Where(t => t.parent == null)
                .Select(t => t.GetComponent<ItemDrop>() is { } drop
                    ? "drop " + L(drop.m_itemData.m_shared.m_name) + " x" + drop.m_itemData.m_stack + " at " + t.position
                    : "effect " + t.gameObject.name)
                .Prepend(picked ? "picked" : "nothing to pick"));
        }

        private static string Remove()
        {
            Piece piece = Player.GetHoveringPiece();
            if (!piece) return "nothing to remove";
            // The name is read before removal, because the piece may be destroyed by then.
            string name = L(piece.m_name);
            // Whether the piece still exists is checked apart from the returned flag, so the reply
            // tells what was reported and what actually happened.
            return (Player.RemoveHovered() ? "removed; " : "refused; ") + name + (piece ? " stays" : " is gone");
        }

        private static string L(string text) => Localization.instance.Localize(text);

        /// <summary>
        /// Invariant culture makes "1.5" parse the same whatever the machine's locale.
        /// </summary>
        private static Vector3 Point(string[] words) => new(float.Parse(words[1], CultureInfo.InvariantCulture),
            float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));

        /// <summary>
        /// The new object has no components when it is parented, so parenting wakes nothing.
        /// Components added later see the inactive ancestor.
        /// </summary>
        private static GameObject Child(string name, Transform parent)
        {
            GameObject child = new(name);
            child.transform.parent = parent;
            return child;
        }

        /// <summary>
        /// The holder is deactivated before the component is added, so its Awake waits until the
        /// holder is set active.
        /// </summary>
        private static T Inactive<T>() where T : Component
        {
            GameObject holder = new(typeof(T).Name);
            holder.SetActive(false);
            return holder.AddComponent<T>();
        }

        private static GameObject Box(string name, Vector3 center, Vector3 size, string layer)
        {
            // The layer index comes from the name. A name the stub does not know gives -1.
            GameObject box = new(name) { layer = LayerMask.NameToLayer(layer) };
            box.transform.position = center;
            box.AddComponent<BoxCollider>().size = size;
            return box;
        }

        /// <summary>
        /// A square of terrain 2 units thick, its top 1 unit above center.
        /// </summary>
        private static Heightmap Ground(Vector3 center, float width, Heightmap.Biome biome)
        {
            // Heightmap.Covers measures the tile from this collider's size, so the box's width
            // also sets the biome's extent.
            Heightmap heightmap = Box(biome + " ground", center, new Vector3(width, 2f, width), "terrain").AddComponent<Heightmap>();
            heightmap.m_biome = biome;
            return heightmap;
        }

        /// <summary>
        /// An interior no-build location of radius 20 with a floor whose top lies at its position.
        /// </summary>
        private static void Cave(string name, Vector3 position)
        {
            GameObject cave = new(name);
            cave.transform.position = position;
            Location location = cave.AddComponent<Location>();
            (location.m_radius, location.m_noBuild, location.m_interior) = (20f, true, true);
            // The 40-wide floor spans the location's diameter.
            Box(name + " floor", position - new Vector3(0f, 0.5f, 0f), new Vector3(40f, 1f, 40f), "Default");
        }
    }
}
