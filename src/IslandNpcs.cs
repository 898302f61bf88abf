/*
 * Builds the island's population as network copies of the game's own NPCs and then keeps it
 * running. ReadConfig turns the island's JSON files into named spots, homes, desks, building
 * footprints, road points and one Rec per person, each with a day of Slots. Build copies a
 * template NPC for each Rec under an inactive holder and gives it an identity, a look, a home and
 * one copied schedule action per slot; it then adds PoliceCount officer copies when the game has
 * officers, pairs up conversations and acquaintances, and starts SpawnWhenServer. OnIslandReady
 * has to run once the island's colliders and navmesh exist: it waits for the spawn, drops spots
 * without a height onto the ground, places homes, doors and personal spots, and warps each person
 * to the slot the clock gives. Tick then parks or unparks office staff by the staff level, opens
 * doors for people walking nearby and restarts stuck schedules. All state is static and shared,
 * and Build calls Clear before it starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Core.Avatar.Properties;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Breakwater
{
    // The people of the island, built from the island's own data files.
    //
    // Every one of them is a copy of one of the game's own NPCs, given a new identity, the
    // look the data describes, a home, and a day of schedule actions copied from the game's
    // own patterns. Extra police officers are copied the same way.

    public static class IslandNpcs
    {
        /// <summary>
        /// A person's record. It holds their identity and look from the data, and once Build has
        /// made their copy, its GameObject, NPC and schedule manager. It also carries the flags
        /// that Place, Park, Tick and Unstick read and set.
        /// </summary>
        public class Rec
        {
            /// <summary>
            /// id comes from IdOf(name). home is an anchor or home name from the data: HomeOffice
            /// for office staff, and for a dealer still the data's home, although the dealer lives
            /// in their own "dealer:" home. seat is a key into seats. topHex is an HTML colour
            /// string, used only for a shirt Look adds.
            /// </summary>
            public string id, first, last, role, home, seat, topHex;
            /// <summary>
            /// Both are cloned JsonElements, so they stay readable after the JsonDocument they came
            /// from is disposed. They are read only when hasLook is true.
            /// </summary>
            public JsonElement naked, outfit;
            /// <summary>
            /// female is decided in Build, before any copy is made, from the hair ids and the naked
            /// Gender value. It chooses the template list and the underwear swap in Look.
            /// </summary>
            public bool hasLook, female;
            public GameObject go;
            public NPC npc;
            public NPCScheduleManager sched;      // the schedule's own manager
            /// <summary>
            /// The person's position in All, set in Build. It rotates the template choice, gives
            /// the network scene id and drives the office neighbour test in Neighbours, and it keys
            /// the stuck counters in Unstick.
            /// </summary>
            public int index;
            /// <summary>
            /// True while an office worker is kept inside the office building with their schedule
            /// off. Unstick, EnforceAll, Refresh, StaffIn and the door walker list all skip parked
            /// people.
            /// </summary>
            public bool parked;
            public bool placed;     // the person has been put somewhere
            public bool hasPictures;   // impostor and mugshot both, once those have been loaded
            public bool isDealer;      // made from the game's own dealer
            public Customer customer;   // the template's customer component, where it has one
            public AvatarSeatSet seatSet;   // the seat they sit on
            /// <summary>
            /// A name without a space gives first = name and last = "", and Trim then leaves Name
            /// equal to first.
            /// </summary>
            public string Name { get { return (first + " " + last).Trim(); } }
            public string[] extra = new string[0];   // clothing put on after everything else
            /// <summary>
            /// The finished day from FillDay, or the single all-day home slot MakeDealer sets.
            /// Schedule makes one action per entry, in this order.
            /// </summary>
            public readonly List<Slot> slots = new List<Slot>();
            public int level = 1;                     // the staff level from which an office worker is in
            /// <summary>
            /// Text from failures that are only noted (GUID, parking, placing and so on), appended
            /// to the person's entry in Detail.
            /// </summary>
            public string report = "";
            /// <summary>
            /// Each slot paired with the action copied for it, so Where and Seated can find a
            /// slot's action by reference.
            /// </summary>
            public readonly List<(Slot, NPCAction)> actions = new List<(Slot, NPCAction)>();
        }
        // One slot of a person's day - each one becomes its own copied schedule action, so two
        // people never share an action.
        public class Slot
        {
            public int start, end;        // minutes of the day
            public string kind;           // stand | sit | talk | smoke | home
            public string spot;           // a spot's name, or a home's name for "home"
            public string partner;        // for a talk: the id of the person they talk with
            public Transform at;          // where they go, once this has been established
        }
        /// <summary>
        /// Every person, in the order ReadConfig read them. Office staff are appended after
        /// everyone else, so their indexes are contiguous, which Neighbours relies on.
        /// </summary>
        public static readonly List<Rec> All = new List<Rec>();
        /// <summary>
        /// Filled by Build with the officer copies once they are active. SpawnWhenServer, OpenDoors
        /// and SurfaceCheck read it.
        /// </summary>
        public static readonly List<PoliceOfficer> Officers = new List<PoliceOfficer>();

        /// <summary>
        /// Build makes this many officer copies, cycling through the game's own officers.
        /// OfficerNames has as many entries, so each copy gets a different surname and id.
        /// </summary>
        public const int PoliceCount = 15;
        /// <summary>
        /// The home and spot name shared by every office worker. MakeHome titles it "Channel
        /// House", and Park enters it.
        /// </summary>
        private const string HomeOffice = "bw.home.office";
        /// <summary>
        /// A fixed layer mask for the downward ground raycasts, also visible to the rest of the
        /// assembly.
        /// </summary>
        internal const int GroundMask = -526545;

        /// <summary>
        /// The active parent of everything made here once Build finishes. Destroying it in Clear
        /// takes every copy, spot, seat and home with it.
        /// </summary>
        private static GameObject root;
        /// <summary>
        /// built is set once Build completes without an exception. spawned is set once
        /// SpawnWhenServer finishes in either role. placed is set once OnIslandReady finishes.
        /// guest is set when this game is not the server.
        /// </summary>
        private static bool built, spawned, placed, guest;
        /// <summary>
        /// The office entrance's outside and inside points from properties.json. hasOffice is set
        /// only when the "spawn" anchor was found, and only then does HomeOffice get a spot.
        /// </summary>
        private static Vector3 officeOutside, officeInside;
        private static bool hasOffice;
        /// <summary>
        /// Exists only while Build runs. It is created inactive, so copies made under it don't run
        /// until they are moved to root.
        /// </summary>
        private static GameObject holder;
        // The game's own actions and door that every copy is made from.
        private static NPCAction protoStand, protoSmoke, protoHome, protoSit, protoTalk;
        /// <summary>
        /// The door of the first native NPC found staying in a building. MakeHome copies it, and
        /// when it is null every home gets an empty door list.
        /// </summary>
        private static StaticDoor protoDoor;

        /// <summary>
        /// Connections is set by Neighbours and TalkPlaces by MakeTalks. DoorsOnWalls and
        /// DoorsModelled are counted by PlaceHome as dealers' doors are put on a wall or on a
        /// modelled door.
        /// </summary>
        public static int Connections;
        public static int DoorsOnWalls;
        public static int DoorsModelled;
        public static int TalkPlaces;
        /// <summary>
        /// Status strings for the console and the log. Each is overwritten by the step it names,
        /// and Clear resets these three.
        /// </summary>
        public static string Report = "island npcs not built";
        public static string SpawnReport = "not spawned";
        public static string PlaceReport = "not placed";
        public static string DoorNotes = "";
        public static string VisitorReport = "";
        public static string DeskReport = "";
        /// <summary>
        /// How many stand actions Vary gave each prop kind: "drink", "phone", "smoke" or "none". It
        /// is not among what Clear resets.
        /// </summary>
        public static readonly Dictionary<string, int> VaryCount = new Dictionary<string, int>();
        /// <summary>
        /// When false, talk slots get the walking pattern instead of the conversation pattern. It
        /// is read only while Schedule runs, so a change takes effect at the next Build.
        /// </summary>
        public static bool UseConversations = true;
        /// <summary>
        /// The sitting point's height above a desk position, read when MakeSeat builds a seat.
        /// </summary>
        public static float SitHeight = 0.3f;

        /// <summary>
        /// Surnames indexed by officer number k. Each one also forms an officer's id.
        /// </summary>
        private static readonly string[] OfficerNames = { "Reyes", "Okafor", "Lindqvist", "Marsh", "Tanaka", "Doyle", "Brennan", "Castillo", "Haugen", "Novak", "Quinn", "Ferreira", "Walsh", "Iqbal", "Sutherland" };
        /// <summary>
        /// Template NPC ids. MakeCivilian starts at the person's index and moves on to the next
        /// when one is not found.
        /// </summary>
        private static readonly string[] MaleTemplates = { "trent_sherman", "ludwig_meyer" };
        private static readonly string[] FemaleTemplates = { "donna_martin", "joyce_ball", "lucy_pennington" };
        /// <summary>
        /// Hair avatar object ids. Any of them in a person's naked look marks that person female in
        /// Build.
        /// </summary>
        private static readonly HashSet<string> FemaleHair = new HashSet<string> { "side-partbob", "lowbun", "longcurlyhair", "longhair", "ponytail", "highbun", "bun", "bob" };

        /// <summary>
        /// Filled from scamazon.json. It is cleared and refilled only when that file parses up to
        /// its "staff" list, and IsScamazon matches against it by full name.
        /// </summary>
        public static readonly List<(string name, string role, int hireLevel, float wage, string post)> ScamazonStaff = new List<(string name, string role, int hireLevel, float wage, string post)>();
        /// <summary>
        /// Person id to the work spot made for them in ReadConfig.
        /// </summary>
        public static readonly Dictionary<string, Transform> ScamazonWork = new Dictionary<string, Transform>();
        /// <summary>
        /// Full name to gang name from gangs.json. GangBikes holds the file's bike entries, cloned,
        /// for use elsewhere.
        /// </summary>
        public static readonly Dictionary<string, string> Gang = new Dictionary<string, string>();
        public static readonly List<JsonElement> GangBikes = new List<JsonElement>();

        /// <summary>
        /// Every named spot Transform, each parented to root. The first Spot call for a name fixes
        /// its starting position and whether it has a height.
        /// </summary>
        private static readonly Dictionary<string, Transform> spots = new Dictionary<string, Transform>();
        // Whether a spot's position was given with its own height.
        private static readonly Dictionary<string, bool> spotHasY = new Dictionary<string, bool>();
        /// <summary>
        /// Home name to its building and door, where the door is null if no door pattern was found.
        /// The names are the data's homes, "dealer:" + id homes and HomeOffice.
        /// </summary>
        private static readonly Dictionary<string, (NPCEnterableBuilding, StaticDoor)> homes = new Dictionary<string, (NPCEnterableBuilding, StaticDoor)>();
        /// <summary>
        /// Desk anchors of the "channel" unit, keyed by anchor name. yawDeg is turned into the
        /// facing (cos, 0, sin) in SeatSpot and MakeSeat.
        /// </summary>
        private static readonly Dictionary<string, (Vector3 pos, float yawDeg)> seats = new Dictionary<string, (Vector3, float)>();
        /// <summary>
        /// A building footprint. lo and hi are its x and z corners, with the Vector2's y holding z,
        /// and ground is its floor height.
        /// </summary>
        private class Bld { public Vector2 lo, hi; public float ground; }
        private static readonly Dictionary<string, Bld> buildings = new Dictionary<string, Bld>();
        private static readonly List<Vector3> roadPts = new List<Vector3>();   // every road point, for the distance from the island's own road
        private static readonly List<Vector3> counters = new List<Vector3>();  // the shops' tills
        // Where a person comes up to a unit's own door: the entrance and the way out from it.
        private static readonly Dictionary<string, (Vector3 outside, Vector3 across)> unitFronts = new Dictionary<string, (Vector3, Vector3)>();
        // The anchors named in the people's own file - each user of one is given a spot of their own.
        private static readonly HashSet<string> anchorNames = new HashSet<string>();

        /// <summary>
        /// A personal spot that OnIslandReady places later. It holds the transform, the anchor it
        /// copies, k (how many used the anchor before, so 0 for the first user) and whether it is a
        /// clerk who goes behind a till.
        /// </summary>
        private class Personal { public Transform t; public string anchor; public int k; public bool clerk; }
        private static readonly List<Personal> personals = new List<Personal>();

        // How many people are using each anchor.
        private static readonly Dictionary<string, int> users = new Dictionary<string, int>();
        // The ids given the island as their region - the island's own people, not its officers.
        private static readonly HashSet<string> islanders = new HashSet<string>();
        /// <summary>
        /// "dealer:" + id to the home the data gave that dealer, so PlaceHome can find the dealer's
        /// building by the data's anchor.
        /// </summary>
        private static readonly Dictionary<string, string> homeAlias = new Dictionary<string, string>();
        /// <summary>
        /// The door leaf mesh copy made for each dealer home key, so WallDoor adds at most one per
        /// key.
        /// </summary>
        private static readonly Dictionary<string, GameObject> doorLooks = new Dictionary<string, GameObject>();
        /// <summary>
        /// Dealer id to a modelled door's foot position and flat outward normal from
        /// dealer-doors.json.
        /// </summary>
        private static readonly Dictionary<string, (Vector3, Vector3)> modelledDoors = new Dictionary<string, (Vector3, Vector3)>();
        // Materials that are not plain wall - nothing is put on them.
        private static readonly Regex NotWall = new Regex("glass|glaz|window|atlas|frame|trim|door|sign|neon|pane|shutter|awning|fascia|poster|notice", RegexOptions.IgnoreCase);
        /// <summary>
        /// Every conversation action Schedule made, with its person and slot. MakeTalks pairs them
        /// and Conversing counts the active ones.
        /// </summary>
        private static readonly List<(Rec, Slot, NPCEvent_Conversate)> talks = new List<(Rec, Slot, NPCEvent_Conversate)>();

        /// <summary>
        /// Counts people and officers whose NetworkObject reports itself spawned. A destroyed
        /// object or a missing component is passed over by the catch.
        /// </summary>
        public static int Spawned
        {
            get
            {
                int n = 0;
                foreach (Rec r in All)
                {
                    try { if (r.go != null && r.go.GetComponent<NetworkObject>().IsSpawned) n++; }
                    catch { }
                }
                foreach (PoliceOfficer p in Officers)
                {
                    try { if (p != null && p.GetComponent<NetworkObject>().IsSpawned) n++; }
                    catch { }
                }
                return n;
            }
        }

        // Placed, or nothing built to place.
        public static bool Ready { get { return placed || !built; } }

        // Anchors whose place is named differently in the buildings' file.
        private static readonly Dictionary<string, string> PoiAlias = new Dictionary<string, string>()
        {
            { "crown-return.01", "lot-1200023" },
            { "crown-return.02", "lot-2670046" },
            { "crown-return.03", "lot-3250046" },
        };

        // Where a building's front is: its door and a point just outside it, found once per place.
        private static readonly Dictionary<string, (Vector3 at, Vector3 face, bool entrance)> fronts = new Dictionary<string, (Vector3, Vector3, bool)>();
        /// <summary>
        /// Clerk places that BehindCounter could not reach on the navmesh from their anchor, kept
        /// for use elsewhere.
        /// </summary>
        public static readonly List<Vector3> Enclosed = new List<Vector3>();

        /// <summary>
        /// Tallies of how Front and BehindCounter found each place, printed by FrontReport and
        /// reset by Clear.
        /// </summary>
        private static int frontDoors, frontUnits, frontSides, frontStale;
        private static int clerks, clerksWalk;

        // Set to force the staff level; otherwise it follows Blunder's.
        public static int ForceStaffLevel = -1;
        /// <summary>
        /// The unscaled time before which Tick does nothing.
        /// </summary>
        private static float nextTick;
        /// <summary>
        /// The last staff level Tick acted on, as a string. Clear sets it to null, so the first
        /// Tick after a rebuild applies the level.
        /// </summary>
        private static string staffKey;

        /// <summary>
        /// "08:30" gives 8 * 60 + 30 = 510. A string without exactly one colon, or with a part that
        /// is not a number, gives -1, which ReadConfig treats as a slot to skip.
        /// </summary>
        static int Minutes(string hhmm)
        {
            string[] q = hhmm.Split(':');
            return q.Length == 2 && int.TryParse(q[0], out int h) && int.TryParse(q[1], out int m) ? h * 60 + m : -1;
        }
        // The 24-hour number the game's schedules use - 830 for 08:30.
        static int Clock(int minutes)
        {
            // Brings any count into 0-1439 first, negatives included: -30 becomes 1410, which
            // gives 2330, and 1440 gives 0.
            minutes = ((minutes % 1440) + 1440) % 1440;
            return minutes / 60 * 100 + minutes % 60;
        }

        /// <summary>
        /// r, g and b are required and throw when they are missing. A missing alpha means opaque.
        /// </summary>
        static Color Col(JsonElement c)
        {
            return new Color(c.GetProperty("r").GetSingle(), c.GetProperty("g").GetSingle(), c.GetProperty("b").GetSingle(),
                c.TryGetProperty("a", out JsonElement a) ? a.GetSingle() : 1f);
        }

        // A fixed GUID for a key, so the same person or home is the same on every machine and every load.
        static string Guid(string key)
        {
            // MD5 over "breakwater:" + key gives the same 16 bytes for the same key. Two of those
            // bytes have some bits forced before they become a Guid, so equal keys always produce
            // equal GUID strings.
            using (MD5 md5 = MD5.Create())
            {
                byte[] h = md5.ComputeHash(Encoding.UTF8.GetBytes("breakwater:" + key));
                h[6] = (byte)(h[6] & 0x0f | 0x40);
                h[8] = (byte)(h[8] & 0x3f | 0x80);
                return new System.Guid(h).ToString();
            }
        }

        /// <summary>
        /// Returns null for an unknown name, whereas indexing spots directly would throw.
        /// </summary>
        public static Transform SpotT(string name)
        {
            return spots.TryGetValue(name, out Transform t) ? t : null;
        }

        static bool IsScamazon(string name)
        {
            foreach (var s in ScamazonStaff) if (s.name == name) return true;
            return false;
        }

        public static string IdOfName(string name) { return IdOf(name); }

        /// <summary>
        /// The first match by full Name, so when names repeat the earliest person is returned.
        /// </summary>
        public static Rec FindRec(string name)
        {
            foreach (Rec r in All) if (r.Name == name) return r;
            return null;
        }

        /// <summary>
        /// The position a home slot for r.home resolves to through Where: the home building's
        /// position if that home exists, otherwise the spot's. Any failure gives Vector3.zero.
        /// </summary>
        public static Vector3 HomeFront(Rec r)
        {
            try { return Where(r, new Slot { kind = "home", spot = r.home }); }
            catch { return Vector3.zero; }
        }

        /// <summary>
        /// Only placed, unparked people are pushed back into their schedule's state, and any
        /// failure is ignored.
        /// </summary>
        public static void Refresh(Rec r)
        {
            if (r?.npc == null || r.parked || !r.placed) return;
            try { r.sched?.EnforceState(true); } catch { }
        }

        /// <summary>
        /// Lowercases the name and turns each character that is not a letter or digit into an
        /// underscore: "Ann Lee-Smith" becomes "bw_ann_lee_smith". Names that differ only in
        /// punctuation or spacing get the same id.
        /// </summary>
        static string IdOf(string name)
        {
            var sb = new StringBuilder("bw_");
            foreach (char ch in name.ToLowerInvariant()) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// A known name returns its existing transform and ignores raw and hasY. root must exist,
        /// so this can only be called during Build. A spot made with hasY false is later dropped
        /// onto the ground by OnIslandReady.
        /// </summary>
        static Transform Spot(string name, Vector3 raw, bool hasY)
        {
            if (spots.TryGetValue(name, out Transform t)) return t;
            var go = new GameObject("BW spot " + name);
            go.transform.SetParent(root.transform, false);
            go.transform.position = raw;
            spots[name] = go.transform;
            spotHasY[name] = hasY;
            return go.transform;
        }

        // Each user of a shared anchor gets a spot of their own at it.
        static Transform PersonalSpot(string anchor, Rec r)
        {
            // k is the number of earlier users of the anchor: the first user gets 0 and the next
            // gets 1. PlacePersonal uses k to choose the ring position.
            int k = users.TryGetValue(anchor, out int n) ? n : 0;
            users[anchor] = k + 1;
            // The personal spot starts at the anchor's unsettled position and is not itself
            // settled (hasY false is ignored by nothing here, but PlacePersonal overwrites its
            // position from the settled anchor).
            Transform t = Spot(anchor + " @ " + r.id, spots[anchor].position, false);
            // A clerk is a "staff" role at an anchor ending ".work"; PlacePersonal puts those
            // behind the nearest till.
            personals.Add(new Personal { t = t, anchor = anchor, k = k, clerk = r.role == "staff" && anchor.EndsWith(".work") });
            return t;
        }

        /// <summary>
        /// Reads the island's files in a fixed order and skips any that are missing. The
        /// dealer-doors, Scamazon, gang, clerk and visitor sections catch and log their own parse
        /// errors. An error in the buildings, shops, properties, people or office files propagates
        /// to Build, which reports it. The order matters: the till and visitor door spots must
        /// exist, and GasMarts.Clerks must be filled, before the people's slots look them up.
        /// </summary>
        static void ReadConfig(string islandDir)
        {
            // The buildings' footprints and floors.
            string blds = Path.Combine(islandDir, "island-buildings.json");
            // Footprints are keyed by building name, which is what Poi returns for an anchor.
            if (File.Exists(blds))
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(blds)))
                    foreach (JsonProperty b in doc.RootElement.GetProperty("buildings").EnumerateObject())
                        buildings[b.Name] = new Bld
                        {
                            lo = new Vector2(b.Value.GetProperty("lo")[0].GetSingle(), b.Value.GetProperty("lo")[1].GetSingle()),
                            hi = new Vector2(b.Value.GetProperty("hi")[0].GetSingle(), b.Value.GetProperty("hi")[1].GetSingle()),
                            ground = b.Value.GetProperty("ground").GetSingle()
                        };
            }

            // Each dealer's own modelled door: its foot and its outward normal.
            string dds = Path.Combine(islandDir, "dealer-doors.json");
            if (File.Exists(dds))
            {
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(dds)))
                        foreach (JsonElement d in doc.RootElement.GetProperty("doors").EnumerateArray())
                        {
                            JsonElement f = d.GetProperty("foot");
                            JsonElement n = d.GetProperty("normal");
                            // The normal is converted like a position and then flattened. A normal
                            // pointing almost straight up or down is left with under 0.1 of length
                            // and skipped.
                            Vector3 nrm = Util.FromBlender(new Vector3(n[0].GetSingle(), n[1].GetSingle(), 0));
                            nrm.y = 0;
                            if (nrm.sqrMagnitude < 0.01f) continue;
                            // The key goes through IdOf, so it matches the dealer Rec's id, which
                            // PlaceHome strips from "dealer:" + id.
                            modelledDoors[IdOf(d.GetProperty("dealer").GetString())] = (
                                Util.FromBlender(new Vector3(f[0].GetSingle(), f[1].GetSingle(), f[2].GetSingle())),
                                nrm.normalized);
                        }
                }
                catch (Exception e) { BreakwaterMod.Log.Warning("dealer-doors.json: " + e.Message); }
            }

            // Each shop's own till.
            string shops = Path.Combine(islandDir, "shops.json");
            if (File.Exists(shops))
            {
                // Entries without a "pos" are skipped. Each till is kept only as a position, for
                // BehindCounter's nearest-till search.
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(shops)))
                    foreach (JsonElement s in doc.RootElement.EnumerateArray())
                        if (s.TryGetProperty("pos", out JsonElement pp))
                            counters.Add(Util.FromBlender(new Vector3(pp[0].GetSingle(), pp[1].GetSingle(), pp[2].GetSingle())));
            }
            // The tenanted units' own entrances - the outside spawn and the way out from the inside one.
            string props = Path.Combine(islandDir, "properties.json");
            if (File.Exists(props))
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(props)))
                    foreach (var u in doc.RootElement.GetProperty("units").EnumerateObject())
                    {
                        // Only a unit with both anchors, at different horizontal positions, gets a
                        // front. across points from the inside spawn to the outside one, flattened
                        // and normalised.
                        Vector3? outside = null, lobby = null;
                        if (u.Value.TryGetProperty("anchors", out JsonElement an))
                            foreach (JsonElement a in an.EnumerateArray())
                            {
                                string nm = a.GetProperty("name").GetString();
                                JsonElement p = a.GetProperty("position");
                                Vector3 v = Util.FromBlender(new Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle()));
                                if (nm == "spawn") outside = v;
                                else if (nm == "interior_spawn") lobby = v;
                            }
                        if (outside.HasValue && lobby.HasValue)
                        {
                            Vector3 across = outside.Value - lobby.Value; across.y = 0;
                            if (across.sqrMagnitude > 0.01f) unitFronts[u.Name] = (outside.Value, across.normalized);
                        }
                    }
            }

            // Who is where through the day, and the anchors and roads of the island.
            string pfile = Path.Combine(islandDir, "island-people.json");
            if (File.Exists(pfile))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(pfile));
                foreach (JsonProperty a in doc.RootElement.GetProperty("anchors").EnumerateObject())
                {
                    // Anchors give only x and z. The -3.5 height is a placeholder, and with hasY
                    // false, OnIslandReady raycasts them onto the ground. If a name repeats, the
                    // first position wins.
                    Spot(a.Name, new Vector3(a.Value[0].GetSingle(), -3.5f, a.Value[1].GetSingle()), false);
                    anchorNames.Add(a.Name);
                }

                if (doc.RootElement.TryGetProperty("roads", out JsonElement rds))
                    foreach (JsonElement rd in rds.EnumerateArray())
                    {
                        Vector3? prev = null;
                        foreach (JsonElement pt in rd.GetProperty("points").EnumerateArray())
                        {
                            // Road points sit at -3.65, the height OffRoad treats as road.
                            Vector3 p = new Vector3(pt[0].GetSingle(), -3.65f, pt[1].GetSingle());
                            // Put a point every few metres between the corners.
                            if (prev != null)
                            {
                                float dist = (p - prev.Value).magnitude;
                                // Corners 10 m apart give CeilToInt(2.5) = 3 steps, so points are
                                // added at 1/3, 2/3 and the corner itself. The first corner is
                                // added once without interpolation.
                                int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 4f));
                                for (int s = 1; s <= steps; s++)
                                    roadPts.Add(Vector3.Lerp(prev.Value, p, (float)s / steps));
                            }
                            else roadPts.Add(p);
                            prev = p;
                        }
                    }

                // The island's own people come first; the others are then added from their own files.
                var looks = new List<JsonElement>();
                // The island's people are added first, then the Scamazon, gang and visitor people,
                // so All's order and everyone's index follow this order.
                foreach (JsonElement person in doc.RootElement.GetProperty("people").EnumerateArray())
                    looks.Add(person);

                string xfile = Path.Combine(islandDir, "scamazon.json");
                if (File.Exists(xfile))
                {
                    try
                    {
                        using JsonDocument xdoc = JsonDocument.Parse(File.ReadAllText(xfile));
                        foreach (JsonElement person in xdoc.RootElement.GetProperty("people").EnumerateArray())
                            looks.Add(person.Clone());
                        ScamazonStaff.Clear();
                        foreach (JsonElement s in xdoc.RootElement.GetProperty("staff").EnumerateArray())
                            ScamazonStaff.Add((s.GetProperty("name").GetString(),
                                               s.GetProperty("role").GetString(),
                                               s.GetProperty("level").GetInt32(),
                                               s.GetProperty("wage").GetSingle(),
                                               s.GetProperty("post").GetString()));
                    }
                    catch (Exception e) { BreakwaterMod.Log.Warning("scamazon.json: " + e.Message); }
                }

                // The gangs' own spots, and the people and bikes in them.
                string gfile = Path.Combine(islandDir, "gangs.json");
                if (File.Exists(gfile))
                {
                    try
                    {
                        using JsonDocument gdoc = JsonDocument.Parse(File.ReadAllText(gfile));
                        foreach (JsonProperty s in gdoc.RootElement.GetProperty("spots").EnumerateObject())
                        {
                            JsonElement e = s.Value;
                            Transform t = Spot(s.Name, Util.FromBlender(new Vector3(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle())), hasY: true);
                            // e[3] is a heading in degrees, turned into (cos, sin, 0) in the
                            // file's coordinates and converted with FromBlender like the position,
                            // so the spot faces that way.
                            float deg = e[3].GetSingle() * Mathf.Deg2Rad;
                            t.rotation = Quaternion.LookRotation(Util.FromBlender(new Vector3(Mathf.Cos(deg), Mathf.Sin(deg), 0)));
                        }
                        foreach (JsonElement person in gdoc.RootElement.GetProperty("people").EnumerateArray())
                        {
                            looks.Add(person.Clone());
                            Gang[person.GetProperty("name").GetString()] = person.GetProperty("gang").GetString();
                        }
                        GangBikes.Clear();
                        foreach (JsonElement bk in gdoc.RootElement.GetProperty("bikes").EnumerateArray())
                            GangBikes.Add(bk.Clone());
                    }
                    catch (Exception e) { BreakwaterMod.Log.Warning("gangs.json: " + e.Message); }
                }

                // The gas mart clerks, one to each till spot while there are spots.
                {
                    string cfile = Path.Combine(islandDir, "clerks.json");
                    if (File.Exists(cfile))
                    {
                        try
                        {
                            using JsonDocument cdoc = JsonDocument.Parse(File.ReadAllText(cfile));
                            // ci counts the tills taken so far. A clerk's index in GasMarts.Clerks
                            // equals their till's number in "bw.gasmart.{ci}.till".
                            int ci = 0;
                            GasMarts.Clerks.Clear();
                            foreach (JsonElement cl in cdoc.RootElement.GetProperty("clerks").EnumerateArray())
                            {
                                // Clerks beyond the last spot GasMarts has are dropped, with no
                                // till and no clerk entry.
                                if (!GasMarts.Spots(ci, out Vector3 cp, out Quaternion cr, out Vector3 hand)) break;   // no more spots
                                Spot($"bw.gasmart.{ci}.till", cp, hasY: true).rotation = cr;
                                // Start and end are minutes from Minutes, so a malformed time is
                                // stored as -1.
                                GasMarts.Clerks.Add((cl.GetProperty("name").GetString(), Minutes(cl.GetProperty("start").GetString()), Minutes(cl.GetProperty("end").GetString())));
                                ci++;
                            }
                        }
                        catch (Exception e) { BreakwaterMod.Log.Warning("clerks.json: " + e.Message); }
                    }
                }

                // The visitors from the mainland: each is given one of the mainland's own doors
                // nearest the bridge as home, and a yard spot just outside it.
                string vfile = Path.Combine(islandDir, "visitors.json");
                if (File.Exists(vfile))
                {
                    try
                    {
                        using JsonDocument vdoc = JsonDocument.Parse(File.ReadAllText(vfile));
                        var mainland = new List<JsonElement>();
                        foreach (JsonElement v in vdoc.RootElement.GetProperty("people").EnumerateArray())
                            mainland.Add(v.Clone());
                        List<(Vector3 at, Vector3 face)> doors = MainlandDoors(mainland.Count);
                        // Only as many visitors as doors were found get spots and join looks. The
                        // rest are not made at all, and VisitorReport counts them.
                        for (int k = 0; k < mainland.Count && k < doors.Count; k++)
                        {
                            Transform d = Spot($"bw.visitor.home.{k}", doors[k].at, hasY: true);
                            // The home spot faces into the building, against face, which points
                            // out from the door.
                            d.rotation = Quaternion.LookRotation(-doors[k].face);
                            // The yard is 2.2 m out from the door and 0.8 m to the side along
                            // Cross(up, face), then snapped to the navmesh within 1.5 m when
                            // possible.
                            Vector3 yard = doors[k].at + doors[k].face * 2.2f
                                           + Vector3.Cross(Vector3.up, doors[k].face) * 0.8f;
                            if (NavMesh.SamplePosition(yard, out var nyard, 1.5f, NavMesh.AllAreas)) yard = nyard.position;
                            Transform hand = Spot($"bw.visitor.yard.{k}", yard, hasY: true);
                            hand.rotation = Quaternion.LookRotation(doors[k].face);

                            looks.Add(mainland[k]);
                        }
                        VisitorReport = $"visitors: {Math.Min(mainland.Count, doors.Count)} of {mainland.Count} mainland residents have a front door";
                    }
                    catch (Exception e) { BreakwaterMod.Log.Warning("visitors.json: " + e.Message); }
                }

                foreach (JsonElement look in looks)
                {
                    var r = new Rec();
                    string name = look.GetProperty("name").GetString();
                    // The name is split at its first space. "Mary Ann Lee" gives first "Mary" and
                    // last "Ann Lee".
                    int sp = name.IndexOf(' ');
                    r.first = sp > 0 ? name.Substring(0, sp) : name;
                    r.last = sp > 0 ? name.Substring(sp + 1) : "";
                    r.id = IdOf(name);
                    r.role = look.GetProperty("category").GetString();
                    // A person without a home keeps only their own slots in FillDay and gets no
                    // home time.
                    r.home = look.TryGetProperty("home", out JsonElement h) ? h.GetString() : null;

                    // The look, worn and naked both, and the favourite top colour that belongs with them.
                    if (look.TryGetProperty("naked", out JsonElement nk) && look.TryGetProperty("outfit", out JsonElement of))
                    {
                        r.naked = nk.Clone(); r.outfit = of.Clone(); r.hasLook = true;
                    }
                    // The top colour is read from intent.top. Look uses it only for a shirt it
                    // adds under a jacket.
                    if (look.TryGetProperty("intent", out JsonElement it) && it.TryGetProperty("top", out JsonElement tp))
                        r.topHex = tp.GetString();

                    // Where the day's plan says they should be, slot by slot, and what they
                    // should be doing there. A slot whose anchor is unknown is left out.
                    var sch = new List<Slot>();
                    if (look.TryGetProperty("schedule", out JsonElement arr))
                        foreach (JsonElement e in arr.EnumerateArray())
                        {
                            // A slot with an unreadable time is skipped.
                            int start = Minutes(e.GetProperty("start").GetString());
                            int end = Minutes(e.GetProperty("end").GetString());
                            if (start < 0 || end < 0) continue;
                            string act = e.GetProperty("activity").GetString();
                            string anchor = e.GetProperty("anchor").GetString();

                            // The exchange's own back office - a spot of their own for each of its people.
                            if (IsScamazon(name) && (anchor == "bw.scamazon.work" || anchor == "bw.anchor.procurement.work"))
                            {
                                anchor = "bw.scamazon.work @ " + r.id;
                                ScamazonWork[r.id] = Spot(anchor, new Vector3(-106.2f, -3.42f, 327.6f), hasY: true);
                            }
                            // A slot whose anchor was not defined by any file read so far is
                            // dropped.
                            if (spots.ContainsKey(anchor))
                            {
                                // Activities containing "home" become home slots, which FillDay
                                // then discards in favour of home time taken from the gaps. Social
                                // and lunch slots smoke for every third person, because All.Count
                                // here is this person's future index (0, 3, 6 ...), and stand for
                                // the rest. Everything else stands.
                                string kind = act.Contains("home") ? "home"
                                    : (act.Contains("social") || act.Contains("lunch"))
                                        ? (All.Count % 3 == 0 ? "smoke" : "stand")
                                        : "stand";
                                sch.Add(new Slot { start = start, end = end, kind = kind, spot = anchor });
                            }
                        }
                    // A gas mart clerk stands at their till through their shift.
                    {
                        // Clerks are matched by full name, and the index found names their till
                        // spot.
                        int ci = GasMarts.Clerks.FindIndex(c0 => c0.who == name);
                        if (ci >= 0)
                        {
                            var cl = GasMarts.Clerks[ci];
                            // Non-home slots overlapping the shift are removed. With a 06:00-14:00
                            // shift (360-840), a 12:00-13:00 slot goes and a 14:00-15:00 slot
                            // stays, because 840 < 840 is false.
                            sch.RemoveAll(s0 => s0.kind != "home" && s0.start < cl.end && s0.end > cl.start);
                            sch.Add(new Slot { start = cl.start, end = cl.end, kind = "stand", spot = $"bw.gasmart.{ci}.till" });
                        }
                    }

                    // The commuters walk across the bridge to their mainland work from 07:00 to 16:00.
                    if (BridgeWalkers.IsCommuter(name))
                    {
                        // The commuter's position in BridgeWalkers.Names names their work spot.
                        // BridgeWalkers.Work records the spot's position by name for that class's
                        // own use.
                        int ck = Array.IndexOf(BridgeWalkers.Names, name);
                        string wp = $"bw.mainland.work.{ck}";
                        Vector3 pe = BridgeWalkers.WorkSpot(ck);
                        Spot(wp, pe, hasY: true);
                        BridgeWalkers.Work[name] = pe;
                        // Any non-home slot overlapping 07:00-16:00 (420-960) is removed before
                        // the commute slot is added.
                        sch.RemoveAll(s0 => s0.kind != "home" && s0.start < 16 * 60 && s0.end > 7 * 60);
                        sch.Add(new Slot { start = 7 * 60, end = 16 * 60, kind = "stand", spot = wp });
                    }

                    // Index is not set here; Build assigns it from All's order.
                    FillDay(r, sch);
                    All.Add(r);
                }
            }
            // The office staff, from their own file, at the desks the building's file gives.
            string bfile = Path.Combine(islandDir, "blunder-staff.json");
            // plan is the same properties.json read above. The office staff are read only when
            // both files exist.
            string plan = Path.Combine(islandDir, "properties.json");
            if (File.Exists(bfile) && File.Exists(plan))
            {
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(plan)))
                {
                    // The desk each of them is at, with its yaw straight out of the data, and the
                    // office's own entrance.
                    if (doc.RootElement.GetProperty("units").TryGetProperty("channel", out JsonElement desk))
                        foreach (JsonElement a in desk.GetProperty("anchors").EnumerateArray())
                        {
                            string nm = a.GetProperty("name").GetString();
                            JsonElement pos = a.GetProperty("position");
                            Vector3 v = Util.FromBlender(new Vector3(pos[0].GetSingle(), pos[1].GetSingle(), pos[2].GetSingle()));
                            if (nm.StartsWith("staff_"))
                                seats[nm] = (v, a.TryGetProperty("yawDeg", out var y)
                                    && y.ValueKind == JsonValueKind.Number ? y.GetSingle() : 0f);
                            else if (nm == "spawn") { officeOutside = v; hasOffice = true; }
                            else if (nm == "interior_spawn") officeInside = v;
                        }
                }

                var actNames = new List<string>();
                using JsonDocument ddoc = JsonDocument.Parse(File.ReadAllText(bfile));
                // Activity spots carry their own height, and their names are kept in file order so
                // the staff's talk spots can be picked by index.
                foreach (JsonProperty a in ddoc.RootElement.GetProperty("activities").EnumerateObject())
                { var c = a.Value; Spot(a.Name, Util.FromBlender(new Vector3(c[0].GetSingle(), c[1].GetSingle(), c[2].GetSingle())), hasY: true); actNames.Add(a.Name); }
                // The building itself as a home: parked inside it until their staff level comes (Park).
                if (hasOffice) Spot(HomeOffice, officeOutside, hasY: true);

                var staff = new List<Rec>();
                foreach (JsonElement s in ddoc.RootElement.GetProperty("staff").EnumerateArray())
                {
                    var r = new Rec { role = "office" };
                    string name = s.GetProperty("name").GetString();
                    int sp = name.IndexOf(' ');
                    r.first = sp > 0 ? name.Substring(0, sp) : name;
                    r.last = sp > 0 ? name.Substring(sp + 1) : "";
                    r.id = IdOf(name);
                    // seat, naked and outfit are required; a staff entry missing one throws out of
                    // ReadConfig.
                    r.seat = s.GetProperty("seat").GetString();
                    r.home = HomeOffice;
                    r.naked = s.GetProperty("naked").Clone();
                    r.outfit = s.GetProperty("outfit").Clone();
                    r.hasLook = true;
                    if (s.TryGetProperty("intent", out var got) && got.TryGetProperty("top", out JsonElement tp1))
                        r.topHex = tp1.GetString();
                    // Clothing the file adds on top of the outfit.
                    if (s.TryGetProperty("extraOutfit", out var xe) && xe.ValueKind == JsonValueKind.Array)
                    {
                        var extra = new List<string>();
                        foreach (var e in xe.EnumerateArray()) extra.Add(e.GetString());
                        r.extra = extra.ToArray();
                    }
                    // The staff level from which they are in: the level of the hire list that names them.
                    for (int lv = 0; lv < BlunderModel.Hires.Length; lv++)
                        foreach (string k in BlunderModel.Hires[lv])
                            if (k.StartsWith(name)) r.level = lv + 1;
                    staff.Add(r);
                }

                // Each of them works at their desk (or stands in the bullpen) from 09:00 to 17:00,
                // with two fifteen-minute talks with a neighbour at one of the activity spots.
                for (int k = 0; k < staff.Count; k++)
                {
                    Rec c = staff[k];
                    // A desk is used only when its anchor was found. Names with one fixed prefix
                    // always stand in the bullpen instead.
                    bool seated = seats.ContainsKey(c.seat) && !c.Name.StartsWith("Callie");
                    var slots = new List<Slot>();
                    // With 4 staff: lap is 0, 0, 1, 1 and other is 0, 1, 1, 0. The morning talks
                    // are then 09:30 for staff 0 and 1 and 10:00 for 2 and 3. The afternoon talks
                    // are 12:55 for staff 0 and 3 and 13:25 for 1 and 2, which matches the partner
                    // pairs below, so each pair is at the same spot at the same minute.
                    int lap = k / 2;
                    int other = (k % 2 == 1 ? (k + 1) / 2 : k / 2) % Math.Max(1, (staff.Count + 1) / 2);
                    int t0 = 9*60 + 30 + lap * 30;         // 09:30, 10:00, ...
                    int t1 = 12*60 + 55 + other * 30;      // 12:55, 13:25, ...
                    // With no activity spots there are no talks. The 15 minutes left between the
                    // work slots is under FillDay's half hour, so no home slot fills it.
                    string spot0 = actNames.Count > 0 ? actNames[lap % actNames.Count] : null;
                    string spot1 = actNames.Count > 0 ? actNames[(other + 3) % actNames.Count] : null;
                    // The partner of each talk is a neighbour in the list, so both are at the same talk at the same minute.
                    // With an odd number of staff the last has no morning partner and talks with no one.
                    string talk0 = (k % 2 == 0) ? (k + 1 < staff.Count ? staff[k + 1].id : null) : staff[k - 1].id;
                    // An odd k talks with k + 1 and an even k with k - 1, wrapping, so the last
                    // and the first form a pair; with an odd number of staff the first has no
                    // afternoon partner.
                    string talk1 = (k % 2 == 1) ? staff[(k + 1) % staff.Count].id
                        : k > 0 || staff.Count % 2 == 0 ? staff[(k + staff.Count - 1) % staff.Count].id : null;
                    // A standing worker is sent to "ACTIVITY_bullpen_talk". If that name is not
                    // among the activity spots, Schedule's lookup throws and Build counts the
                    // person as failed.
                    string at = seated ? "sit" : "stand";
                    string place = seated ? c.seat : "ACTIVITY_bullpen_talk";
                    slots.Add(new Slot { start = 9*60, end = t0, kind = at, spot = place });
                    if (spot0 != null)
                        slots.Add(new Slot { start = t0, end = t0 + 15, kind = "talk", spot = spot0, partner = talk0 });
                    slots.Add(new Slot { start = t0 + 15, end = t1, kind = at, spot = place });
                    if (spot1 != null)
                        slots.Add(new Slot { start = t1, end = t1 + 15, kind = "talk", spot = spot1, partner = talk1 });
                    // The work day ends at 17:00, and FillDay turns 17:00 to 09:00 into one home
                    // slot.
                    slots.Add(new Slot { start = t1 + 15, end = 17*60, kind = at, spot = place });
                    FillDay(c, slots);
                    All.Add(c);
                }
            }
        }

        // Turn a day's slots into a complete cycle, first to start first, with the gaps between
        // them filled with time at home, so every minute of their day has somewhere for them to be.
        //
        // An overlap is trimmed rather than kept: two actions active at once confuse the manager.
        static void FillDay(Rec r, List<Slot> raw)
        {
            // The sort is by start only, so slots starting at the same minute keep no particular
            // order.
            raw.Sort((a, b) => a.start.CompareTo(b.start));
            var noHome = new List<Slot>();
            // Home slots from the data are dropped here. Home time comes only from the gaps
            // between the other slots.
            foreach (Slot s in raw) if (s.kind != "home") noHome.Add(s);
            // A slot running into the next one is cut at its start: 09:00-12:00 followed by
            // 11:00-13:00 becomes 09:00-11:00. Two slots starting at the same minute are left
            // overlapping.
            for (int i = 0; i + 1 < noHome.Count; i++)
                if (noHome[i + 1].start > noHome[i].start && noHome[i].end > noHome[i + 1].start)
                    noHome[i].end = noHome[i + 1].start;

            // Someone without a home keeps only their slots.
            if (r.home == null)
            {
                r.slots.AddRange(noHome);
                return;
            }
            // Someone with a home but no other slot spends the whole day, 0 to 1439, at home.
            if (noHome.Count == 0) { r.slots.Add(new Slot { start = 0, end = 1439, kind = "home", spot = r.home }); return; }
            for (int i = 0; i < noHome.Count; i++)
            {
                r.slots.Add(noHome[i]);
                // A gap of half an hour or more to the next slot is spent at home.
                int from = noHome[i].end;
                // The last slot's gap wraps round to the first. Ending at 17:00 (1020) with the
                // first slot at 09:00 (540) gives (540 - 1020) mod 1440 = 960 minutes, so one home
                // slot runs from 17:00 to 09:00 across midnight.
                // Only the last slot wraps: a slot that ends after the next one starts (two
                // starting at the same minute) leaves no gap.
                int to = noHome[(i + 1) % noHome.Count].start;
                // A gap of 20 minutes (09:00 ending, 09:20 starting) adds no home slot, so nothing
                // covers those minutes.
                int gap = i + 1 < noHome.Count && to < from ? 0 : ((to - from) % 1440 + 1440) % 1440;
                if (gap >= 30) r.slots.Add(new Slot { start = ((from) % 1440 + 1440) % 1440, end = to, kind = "home", spot = r.home });
            }
        }

        /// <summary>
        /// Builds the Il2Cpp array the avatar system takes from a JSON list of objects. Colours are
        /// optional per object, and rename can change each Id before it is used.
        /// </summary>
        static Il2CppReferenceArray<SerializedAvatarObject> Objects(JsonElement arr, Func<string, string> rename = null)
        {
            var list = new List<SerializedAvatarObject>();
            foreach (JsonElement e in arr.EnumerateArray())
            {
                string id = e.GetProperty("Id").GetString();
                if (rename != null) id = rename(id);
                var colors = new List<SerializedColorProperty>();
                if (e.TryGetProperty("Colors", out JsonElement cs) && cs.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement c in cs.EnumerateArray())
                    {
                        var p = new SerializedColorProperty();
                        p.PropertyId = c.GetProperty("PropertyId").GetString();
                        p.Value = Col(c.GetProperty("Value"));
                        colors.Add(p);
                    }
                var props = new Il2CppReferenceArray<SerializedColorProperty>(colors.Count);
                for (int i = 0; i < colors.Count; i++) props[i] = colors[i];
                list.Add(new SerializedAvatarObject(id, props));
            }
            var result = new Il2CppReferenceArray<SerializedAvatarObject>(list.Count);
            for (int i = 0; i < list.Count; i++) result[i] = list[i];
            return result;
        }

        /// <summary>
        /// A public entry to Look, for building the same appearance and outfit outside this class.
        /// </summary>
        public static void LookOf(Rec r, out NakedAppearance na, out Outfit of)
        {
            Look(r, out na, out of);
        }

        /// <summary>
        /// Builds the naked appearance and worn outfit from r.naked and r.outfit. Both must be
        /// present, so it is called only when hasLook is true. Gender comes from r.female, not from
        /// the JSON value.
        /// </summary>
        static void Look(Rec r, out NakedAppearance na, out Outfit of)
        {
            JsonElement n = r.naked;
            na = new NakedAppearance();
            bool female = r.female;
            na.Height = n.GetProperty("Height").GetSingle();
            na.Gender = female ? 1f : 0f;
            na.Weight = n.GetProperty("Weight").GetSingle();
            na.SkinColor = Col(n.GetProperty("SkinColor"));
            na.HairColor = Col(n.GetProperty("HairColor"));
            // Missing eyebrow data stops this block at the first absent property. Any settings
            // already written before that point are lost, and the defaults remain.
            try
            {
                EyebrowSettings left = na.LeftEyebrowSettings;
                JsonElement e = n.GetProperty("LeftEyebrowSettings");
                left.Scale = e.GetProperty("Scale").GetSingle();
                left.Thickness = e.GetProperty("Thickness").GetSingle();
                left.Color = Col(e.GetProperty("Color"));
                na.LeftEyebrowSettings = left;
                EyebrowSettings right = na.RightEyebrowSettings;
                e = n.GetProperty("RightEyebrowSettings");
                right.Scale = e.GetProperty("Scale").GetSingle();
                right.Thickness = e.GetProperty("Thickness").GetSingle();
                right.Color = Col(e.GetProperty("Color"));
                na.RightEyebrowSettings = right;
            }
            catch { }
            // A female person wearing "maleunderwear" gets "femaleunderwear" in its place.
            na.AvatarObjects = Objects(n.GetProperty("AvatarObjects"), id => female && id == "maleunderwear" ? "femaleunderwear" : id);

            Il2CppReferenceArray<SerializedAvatarObject> worn = Objects(r.outfit.GetProperty("AvatarObjects"));
            bool jacket = false, top = false;
            foreach (SerializedAvatarObject o in worn)
            {
                if (o.Id == "collarjacket" || o.Id == "blazer") jacket = true;
                // These are substring tests, so an id like "tshirt" or "croptop" counts as a top.
                if (o.Id.Contains("shirt") || o.Id.Contains("tee") || o.Id.Contains("top") || o.Id.Contains("hoodie") || o.Id.Contains("sweater")) top = true;
            }
            // A jacket with nothing under it gets a button-up shirt in the person's top colour.
            if (jacket && !top)
            {
                // A light grey unless topHex parses as an HTML colour.
                Color c = new Color(0.72f, 0.72f, 0.72f);
                if (!string.IsNullOrEmpty(r.topHex) && ColorUtility.TryParseHtmlString(r.topHex, out Color parsed)) c = parsed;
                var props = new Il2CppReferenceArray<SerializedColorProperty>(1);
                var main = new SerializedColorProperty();
                main.PropertyId = "MainColor";
                main.Value = c;
                props[0] = main;
                // The added shirt goes first in the list, ahead of everything already worn.
                var more = new Il2CppReferenceArray<SerializedAvatarObject>(worn.Length + 1);
                more[0] = new SerializedAvatarObject("buttonupshirt", props);
                for (int i = 0; i < worn.Length; i++) more[i + 1] = worn[i];
                worn = more;
            }
            // Extra items are appended last, with no colour properties.
            if (r.extra.Length != 0)
            {
                var more = new Il2CppReferenceArray<SerializedAvatarObject>(worn.Length + r.extra.Length);
                for (int i = 0; i < worn.Length; i++) more[i] = worn[i];
                for (int i = 0; i < r.extra.Length; i++)
                    more[worn.Length + i] = new SerializedAvatarObject(r.extra[i], new Il2CppReferenceArray<SerializedColorProperty>(0));
                worn = more;
            }
            of = new Outfit();
            of.AvatarObjects = worn;
        }

        /// <summary>
        /// True for ids Identity registered as non-police copies, which covers every made person,
        /// including office staff and visitors.
        /// </summary>
        public static bool IsIslander(string id)
        {
            return id != null && islanders.Contains(id);
        }

        /// <summary>
        /// Falls back to a fixed point for a place with no known front. That point has the same x
        /// and z that OpenDoors measures the player's distance from.
        /// </summary>
        public static (Vector3, Vector3, bool) FrontOf(string poi)
        {
            return Front(poi, new Vector3(40f, -3.5f, 410f));
        }

        /// <summary>
        /// Returns null if the game has no NPC with that id or the lookup throws.
        /// </summary>
        static NPC Native(string id)
        {
            try { return NPCManager.GetNPC(id); }
            catch { return null; }
        }

        /// <summary>
        /// Must run once the game's NPC registry is filled. If it is empty, Build returns after
        /// ReadConfig with built still false, so Ready reports true and OnIslandReady does nothing.
        /// Any exception escaping is caught at the end and becomes Report, leaving built false.
        /// </summary>
        public static void Build(string islandDir)
        {
            Clear();
            try
            {
                root = new GameObject("Breakwater NPCs");
                NetCopies.IntoMain(root);
                ReadConfig(islandDir);
                var registry = NPCManager.NPCRegistry;
                // ReadConfig has already filled All and the spots by this point, so an empty
                // registry leaves records without copies.
                if (registry == null || registry.Count == 0)
                {
                    Report = "island npcs: the game has no NPCs yet";
                    return;
                }

                // The patterns: a seat, a conversation and a building's door from the game's own NPCs.
                foreach (NPC native in registry)
                {
                    if (native == null) continue;
                    foreach (NPCAction a in native.GetComponentsInChildren<NPCAction>(true))
                    {
                        if (protoSit == null && a.TryCast<NPCEvent_Sit>() != null) protoSit = a;
                        if (protoTalk == null && a.TryCast<NPCEvent_Conversate>() != null) protoTalk = a;
                        NPCEvent_StayInBuilding stay = a.TryCast<NPCEvent_StayInBuilding>();
                        if (protoDoor == null && stay != null && stay.Building != null && stay.Building.Doors != null
                            && stay.Building.Doors.Length > 0 && stay.Building.Doors[0] != null)
                            protoDoor = stay.Building.Doors[0];
                    }
                    if (protoSit != null && protoTalk != null && protoDoor != null) break;
                }

                // Everything is made under an inactive holder, so nothing wakes before it is complete.
                holder = new GameObject("BW holder (npcs)");
                holder.SetActive(false);
                var homeNames = new HashSet<string>();
                // One home is made per distinct data home before anyone is made, so Schedule can
                // wire home slots to it. Dealers' own homes are made later in MakeDealer.
                foreach (Rec r in All) if (r.home != null) homeNames.Add(r.home);
                foreach (string h in homeNames)
                {
                    try { MakeHome(h); }
                    catch (Exception e) { Report += $" [home {h}: {e.Message}]"; }
                }

                int made = 0, failed = 0, dealers = 0;
                var errs = new StringBuilder();
                for (int i = 0; i < All.Count; i++)
                {
                    Rec r = All[i];
                    r.index = i;
                    if (r.hasLook)
                        foreach (JsonElement o in r.naked.GetProperty("AvatarObjects").EnumerateArray())
                            if (FemaleHair.Contains(o.GetProperty("Id").GetString())) r.female = true;
                    if (r.hasLook && r.naked.TryGetProperty("Gender", out JsonElement g) && g.ValueKind == JsonValueKind.Number && g.GetSingle() > 0.5f)
                        r.female = true;
                    // A dealer that can't be made is removed at once and made as an ordinary
                    // resident with the same record. That resident keeps the data's slots, because
                    // MakeDealer replaces them only after it succeeds.
                    if (r.role == "dealer")
                    {
                        try { MakeDealer(r); made++; dealers++; continue; }
                        catch (Exception e)
                        {
                            errs.Append($" [{r.id} as a dealer: {e.Message.Split('\n')[0]} - made as a resident]");
                            if (r.go != null) UnityEngine.Object.DestroyImmediate(r.go);
                            r.go = null; r.npc = null;
                        }
                    }
                    try { MakeCivilian(r); made++; }
                    catch (Exception e)
                    {
                        failed++;
                        errs.Append($" [{r.id}: {e.Message.Split('\n')[0]}]");
                        // The failed copy is destroyed at the end of the frame. With r.npc null,
                        // the person is skipped by every later step.
                        if (r.go != null) UnityEngine.Object.Destroy(r.go);
                        r.go = null; r.npc = null;
                    }
                }

                var natives = PoliceOfficer.Officers;
                var officerObjects = new List<GameObject>();
                if (natives != null && natives.Count > 0)
                    for (int k = 0; k < PoliceCount; k++)
                    {
                        // Officer k copies native officer k % count, so with 5 natives the 15
                        // copies take three rounds.
                        try { officerObjects.Add(MakeOfficer(natives[k % natives.Count], k)); }
                        catch (Exception e) { errs.Append($" [officer {k}: {e.Message.Split('\n')[0]}]"); }
                    }

                // Moving the copies from the inactive holder to the active root is what wakes
                // them. AfterAwake and the GUIDs come after this step.
                foreach (var h in homes.Values) h.Item1.transform.SetParent(root.transform, true);
                foreach (Rec r in All) if (r.go != null) r.go.transform.SetParent(root.transform, true);
                foreach (GameObject o in officerObjects) { o.transform.SetParent(root.transform, true); o.SetActive(true); }
                UnityEngine.Object.Destroy(holder);
                holder = null;

                foreach (var h in homes)
                {
                    // The home GUID uses the same "home:" key as the BakedGUID set in MakeHome.
                    try { h.Value.Item1.SetGUID(Il2CppSystem.Guid.Parse(Guid("home:" + h.Key))); } catch { }
                }
                foreach (Rec r in All) if (r.npc != null) AfterAwake(r.npc, r.id, r);
                foreach (GameObject o in officerObjects)
                {
                    PoliceOfficer p = o.GetComponent<PoliceOfficer>();
                    AfterAwake(p, p.ID, null);
                    Officers.Add(p);
                }
                // Talks and acquaintances come only after every copy exists, because they pair
                // people with each other's NPCs.
                try { MakeTalks(); }
                catch (Exception e) { errs.Append(" [talks: " + e.Message.Split('\n')[0] + "]"); }
                try { Neighbours(); }
                catch (Exception e) { errs.Append(" [connections: " + e.Message.Split('\n')[0] + "]"); }
                built = true;

                // On a guest, each copy is handed to NetCopies, presumably to be matched with the
                // host's objects; SpawnWhenServer then only waits for them.
                if (NetCopies.Guest)
                {
                    foreach (Rec r in All) if (r.go != null) NetCopies.GuestRegister(r.go.GetComponent<NetworkObject>(), true);
                    foreach (PoliceOfficer p in Officers) if (p != null) NetCopies.GuestRegister(p.GetComponent<NetworkObject>(), true);
                }
                Report = $"island npcs: {made} people made ({failed} failed; {dealers} of them dealers), {Officers.Count} officers, {homes.Count} homes, {spots.Count} spots, {seats.Count} desks; {Connections} acquaintances, {TalkPlaces} talks for two; patterns sit {protoSit != null} talk {protoTalk != null} door {protoDoor != null}" + errs;
                // Spawning is left to the coroutine, which waits for the network to come up.
                MelonCoroutines.Start(SpawnWhenServer());
            }
            catch (Exception e) { Report = "island npcs: " + e; }
            BreakwaterMod.Log.Msg(Report);
        }

        // Up to three acquaintances each: office staff their neighbours in the list, everyone
        // else those who share their home or their first place of the day - and a resident
        // also knows the dealer of their home.
        static void Neighbours()
        {
            // Office staff know those within two places of them in All, for example index 10 knows
            // 8, 9, 11 and 12, up to the cap. Everyone else knows non-office people who share
            // their home or their first non-home spot. Dealers are never added by this loop.
            Connections = 0;
            foreach (Rec r in All)
            {
                if (r.npc == null) continue;
                NPCRelationData rel = r.npc.RelationData;
                if (rel == null) continue;
                var known = new Il2CppSystem.Collections.Generic.List<NPC>();
                string mine = null;
                foreach (Slot s in r.slots) if (s.kind != "home") { mine = s.spot; break; }
                foreach (Rec o in All)
                {
                    // Once three are known the loop only skips. The home dealer below is added
                    // after it, so a resident can end up with four connections.
                    if (o == r || o.npc == null || known.Count >= 3) continue;
                    string theirs = null;
                    foreach (Slot s in o.slots) if (s.kind != "home") { theirs = s.spot; break; }
                    bool near = r.role == "office"
                        ? o.role == "office" && Math.Abs(o.index - r.index) <= 2
                        : o.role != "office" && ((r.home != null && o.home == r.home) || (mine != null && theirs == mine));
                    if (near && !o.isDealer) known.Add(o.npc);
                }
                if (r.role != "office" && !r.isDealer)
                    foreach (Rec o in All)
                        if (o.isDealer && o.npc != null && o.home == r.home) { known.Add(o.npc); break; }
                // The list replaces whatever connections the template's copy had.
                rel.Connections = known;
                Connections += known.Count;
            }
        }

        static void AfterAwake(NPC n, string id, Rec r)
        {
            // The GUID matches the BakedGUID Identity set, because both use "npc:" + id.
            try { n.SetGUID(Il2CppSystem.Guid.Parse(Guid("npc:" + id))); }
            catch (Exception e) { if (r != null) r.report += " guid " + e.Message.Split('\n')[0]; }
            if (r != null)
            {
                // The schedule manager and customer are looked up after the copy has woken.
                // Refresh, Place and Unstick depend on sched.
                try { r.sched = n.GetComponentInChildren<NPCScheduleManager>(true); } catch { }
                try { r.customer = n.GetComponent<Customer>(); } catch { }
            }
            // A male dealer is given a man's voice in place of the copied dealer's.
            if (r != null && r.isDealer && !r.female)
            {
                try
                {
                    // The voice database is taken from a male native, only when both it and this
                    // dealer's emitter exist.
                    NPC voice = Native("trent_sherman");
                    VODatabase db = voice != null && voice.VoiceOverEmitter != null ? voice.VoiceOverEmitter._defaultVODatabase : null;
                    if (db != null && n.VoiceOverEmitter != null)
                    {
                        n.VoiceOverEmitter._defaultVODatabase = db;
                        n.VoiceOverEmitter.SetDatabase(db, true);
                    }
                }
                catch { }
            }
        }

        // A dealer is a copy of the game's own dealer, living in a home of their own with a
        // door a customer can knock at.
        static void MakeDealer(Rec r)
        {
            // Only one native dealer is used as the template. If it is missing or is not a Dealer,
            // Build falls back to making a resident.
            NPC template = Native("molly_presley");
            if ((template != null ? template.TryCast<Dealer>() : null) == null) throw new Exception("no native dealer to copy");
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
            go.name = "BW " + r.Name;
            r.go = go;
            NPC npc = go.GetComponent<NPC>();
            r.npc = npc;
            Dealer dealer = npc.TryCast<Dealer>();
            if (dealer == null) throw new Exception("the copy is no dealer");
            string home = "dealer:" + r.id;
            // The dealer lives in "dealer:" + id, and the alias keeps the data's home so PlaceHome
            // can put that building at the right front.
            homeAlias[home] = r.home;
            MakeHome(home, true, r.Name + "'s place");
            Identity(go, npc, template, r.id, r.first, r.last, r.index, d =>
            {
                if (r.hasLook)
                {
                    Look(r, out NakedAppearance na, out Outfit of);
                    var look = ScriptableObject.CreateInstance<NakedAppearanceObject>();
                    look.name = "BW look " + r.id;
                    look.Appearance = na;
                    d.Appearance.DefaultAppearance = look;
                    d.Appearance.DefaultOutfit = of;
                    if (Portraits.TryLoad(r, out Texture2D impostor, out Sprite mugshot))
                    {
                        d.Appearance.Impostor = impostor;
                        d.Appearance.Mugshot = mugshot;
                        r.hasPictures = true;
                    }
                }
                try
                {
                    DealerNPCData dd = d.TryCast<DealerNPCData>();
                    // The dealer's home name is set only when the data home's place is a known
                    // building, and the lookup sits inside a try, so a null home changes nothing.
                    if (dd != null && buildings.TryGetValue(Poi(r.home), out Bld _)) dd.HomeName = HomeName(r.home);
                }
                catch { }
            });
            // The home was just made by MakeHome, so this lookup succeeds. Its door may be null if
            // no door pattern existed.
            var h = homes[home];
            dealer.Home = h.Item1;
            try
            {
                DealerStaticDoor door = h.Item2 != null ? h.Item2.TryCast<DealerStaticDoor>() : null;
                if (door != null) door.Dealer = dealer;
            }
            catch { }
            // The copy's own stay-in-building event is pointed at the new home. Without one, the
            // copy is rejected and Build falls back to a resident.
            NPCEvent_StayInBuilding stay = dealer.HomeEvent;
            if (stay == null) stay = go.GetComponentInChildren<NPCEvent_StayInBuilding>(true);
            if (stay == null) throw new Exception("the dealer has no home event");
            stay.Building = h.Item1;
            stay.Door = h.Item2;
            // The data's slots are replaced by one all-day home slot. Schedule is not run for
            // dealers, so they keep the template dealer's own actions.
            r.slots.Clear();
            r.slots.Add(new Slot { start = 0, end = 1439, kind = "home", spot = home });
            r.isDealer = true;
        }

        /// <summary>
        /// Matches the place name from Poi: "bw.anchor.mast.x" gives "Mast House". Any place not
        /// listed gives "Breakwater".
        /// </summary>
        static string HomeName(string anchor)
        {
            switch (Poi(anchor))
            {
                case "mast": return "Mast House";
                case "channel": return "Channel House";
                case "neptune": return "Neptune Pavilion";
                default: return "Breakwater";
            }
        }

        // Puts a door on a flat stretch of real wall near the front: from points along the face,
        // a ray finds a wall facing outward, a grid of rays checks it is flat and of one
        // material over a door's size, and the door, its access point and a copy of the game's
        // entrance door leaf go there.
        static bool WallDoor(string key, StaticDoor d, Vector3 front, Vector3 outward, Vector3 side, ref Vector3 stand, float reach = 5f, Bld own = null)
        {
            // Hits only the island's solid and ground layers.
            int mask = 1 << Island.Config.solidLayer | 1 << Island.Config.groundLayer;
            Vector3 inward = -outward;
            int tried = 0, walls = 0;
            // The offsets try both sides of the front, working outward from 1.8 m, with 1.2 m, 0.6
            // m and the farthest offsets later. The first place that passes every test is used.
            foreach (float along in new[] { 1.8f, -1.8f, 2.4f, -2.4f, 3f, -3f, 3.6f, -3.6f, 4.2f, -4.2f, 1.2f, -1.2f, 4.8f, -4.8f, 5.4f, -5.4f, 6f, -6f, 0.6f, -0.6f, 6.8f, -6.8f, 7.6f, -7.6f })
            {
                // Each ray starts 0.6 m outside the front point and 1.1 m up, and is cast back
                // toward the building up to reach metres.
                Vector3 from = front + side * along + outward * 0.6f;
                tried++;
                if (!Physics.Raycast(from + Vector3.up * 1.1f, inward, out RaycastHit hit, reach, mask, QueryTriggerInteraction.Ignore)) continue;
                // When the building's footprint is given, a hit more than 0.6 m outside it belongs
                // to something else and is skipped.
                if (own != null && (hit.point.x < own.lo.x - 0.6f || hit.point.x > own.hi.x + 0.6f || hit.point.z < own.lo.y - 0.6f || hit.point.z > own.hi.y + 0.6f)) continue;
                Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z);
                // A squared horizontal normal under 0.5 means the surface tilts more than 45
                // degrees from vertical. A dot product under 0.7 means it faces more than about 45
                // degrees away from outward.
                if (n.sqrMagnitude < 0.5f) continue;
                n.Normalize();
                if (Vector3.Dot(n, outward) < 0.7f) continue;
                // walls counts outward-facing hits before the material and flatness tests, for
                // DoorNotes.
                walls++;
                Vector3 across = Vector3.Cross(Vector3.up, n);
                // The probe stands 1 m out from the wall at the front's height, so a flat wall is
                // hit at 1 m by every ray in the grid.
                Vector3 probe = new Vector3(hit.point.x, front.y, hit.point.z) + n * 1f;
                string mat = Island.MaterialAt(hit);
                if (mat == null || NotWall.IsMatch(mat)) continue;
                bool flat = true;
                // 5 by 5 rays cover 0.92 m across and 0.5 to 1.95 m up. Each must hit within 5 cm
                // of 1 m, and on the same material as the first hit.
                foreach (float u in new[] { -0.46f, -0.23f, 0f, 0.23f, 0.46f })
                {
                    foreach (float y in new[] { 0.5f, 0.85f, 1.2f, 1.55f, 1.95f })
                        if (!Physics.Raycast(probe + across * u + Vector3.up * y, -n, out RaycastHit h2, 2f, mask, QueryTriggerInteraction.Ignore)
                            || Mathf.Abs(h2.distance - 1f) > 0.05f || Island.MaterialAt(h2) != mat)
                        { flat = false; break; }
                    if (!flat) break;
                }
                if (!flat) continue;
                Vector3 p = new Vector3(hit.point.x, front.y, hit.point.z);
                // There must be navmesh within 0.8 m of a point 0.9 m out from the wall, and
                // within 0.5 m of the front's height. That point becomes the place to stand at the
                // door.
                if (!NavMesh.SamplePosition(p + n * 0.9f, out NavMeshHit nh, 0.8f, NavMesh.AllAreas) || Mathf.Abs(nh.position.y - front.y) > 0.5f) continue;
                p.y = nh.position.y;
                stand = nh.position;
                // The door sits 3 cm proud of the wall, facing outward, and its access point faces
                // back at it.
                d.transform.position = p + n * 0.03f;
                d.transform.rotation = Quaternion.LookRotation(n);
                if (d.AccessPoint != null)
                {
                    d.AccessPoint.position = stand;
                    d.AccessPoint.rotation = Quaternion.LookRotation(-n);
                }
                try
                {
                    // The visual leaf is copied once per home key, from the game's entrance door
                    // leaf found by Doors.Leaf.
                    if (!doorLooks.ContainsKey(key) && Doors.Leaf("entrance door leaf", out Transform leaf, out Vector3 bottom, out Vector3 anchor, out Vector3 facing))
                    {
                        MeshFilter mf = leaf.GetComponent<MeshFilter>();
                        MeshRenderer mr = leaf.GetComponent<MeshRenderer>();
                        if (mf != null && mr != null && mf.sharedMesh != null)
                        {
                            var look = new GameObject("BW dealer door " + key);
                            look.transform.SetParent(root.transform, false);
                            look.layer = Island.Config.solidLayer;
                            // The leaf is turned so its flat facing matches the wall normal. It is
                            // then positioned so its anchor point ends up at the door's floor
                            // position plus the leaf's own anchor height above its bottom, 3.5 cm
                            // out from the wall.
                            Quaternion turn = Quaternion.FromToRotation(new Vector3(facing.x, 0f, facing.z).normalized, n);
                            Vector3 at = new Vector3(p.x, front.y + (anchor.y - bottom.y), p.z) + n * 0.035f;
                            look.transform.rotation = turn;
                            look.transform.position = at - turn * anchor;
                            look.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                            look.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                            doorLooks[key] = look;
                        }
                    }
                }
                catch { }
                return true;
            }
            // The note is recorded only when every offset failed. PlaceHome then falls back to
            // DoorAt at the front.
            DoorNotes += $" [{key}: no flat wall found near {Util.V(front)} ({tried} places tried, a wall at {walls})]";
            return false;
        }

        // The mainland's own building doors nearest the bridge ramp, no two within eight metres.
        static List<(Vector3 at, Vector3 face)> MainlandDoors(int want)
        {
            // Collects every enterable building's first door with an access point, and sorts them
            // by distance from the bridge ramp's road point.
            var found = new List<(float dist, Vector3 at, Vector3 face)>();
            Vector3 ramp = BridgeWalkers.RampRoad;
            foreach (NPCEnterableBuilding b in UnityEngine.Object.FindObjectsOfType<NPCEnterableBuilding>())
            {
                try
                {
                    if (b == null || b.Doors == null || b.Doors.Length == 0 || b.Doors[0] == null || b.Doors[0].AccessPoint == null) continue;
                    // The "BW " buildings made here are excluded.
                    if (b.name.StartsWith("BW ")) continue;
                    Vector3 access = b.Doors[0].AccessPoint.position;
                    Vector3 door = b.Doors[0].transform.position;
                    // Access points with z above 100 are skipped.
                    if (access.z > 100f) continue;
                    if (!NavMesh.SamplePosition(access, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) continue;
                    // The facing runs from the door to its access point, flattened. If the two
                    // coincide, it falls back to the door's backward direction.
                    Vector3 face = access - door;
                    face.y = 0f;
                    if (face.sqrMagnitude < 0.01f) face = -b.Doors[0].transform.forward;
                    face.y = 0f;
                    face.Normalize();
                    found.Add(((hit.position - ramp).magnitude, hit.position, face));
                }
                catch { }
            }
            found.Sort((x, y) => x.dist.CompareTo(y.dist));
            var result = new List<(Vector3 at, Vector3 face)>();
            foreach (var f in found)
            {
                bool near = false;
                // A door within 8 m (64 squared) of one already chosen is skipped, so at most one
                // door is kept in any 8 m radius, nearest the ramp first.
                foreach (var t in result) if ((t.at - f.at).sqrMagnitude < 64f) near = true;
                if (near) continue;
                result.Add((f.at, f.face));
                if (result.Count >= want) break;
            }
            return result;
        }

        // A home is an enterable building with one door copied from the game's own: invisible
        // for an ordinary home, the game's dealer door (usable, knockable) for a dealer's.
        static void MakeHome(string name, bool knock = false, string title = null)
        {
            // Built under the holder, so Build must have created it. MakeDealer calls this during
            // the same Build.
            var go = new GameObject("BW home " + name);
            go.transform.SetParent(holder.transform, false);
            NPCEnterableBuilding b = go.AddComponent<NPCEnterableBuilding>();
            b.BuildingName = title ?? (name == HomeOffice ? "Channel House" : "Breakwater home");
            // The baked GUID uses the same "home:" key as the SetGUID call in Build.
            b.BakedGUID = Guid("home:" + name);
            StaticDoor door = null;
            if (protoDoor != null)
            {
                GameObject pattern = protoDoor.gameObject;
                if (knock)
                {
                    try
                    {
                        var dealerDoors = UnityEngine.Object.FindObjectsOfType<DealerStaticDoor>();
                        // A knockable home copies the first dealer door in the scene if there is
                        // one, and otherwise the ordinary door pattern.
                        if (dealerDoors != null && dealerDoors.Length > 0) pattern = dealerDoors[0].gameObject;
                    }
                    catch { }
                }
                GameObject copy = UnityEngine.Object.Instantiate(pattern, go.transform);
                copy.name = "Door";
                door = copy.GetComponent<StaticDoor>();
                if (knock)
                {
                    // The copied dealer door loses every renderer and mesh collider in its tree
                    // but stays usable and knockable; the visible leaf, if any, is added
                    // separately by WallDoor.
                    foreach (Renderer rd in copy.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(rd);
                    foreach (MeshCollider mc in copy.GetComponentsInChildren<MeshCollider>(true)) UnityEngine.Object.DestroyImmediate(mc);
                    door.Usable = true;
                    door.CanKnock = true;
                }
                else
                {
                    // An ordinary home's door keeps only its AccessPoint child, and loses the
                    // colliders and renderers on its root, so it can't be seen or bumped into.
                    for (int i = copy.transform.childCount - 1; i >= 0; i--)
                    {
                        Transform ch = copy.transform.GetChild(i);
                        if (ch.name != "AccessPoint") UnityEngine.Object.DestroyImmediate(ch.gameObject);
                    }
                    foreach (Collider c in copy.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
                    foreach (Renderer rd in copy.GetComponents<Renderer>()) UnityEngine.Object.DestroyImmediate(rd);
                }
                // An access point is made when the copy has none, because DoorAt, WallDoor and
                // DealerDoors set or read it.
                if (door.AccessPoint == null)
                {
                    Transform ap = new GameObject("AccessPoint").transform;
                    ap.SetParent(copy.transform, false);
                    door.AccessPoint = ap;
                }
                door.Building = b;
                var list = new Il2CppReferenceArray<StaticDoor>(1);
                list[0] = door;
                b.Doors = list;
            }
            else b.Doors = new Il2CppReferenceArray<StaticDoor>(0);
            // The building starts at its spot when one exists. Otherwise it stays at its parent's
            // origin until PlaceHome moves it.
            if (spots.TryGetValue(name, out Transform at)) go.transform.position = at.position;
            // A second call with the same name replaces the earlier entry, without destroying the
            // earlier building.
            homes[name] = (b, door);
        }

        // A copy's own data, id, GUID and network scene id - and the template's body parts
        // removed, so the look is built afresh from the data.
        static void Identity(GameObject go, NPC npc, NPC template, string id, string first, string last, int sceneIndex, Action<NPCData> edit)
        {
            // The template's data object is copied, so editing the ids and look changes only this
            // copy.
            BaseNPCDataObject data = UnityEngine.Object.Instantiate(template._defaultNPCData);
            data.name = "BW data " + id;
            NPCData d = data.GetOriginalData();
            d.BasicInfo.ID = id;
            d.BasicInfo.FirstName = first;
            d.BasicInfo.LastName = last ?? "";
            // edit runs on the copied data before it is given to the NPC. For officers in the
            // first round it is null.
            edit?.Invoke(d);
            npc._defaultNPCData = data;
            npc.BakedGUID = Guid("npc:" + id);
            // Each copy gets a fixed scene id: a constant base plus sceneIndex + 1. People pass
            // their index and officers pass 200 + k.
            go.GetComponent<NetworkObject>().SceneId = 0xB0EC000000000000UL + (ulong)(sceneIndex + 1);
            // Only non-police copies are moved to the Northtown region and counted as islanders.
            if (npc.TryCast<PoliceOfficer>() == null)
            {
                try { npc.Region = EMapRegion.Northtown; } catch { }
                islanders.Add(id);
            }
            // The template's avatar parts and attachment colourers are removed, along with any
            // top-level "(Clone)" children, so the appearance is built only from the new data.
            foreach (AvatarObject o in go.GetComponentsInChildren<AvatarObject>(true))
                if (o != null) UnityEngine.Object.DestroyImmediate(o.gameObject);
            foreach (AttachmentColorApplicator a in go.GetComponentsInChildren<AttachmentColorApplicator>(true))
                if (a != null) UnityEngine.Object.DestroyImmediate(a.gameObject);
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                Transform ch = go.transform.GetChild(i);
                if (ch.name.EndsWith("(Clone)")) UnityEngine.Object.DestroyImmediate(ch.gameObject);
            }
        }

        static void MakeCivilian(Rec r)
        {
            // The template starts at the person's index and rotates through the list: index 4 with
            // three female templates starts at 4 % 3 = 1, and moves on only if that NPC is not
            // found.
            string[] templates = r.female ? FemaleTemplates : MaleTemplates;
            NPC template = null;
            for (int i = 0; i < templates.Length && template == null; i++)
                template = Native(templates[(r.index + i) % templates.Length]);
            if (template == null) throw new Exception("no native template");
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
            go.name = "BW " + r.Name;
            r.go = go;
            NPC npc = go.GetComponent<NPC>();
            r.npc = npc;
            Identity(go, npc, template, r.id, r.first, r.last, r.index, d =>
            {
                if (!r.hasLook) return;
                Look(r, out NakedAppearance na, out Outfit of);
                var look = ScriptableObject.CreateInstance<NakedAppearanceObject>();
                look.name = "BW look " + r.id;
                look.Appearance = na;
                d.Appearance.DefaultAppearance = look;
                d.Appearance.DefaultOutfit = of;
                if (Portraits.TryLoad(r, out Texture2D impostor, out Sprite mugshot))
                {
                    d.Appearance.Impostor = impostor;
                    d.Appearance.Mugshot = mugshot;
                    r.hasPictures = true;
                }
            });
            // Schedule throws if the copy has no schedule manager, or if a slot's spot is unknown,
            // and Build then counts the person as failed.
            Schedule(r, go, npc);
            // Visitors are no customers.
            if (r.role == "visitor")
            {
                try
                {
                    Customer c = go.GetComponent<Customer>();
                    if (c != null) UnityEngine.Object.DestroyImmediate(c);
                }
                catch (Exception e) { r.report += " customer " + e.Message.Split('\n')[0]; }
            }
            byte count = 0;
            // Called after any component removal above, with a zero counter; a failure is only
            // noted.
            try { go.GetComponent<NetworkObject>().UpdateNetworkBehaviours((NetworkObject)null, ref count); }
            catch (Exception e) { r.report += " behaviours " + e.Message.Split('\n')[0]; }
        }

        // An officer copied from the game's own; past the first round of copies each gets a
        // skin, hair colour and build of their own.
        static GameObject MakeOfficer(PoliceOfficer template, int k)
        {
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, holder.transform);
            string last = OfficerNames[k % OfficerNames.Length];
            string id = "bw_officer_" + last.ToLowerInvariant();
            go.name = "BW Officer " + last;
            NPC npc = go.GetComponent<NPC>();
            // round is how many times the natives have been gone through: with 5 natives, k 0-4 is
            // round 0 and keeps the native's look unchanged.
            int round = PoliceOfficer.Officers != null && PoliceOfficer.Officers.Count > 0 ? k / PoliceOfficer.Officers.Count : 0;
            Identity(go, npc, template, id, "Officer", last, 200 + k, round == 0 ? null : new Action<NPCData>(d =>
            {
                NakedAppearanceObject was = d.Appearance.DefaultAppearance;
                if (was == null) return;
                NakedAppearance a = was.Appearance;
                if (a == null) return;
                Color[] skins = { new Color(0.96f, 0.8f, 0.69f), new Color(0.82f, 0.62f, 0.47f), new Color(0.55f, 0.38f, 0.26f), new Color(0.36f, 0.24f, 0.16f), new Color(0.9f, 0.72f, 0.58f) };
                Color[] hairs = { new Color(0.1f, 0.08f, 0.07f), new Color(0.35f, 0.22f, 0.12f), new Color(0.62f, 0.45f, 0.25f), new Color(0.55f, 0.55f, 0.55f), new Color(0.25f, 0.15f, 0.1f) };
                var na = new NakedAppearance();
                na.Gender = a.Gender;
                // Even k are heavier by 0.15 and odd k lighter by 0.1, clamped to 0-1. Height
                // changes by -0.06, 0 or +0.06 as k % 3 is 0, 1 or 2, clamped to 1.62-1.98. For k
                // = 7 that gives -0.1 weight, no height change, skin 21 % 5 = 1 and hair 14 % 5 =
                // 4.
                na.Weight = Mathf.Clamp01(a.Weight + (k % 2 == 0 ? 0.15f : -0.1f));
                na.Height = Mathf.Clamp(a.Height + (k % 3 - 1) * 0.06f, 1.62f, 1.98f);
                na.SkinColor = skins[k * 3 % skins.Length];
                na.HairColor = hairs[k * 2 % hairs.Length];
                EyebrowSettings left = a.LeftEyebrowSettings;
                // The eyebrows take the new hair colour, while the avatar objects are kept from
                // the native's look.
                left.Color = na.HairColor;
                na.LeftEyebrowSettings = left;
                EyebrowSettings right = a.RightEyebrowSettings;
                right.Color = na.HairColor;
                na.RightEyebrowSettings = right;
                na.AvatarObjects = a.AvatarObjects;
                var look = ScriptableObject.CreateInstance<NakedAppearanceObject>();
                look.name = "BW look " + id;
                look.Appearance = na;
                d.Appearance.DefaultAppearance = look;
            }));
            // The copy's "Avatar" child is switched on where there is one.
            Transform avatar = go.transform.Find("Avatar");
            if (avatar != null) avatar.gameObject.SetActive(true);
            return go;
        }

        // The person's own schedule: one copied action per slot - the template's walking,
        // smoking and staying-home actions, the game's sitting and conversation patterns -
        // replacing everything the template had.
        static void Schedule(Rec r, GameObject go, NPC npc)
        {
            // The template's actions are read from the copy's own schedule manager. Smoke is the
            // first location action whose name contains "Smoke", walk is the first other one, and
            // stay is the first stay-in-building action. When there is no plain walk, smoke stands
            // in for it.
            NPCScheduleManager sm = go.GetComponentInChildren<NPCScheduleManager>(true);
            if (sm == null) throw new Exception("template has no schedule");
            Transform holderT = sm.transform;
            NPCAction walk = null, smoke = null, stay = null;
            foreach (NPCAction a in holderT.GetComponentsInChildren<NPCAction>(true))
            {
                if (a.TryCast<NPCEvent_LocationBasedAction>() != null)
                {
                    bool smoking = a.gameObject.name.Contains("Smoke");
                    if (smoking && smoke == null) smoke = a;
                    else if (!smoking && walk == null) walk = a;
                }
                if (stay == null && a.TryCast<NPCEvent_StayInBuilding>() != null) stay = a;
            }
            if (walk == null) walk = smoke;
            var old = new List<GameObject>();
            // The template's children are listed now but destroyed only after the loop, because
            // the new actions are copied from them.
            for (int i = 0; i < holderT.childCount; i++) old.Add(holderT.GetChild(i).gameObject);
            var list = new Il2CppSystem.Collections.Generic.List<NPCAction>();
            foreach (Slot s in r.slots)
            {
                // home uses stay; sit uses the sitting pattern; smoke uses smoke, falling back to
                // walk; talk uses the conversation pattern only when it exists, the slot has a
                // partner and UseConversations is on. Anything else walks.
                NPCAction pattern = s.kind == "home" ? stay
                    : s.kind == "sit" ? protoSit
                    : s.kind == "smoke" ? (smoke ?? walk)
                    : (s.kind == "talk" && protoTalk != null && s.partner != null && UseConversations ? protoTalk : walk);
                // A sit with no sitting pattern, or with a desk that is unknown, walks to its spot
                // instead.
                if (s.kind == "sit" && (protoSit == null || !seats.ContainsKey(s.spot))) pattern = walk;
                // A slot whose pattern is null, such as a home slot when the template had no stay
                // action, is left out of the schedule.
                if (pattern == null) continue;
                GameObject copy = UnityEngine.Object.Instantiate(pattern.gameObject, holderT);
                NPCAction act = copy.GetComponent<NPCAction>();
                // The length wraps across midnight: 17:00 to 09:00 gives 960. A length of 0 means
                // the whole day, 1439.
                int len = ((s.end - s.start) % 1440 + 1440) % 1440;
                if (len == 0) len = 1439;
                copy.name = $"{s.kind} ({s.spot}) {Clock(s.start):0000}-{Clock(s.end):0000}";
                copy.SetActive(true);
                // Start and end times are in the game's clock form from Clock: 540 minutes becomes
                // 900.
                act.StartTime = Clock(s.start);
                act.npc = npc;
                act.schedule = sm;
                NPCEvent ev = act.TryCast<NPCEvent>();
                if (ev != null)
                {
                    ev.Duration = len;
                    ev.EndTime = Clock(s.end);
                }
                // The branches below are tested in this order, so an action that casts to more
                // than one of these types takes the first one that matches.
                NPCEvent_LocationBasedAction move = act.TryCast<NPCEvent_LocationBasedAction>();
                NPCEvent_StayInBuilding inside = act.TryCast<NPCEvent_StayInBuilding>();
                NPCEvent_Sit sit = act.TryCast<NPCEvent_Sit>();
                NPCEvent_Conversate talk = act.TryCast<NPCEvent_Conversate>();
                if (talk != null)
                {
                    // A conversation's stand point is one side of its talk spot. Its events are
                    // emptied, and it is recorded for MakeTalks to give a location.
                    s.at = TalkSpot(s.spot, r.id, s.partner);
                    talk.OnWaitStart = new UnityEvent();
                    talk.OnWaitEnd = new UnityEvent();
                    talks.Add((r, s, talk));
                }
                else if (move != null)
                {
                    // A walking sit goes to the stand point behind the desk, and a walking talk to
                    // its side of the talk spot. A shared anchor from the people's file gets a
                    // personal spot, and any other spot is used as it is; an unknown name throws
                    // here.
                    s.at = s.kind == "sit" ? SeatSpot(s.spot)
                        : s.kind == "talk" ? TalkSpot(s.spot, r.id, s.partner)
                        : anchorNames.Contains(s.spot) ? PersonalSpot(s.spot, r)
                        : spots[s.spot];
                    move.Destination = s.at;
                    // WarpIfSkipped, from its name, lets the game move the person straight to the
                    // destination rather than walking; the threshold is how close counts as
                    // arrived.
                    move.WarpIfSkipped = true;
                    move.FaceDestinationDir = true;
                    move.DestinationThreshold = 0.6f;
                    // A copy of the smoking action used for anything but smoking loses its cigarette.
                    if (s.kind != "smoke" && smoke != null && pattern.Pointer == smoke.Pointer)
                    {
                        move.onStartAction = new UnityEvent();
                        move.onEndAction = new UnityEvent();
                    }
                    // Stand slots get a prop from Vary, which replaces the start and end events
                    // again. list.Count is the slot's position among the actions kept so far.
                    if (s.kind == "stand") Vary(r, go, move, list.Count);
                }
                else if (inside != null)
                {
                    // A home slot is wired to its home's building and door. If the home is
                    // unknown, the template's building stays.
                    if (homes.TryGetValue(s.spot, out var h))
                    {
                        inside.Building = h.Item1;
                        inside.Door = h.Item2;
                    }
                }
                else if (sit != null)
                {
                    // One seat set per person is built on their first sit slot and reused for the
                    // rest.
                    r.seatSet = r.seatSet ?? MakeSeat(r);
                    sit.SeatSet = r.seatSet;
                    sit.WarpIfSkipped = true;
                    sit.onSeated = new UnityEvent();
                    sit.onStandUp = new UnityEvent();
                }
                list.Add(act);
                r.actions.Add((s, act));
            }
            // DestroyImmediate removes the template's actions now, so the manager is left with
            // only the new list.
            foreach (GameObject o in old) UnityEngine.Object.DestroyImmediate(o);
            sm.ActionList = list;
            // With both curfew lists empty, the manager has no extra objects to switch on or off
            // for curfew.
            sm.EnabledDuringCurfew = new Il2CppReferenceArray<GameObject>(0);
            sm.EnabledDuringNoCurfew = new Il2CppReferenceArray<GameObject>(0);
        }

        // Someone standing about has a drink, their phone or a cigarette - picked from their id
        // and the slot, so it is the same every time - started a little after they arrive.
        static void Vary(Rec r, GameObject go, NPCEvent_LocationBasedAction lb, int slot)
        {
            // The props are found on the copy itself. A kind whose prop is missing falls back to
            // "none".
            DrinkItem drink = null;
            HoldItem phone = null;
            SmokeCigarette smoke = null;
            foreach (DrinkItem d in go.GetComponentsInChildren<DrinkItem>(true)) { drink = d; break; }
            foreach (HoldItem h in go.GetComponentsInChildren<HoldItem>(true))
                if (h.gameObject.name.Contains("Phone")) { phone = h; break; }
            foreach (SmokeCigarette s in go.GetComponentsInChildren<SmokeCigarette>(true)) { smoke = s; break; }
            // FNV-1a over id + "#" + slot, so the same person and slot always draws the same prop
            // and delay.
            uint hash = 2166136261u;   // FNV-1a
            foreach (char ch in r.id + "#" + slot)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            // hash % 10 gives 0-2 drink, 3-4 phone, 5-6 smoke and 7-9 none, so 30, 20, 20 and 30
            // in a hundred.
            int pick = (int)(hash % 10u);
            string kind = pick < 3 ? "drink" : pick < 5 ? "phone" : pick < 7 ? "smoke" : "none";
            if (kind == "phone" && phone == null) kind = "none";
            if (kind == "smoke" && smoke == null) kind = "none";
            if (kind == "drink" && drink == null) kind = "none";
            VaryCount.TryGetValue(kind, out int n);
            VaryCount[kind] = n + 1;
            // The events are replaced even for "none", which also clears any events the pattern
            // had.
            lb.onStartAction = new UnityEvent();
            lb.onEndAction = new UnityEvent();
            if (kind == "none") return;
            // The delay is 0 to 24.99 s: a middle value of 1234 gives 12.34 s after the action
            // starts.
            float delay = ((hash >> 8) % 2500u) / 100f;
            // on is shared by both listeners. The delayed start checks it, so an action that ends
            // before the delay runs out never starts its prop, and end only calls End when a start
            // was armed.
            bool on = false;
            Action begin = () =>
            {
                if (kind == "drink") drink?.Begin();
                else if (kind == "phone") phone?.Begin();
                else smoke?.Begin();
            };
            Action end = () =>
            {
                if (kind == "drink") drink?.End();
                else if (kind == "phone") phone?.End();
                else smoke?.End();
            };
            lb.onStartAction.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
            {
                on = true;
                MelonCoroutines.Start(Later(delay, () =>
                {
                    if (on)
                    {
                        try { begin(); } catch { }
                    }
                }));
            })));
            lb.onEndAction.AddListener(DelegateSupport.ConvertDelegate<UnityAction>(new Action(() =>
            {
                bool was = on;
                on = false;
                if (was)
                {
                    try { end(); } catch { }
                }
            })));
        }

        /// <summary>
        /// Waits in scaled game time, so a paused or sped-up game stretches or shortens the delay.
        /// </summary>
        static IEnumerator Later(float s, Action a)
        {
            float t = Time.time + s;
            while (Time.time < t) yield return null;
            a();
        }

        // Two people whose talks name each other, at the same spot and minute, share one
        // conversation place with a stand point each.
        static void MakeTalks()
        {
            // Each talk is paired with at most one later talk. The match needs the two people to
            // name each other, start at the same minute and be at the same spot. A talk left
            // unpaired gets no location.
            TalkPlaces = 0;
            var done = new HashSet<int>();
            var hold = new GameObject("BW holder (talks)");
            hold.SetActive(false);
            var made = new List<GameObject>();
            for (int i = 0; i < talks.Count; i++)
            {
                if (done.Contains(i)) continue;
                var (me, mine, myTalk) = talks[i];
                int other = -1;
                for (int j = i + 1; j < talks.Count; j++)
                    if (!done.Contains(j) && talks[j].Item1.id == mine.partner && talks[j].Item2.partner == me.id
                        && talks[j].Item2.start == mine.start && talks[j].Item2.spot == mine.spot)
                    { other = j; break; }
                done.Add(i);
                // A talk whose partner has no copy is marked done and left without a location.
                if (other < 0 || me.npc == null || talks[other].Item1.npc == null) continue;
                done.Add(other);
                var (them, theirs, theirTalk) = talks[other];
                // Ordinal id order picks stand point 0, which matches TalkSpot giving side (a) to
                // the lower id.
                bool meFirst = string.CompareOrdinal(me.id, them.id) < 0;
                Rec a = meFirst ? me : them, b = meFirst ? them : me;
                Slot sa = meFirst ? mine : theirs, sb = meFirst ? theirs : mine;
                var place = new GameObject($"BW talk {mine.spot} {Clock(mine.start):0000} {a.first}+{b.first}");
                // The places are built under an inactive holder and moved to root once all are
                // complete.
                place.transform.SetParent(hold.transform, false);
                place.transform.position = spots[mine.spot].position;
                ConversationLocation loc = place.AddComponent<ConversationLocation>();
                var stands = new Il2CppReferenceArray<Transform>(2);
                stands[0] = sa.at;
                stands[1] = sb.at;
                loc.StandPoints = stands;
                var npcs = new Il2CppSystem.Collections.Generic.List<NPC>();
                npcs.Add(a.npc);
                npcs.Add(b.npc);
                loc.NPCs = npcs;
                myTalk.Location = loc;
                theirTalk.Location = loc;
                made.Add(place);
                TalkPlaces++;
            }
            foreach (GameObject g in made) g.transform.SetParent(root.transform, true);
            UnityEngine.Object.Destroy(hold);
        }

        /// <summary>
        /// Counts the conversation actions that report they are conversing now. Any that fail to
        /// answer are skipped.
        /// </summary>
        public static int Conversing
        {
            get
            {
                int n = 0;
                foreach (var t in talks)
                {
                    try { if (t.Item3 != null && t.Item3.IsConversating) n++; }
                    catch { }
                }
                return n;
            }
        }

        // Where someone stands before sitting at a desk: three quarters of a metre back from it.
        static Transform SeatSpot(string seat)
        {
            // A desk has one stand point, shared by everyone who uses it and cached by its key.
            string key = "seatstand " + seat;
            if (spots.TryGetValue(key, out Transform t)) return t;
            var s = seats[seat];
            float yaw = s.yawDeg * Mathf.Deg2Rad;
            // Yaw 0 faces +x and 90 faces +z. The stand point is 0.75 m behind the desk position,
            // facing it.
            Vector3 face = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            t = Spot(key, s.pos - face * 0.75f, true);
            t.rotation = Quaternion.LookRotation(face);
            return t;
        }

        // The two sides of a talk spot, facing each other - the lower id takes side (a).
        static Transform TalkSpot(string spot, string me, string partner)
        {
            // A null partner counts as first, so a talk with no one takes side (a).
            bool first = partner == null || string.CompareOrdinal(me, partner) < 0;
            string key = spot + (first ? " (a)" : " (b)");
            if (spots.TryGetValue(key, out Transform t)) return t;
            Vector3 at = spots[spot].position;
            // The two sides are 0.45 m either side of the spot along x, facing each other 0.9 m
            // apart. The spot's position is read at the moment the side is made.
            Vector3 off = new Vector3(0.45f, 0f, 0f);
            t = Spot(key, at + (first ? off : -off), true);
            t.rotation = Quaternion.LookRotation(first ? -off : off);
            return t;
        }

        /// <summary>
        /// A seat set with one seat at the desk. Its sitting point is SitHeight up and its access
        /// point 0.75 m behind, which is the same place as SeatSpot's stand point.
        /// </summary>
        static AvatarSeatSet MakeSeat(Rec r)
        {
            var s = seats[r.seat];
            float yaw = s.yawDeg * Mathf.Deg2Rad;
            Vector3 face = new Vector3(Mathf.Cos(yaw), 0f, Mathf.Sin(yaw));
            var set = new GameObject("BW seat " + r.seat);
            set.transform.SetParent(root.transform, false);
            set.transform.position = s.pos;
            set.transform.rotation = Quaternion.LookRotation(face);
            var seatGo = new GameObject("Seat");
            seatGo.transform.SetParent(set.transform, false);
            Transform sitting = new GameObject("SittingPoint").transform;
            sitting.SetParent(seatGo.transform, false);
            sitting.localPosition = new Vector3(0f, SitHeight, 0f);
            Transform access = new GameObject("AccessPoint").transform;
            access.SetParent(seatGo.transform, false);
            access.localPosition = new Vector3(0f, 0f, -0.75f);
            AvatarSeat seat = seatGo.AddComponent<AvatarSeat>();
            seat.SittingPoint = sitting;
            seat.AccessPoint = access;
            AvatarSeatSet seatSet = set.AddComponent<AvatarSeatSet>();
            var arr = new Il2CppReferenceArray<AvatarSeat>(1);
            arr[0] = seat;
            seatSet.Seats = arr;
            return seatSet;
        }

        // Once the network is up: the server spawns everyone, hidden and with their schedules
        // off until they are placed; a guest waits for the host's copies to arrive.
        static IEnumerator SpawnWhenServer()
        {
            // The network is given up to 180 s to become either server or client.
            float t0 = Time.realtimeSinceStartup;
            while (!InstanceFinder.IsServer && !InstanceFinder.IsClient && Time.realtimeSinceStartup - t0 < 180f)
                yield return null;
            // Anyone who is not the server is treated as a guest, including when the wait timed
            // out. A guest waits up to 20 s for any host copy to arrive, then marks spawned either
            // way.
            if (!InstanceFinder.IsServer)
            {
                float c0 = Time.realtimeSinceStartup;
                guest = true;
                while (Time.realtimeSinceStartup - c0 < 20f)
                {
                    bool any = false;
                    foreach (Rec r in All)
                    {
                        try
                        {
                            if (r.go != null && r.go.GetComponent<NetworkObject>().IsSpawned) { any = true; break; }
                        }
                        catch { }
                    }
                    if (any) break;
                    yield return null;
                }
                spawned = true;
                SpawnReport = "island npcs: guest - the host's game spawns and runs them";
                BreakwaterMod.Log.Msg(SpawnReport);
                yield break;
            }
            int ok = 0, bad = 0;
            string errs = "";
            var all = new List<GameObject>();
            foreach (Rec r in All) if (r.go != null) all.Add(r.go);
            foreach (PoliceOfficer p in Officers) if (p != null) all.Add(p.gameObject);
            foreach (GameObject go in all)
            {
                NetworkObject no = null;
                try
                {
                    no = go.GetComponent<NetworkObject>();
                    // Each copy not yet spawned is spawned by the server with no owner, in the
                    // default scene. One failure is noted and does not stop the others.
                    if (!no.IsSpawned) InstanceFinder.ServerManager.Spawn(go, (NetworkConnection)null, default(Scene));
                }
                catch (Exception e)
                {
                    if (errs.Length < 300) errs += $" [{go.name}: {e.Message.Split('\n')[0]}]";
                }
                try
                {
                    if (no != null && no.IsSpawned) ok++;
                    else bad++;
                }
                catch { bad++; }
            }
            // One frame passes before the unplaced people are hidden and their schedules switched
            // off, until Place shows them. Officers are hidden too.
            yield return null;
            foreach (Rec r in All)
            {
                if (r.npc == null || r.placed) continue;
                try { r.sched?.DisableSchedule(); r.npc.SetVisible(false, false); } catch { }
            }
            foreach (PoliceOfficer p in Officers)
            {
                if (p == null) continue;
                try { p.SetVisible(false, false); } catch { }
            }
            spawned = true;
            SpawnReport = $"island npcs: spawned {ok} of {ok + bad} after {Time.realtimeSinceStartup - t0:F1} s" + errs;
            BreakwaterMod.Log.Msg(SpawnReport);
        }

        // The place an anchor belongs to: "a.b.<place>.<what>" is <place>, unless aliased.
        static string Poi(string anchor)
        {
            // "bw.anchor.mast.work" gives "mast". The place and the next part are first looked up
            // in PoiAlias: "x.y.crown-return.01" gives "lot-1200023". A name with fewer than four
            // parts is returned as it is.
            string[] p = anchor.Split('.');
            if (p.Length >= 4 && PoiAlias.TryGetValue(p[2] + "." + p[3], out string alias)) return alias;
            if (p.Length < 4) return anchor;
            return p[2];
        }

        // The squared flat distance to the nearest road point.
        static float RoadDist(Vector3 p)
        {
            // With no road points, this returns float.MaxValue, so every candidate ties, and the
            // first one found is kept.
            float best = float.MaxValue;
            foreach (Vector3 c in roadPts)
            {
                float d = (c.x - p.x) * (c.x - p.x) + (c.z - p.z) * (c.z - p.z);
                if (d < best) best = d;
            }
            return best;
        }

        static string FrontReport()
        {
            return $"fronts: {frontDoors} at a door, {frontUnits} at a unit entrance, {frontSides} at the street side, {frontStale} from old coordinates; clerks behind a counter {clerks} ({clerksWalk} can walk there)";
        }

        private static (Vector3 at, Vector3 face, bool entrance) Front(string poi, Vector3 stale)
        {
            // Each place is worked out once and cached. The stale position passed in later is then
            // ignored.
            if (fronts.TryGetValue(poi, out var got)) return got;
            var result = (stale, Vector3.forward, false);

            // A unit's own entrance, where one is known and on the navmesh.
            if (poi != "channel" && unitFronts.TryGetValue(poi, out var uf)
                && NavMesh.SamplePosition(uf.outside, out var entranceHit, 1.5f, NavMesh.AllAreas))
            { result = (entranceHit.position, uf.across, true); frontUnits++; }
            // The building's own doors: a point just outside each one on its floor, the one
            // nearest the road winning.
            else if (buildings.TryGetValue(poi, out Bld o))
            {
                // A floor below -4.2 is taken as -3.65, the road's height.
                float ground = o.ground < -4.2f ? -3.65f : o.ground;
                float best = float.MaxValue;

                // Inside the footprint widened by "by" metres; a negative "by" shrinks it.
                bool In(Vector3 p, float by) { return p.x > o.lo.x - by && p.x < o.hi.x + by && p.z > o.lo.y - by && p.z < o.hi.y + by; }

                foreach (var d in Doors.All())
                {
                    Vector3 pos = d.Item2, outward = d.Item3;
                    // The mast never takes a door, so it falls to the side test below.
                    if (poi == "mast") break;                // the mast takes no door

                    if (!In(pos, 1.0f)) continue;            // the door belongs to this building
                    // A door's position is about 1.1 m above its floor, so only doors within 1.3 m
                    // of that height count.
                    if (Mathf.Abs(pos.y - 1.1f - ground) > 1.3f) continue;   // on its floor
                    foreach (float side in new float[] { 1f, -1f })
                    {
                        // Both sides of each door are tried, 1 m out and 1 m below the door's
                        // height. Only a side outside the slightly shrunk footprint and on the
                        // navmesh counts, and the one closest to the road wins.
                        Vector3 outside = pos + outward * (1.0f * side);
                        outside.y = pos.y - 1.0f;            // walk at street level, not door height
                        if (In(outside, -0.25f)) continue;   // still inside the building
                        if (!NavMesh.SamplePosition(outside, out var hit, 1.0f, NavMesh.AllAreas)) continue;

                        float d2 = RoadDist(hit.position);
                        if (d2 < best) { best = d2; result = (hit.position, outward * side, true); }
                    }
                }

                if (result.Item3) { frontDoors++; }
                else
                {
                    // No door: the middle of whichever side of the building is nearest the road.
                    Vector2 mid = (o.lo + o.hi) * 0.5f;
                    (Vector3 stand, Vector3 outward)[] ways = {
                        (new Vector3(mid.x, ground, o.lo.y - 1.4f), Vector3.back),
                        (new Vector3(mid.x, ground, o.hi.y + 1.4f), Vector3.forward),
                        (new Vector3(o.lo.x - 1.4f, ground, mid.y), Vector3.left),
                        (new Vector3(o.hi.x + 1.4f, ground, mid.y), Vector3.right),
                    };
                    // Each side's midpoint, 1.4 m out, must be on the navmesh within 2 m. The one
                    // nearest the road wins, and it faces out from that side.
                    foreach (var w in ways)
                    {
                        if (!NavMesh.SamplePosition(w.stand, out var hit, 2.0f, NavMesh.AllAreas)) continue;
                        float d2 = RoadDist(hit.position);
                        if (d2 < best) { best = d2; result = (hit.position, w.outward, true); }
                    }
                    if (result.Item3) frontSides++;
                }
            }
            if (!result.Item3)
            {
                // Last resort: the old coordinates, down to the surface.
                Vector3 p = stale;
                // The stale point is dropped onto the ground from 60 m up, moved off the road, and
                // snapped to the navmesh within 3 m where possible. It faces +z and is marked as
                // no entrance.
                if (Physics.Raycast(new Vector3(p.x, 60, p.z), Vector3.down, out RaycastHit h, 120f, GroundMask, QueryTriggerInteraction.Ignore))
                    p = h.point;
                p = OffRoad(p);
                if (NavMesh.SamplePosition(p, out var hitD, 3f, NavMesh.AllAreas)) p = hitD.position;
                result = (p, Vector3.forward, false);
                frontStale++;
            }
            fronts[poi] = result;
            return result;
        }

        // A point at the road's own height (-3.65) is moved to the nearest ground a few
        // centimetres higher within twelve metres - the kerb beside it.
        public static Vector3 OffRoad(Vector3 p)
        {
            // Only a point within 3.5 cm of the road's height -3.65 is moved.
            if (Mathf.Abs(p.y - -3.65f) > 0.035f) return p;
            // Rings of 1.5 to 12 m are tried in sixteen directions 22.5 degrees apart, nearest
            // ring first. The first ground found 5 to 30 cm above the point with navmesh within
            // 0.5 m wins.
            foreach (float dist in new[] { 1.5f, 3f, 4.5f, 6f, 8f, 10f, 12f })
                for (int k = 0; k < 16; k++)
                {
                    float a = k * Mathf.PI / 8f;
                    Vector3 at = p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * dist;
                    if (!Physics.Raycast(new Vector3(at.x, p.y + 3f, at.z), Vector3.down, out RaycastHit hit, 6f, GroundMask, QueryTriggerInteraction.Ignore)) continue;
                    float up = hit.point.y - p.y;
                    if (up <= 0.05f || up >= 0.30f) continue;
                    if (NavMesh.SamplePosition(hit.point, out var off, 0.5f, NavMesh.AllAreas)) return off.position;
                }
            return p;
        }

        /// <summary>
        /// Reads the copy's own in-building flag, so r.npc must exist.
        /// </summary>
        public static bool Indoors(Rec r) { return r.npc.isInBuilding; }

        public static int NowMinutes()
        {
            try
            {
                // The game's time is a clock number: 1430 gives 14 * 60 + 30 = 870. If it can't be
                // read, noon is used.
                int t = NetworkSingleton<TimeManager>.Instance.CurrentTime;   // 0-2359
                return t / 100 * 60 + t % 100;
            }
            catch { return 12 * 60; }
        }

        // The slot a person should be in at the clock's minute - slots that cross midnight included.
        static Slot Current(Rec r, int now)
        {
            // Slots are tested in list order with wrap-around. A slot from 1020 to 540 has length
            // 960, and at minute 120 it has run 540 minutes, so it is current. A slot with equal
            // start and end has length 0 and never matches.
            foreach (Slot s in r.slots)
            {
                int len = ((s.end - s.start) % 1440 + 1440) % 1440;
                int through = ((now - s.start) % 1440 + 1440) % 1440;
                if (through < len) return s;
            }
            // A minute that no slot covers falls back to the first slot.
            return r.slots.Count > 0 ? r.slots[0] : null;
        }

        /// <summary>
        /// A null slot gives root's position. A home slot gives its building's position. Otherwise
        /// the slot's own resolved point, then the seat's access point, then a talk action's
        /// destination, and finally the named spot or root.
        /// </summary>
        static Vector3 Where(Rec r, Slot s)
        {
            if (s == null) return root.transform.position;
            if (s.kind == "home" && homes.TryGetValue(s.spot, out var h)) return h.Item1.transform.position;
            if (s.at != null) return s.at.position;
            if (s.kind == "sit" && r.seatSet != null) return r.seatSet.Seats[0].AccessPoint.position;
            if (s.kind == "talk")
                foreach (var (slot, action) in r.actions)
                    if (ReferenceEquals(slot, s))
                    {
                        var le = action.TryCast<NPCEvent_LocationBasedAction>();
                        if (le != null && le.Destination != null) return le.Destination.position;
                    }
            return spots.TryGetValue(s.spot, out Transform t) ? t.position : root.transform.position;
        }

        static void Place(Rec r, int now)
        {
            Slot s = Current(r, now);
            Vector3 at = Where(r, s);
            // Anyone inside a building is taken out first, so the warp is not undone by being
            // indoors.
            try { if (r.npc.isInBuilding) r.npc.ExitBuilding(r.npc.CurrentBuilding); } catch { }
            r.npc.Movement.Warp(at);
            // Office staff start parked; the staff level brings them in.
            if (r.role == "office") { r.parked = true; r.placed = true; Park(r, true); return; }
            // Everyone but office staff is shown, their schedule switched on and its current state
            // applied, with an error in that last step ignored.
            r.npc.SetVisible(true, false);
            r.sched?.EnableSchedule();
            try { r.sched?.EnforceState(true); } catch { }
            r.placed = true;
        }

        // Parked is inside the office building with the schedule off; unparked is back where
        // the schedule says, with the schedule on again.
        static void Park(Rec r, bool park)
        {
            // Without the office home, parking does nothing and the flag is left unchanged.
            if (!homes.TryGetValue(HomeOffice, out var h)) return;
            if (park)
            {
                try { r.sched?.DisableSchedule(); } catch { }
                try
                {
                    // Entering the office building is attempted only when the person is not
                    // already inside. If it fails, they are hidden instead.
                    if (!r.npc.isInBuilding) r.npc.EnterBuilding((NetworkConnection)null, h.Item1.GUID.ToString(), 0);
                }
                catch (Exception e)
                {
                    r.report += " park " + e.Message.Split('\n')[0];
                    try { r.npc.SetVisible(false, false); } catch { }
                }
            }
            else
            {
                try { if (r.npc.isInBuilding) r.npc.ExitBuilding(r.npc.CurrentBuilding); } catch { }
                // Unparking warps them to where the clock's slot says before showing them and
                // turning the schedule back on.
                try { r.npc.Movement.Warp(Where(r, Current(r, NowMinutes()))); r.npc.SetVisible(true, false); } catch { }
                try { r.sched?.EnableSchedule(); r.sched?.EnforceState(true); } catch { }
            }
            r.parked = park;
        }

        public static int StaffIn
        {
            get
            {
                int n = 0;
                foreach (Rec r in All) if (r.role == "office" && r.npc != null && !r.parked) n++;
                return n;
            }
        }

        // At most once a second, once everyone is placed: office staff in or out by the staff
        // level, doors opened for those passing, and anyone stuck started again.
        public static void Tick()
        {
            // Runs at most once a second of unscaled time, and only after OnIslandReady has placed
            // everyone.
            if (!placed || Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 1f;
            if (guest) { try { OpenDoors(); } catch { } return; }   // guests only move the doors
            // A forced level wins. Otherwise the level comes from Blunder, or 0 when there is no
            // model.
            int level = ForceStaffLevel >= 0 ? ForceStaffLevel : (Blunder.M != null ? Blunder.M.Level : 0);
            string key = level.ToString();
            // Staff are moved only when the level changes. At level 2, workers of levels 1 and 2
            // are in and those of level 3 are parked, and level 0 parks everyone.
            if (key != staffKey)
            {
                staffKey = key;
                foreach (Rec r in All)
                {
                    if (r.role != "office" || r.npc == null) continue;
                    bool on = level > 0 && r.level <= level;
                    // Park is called only when a worker's state differs from what the level wants.
                    if (on == r.parked) Park(r, !on);
                }
            }
            try { OpenDoors(); } catch { }
            try { Unstick(); } catch { }
        }

        // A person following their schedule who, for four samples running, stands still away
        // from where their slot puts them (or indoors when they should be out) is handed their
        // schedule again - never within eighteen metres of the player.
        static readonly Dictionary<int, int> stuck = new Dictionary<int, int>();   // per Rec index
        static int scan;
        public static int Unstuck;
        static readonly List<Vector3> walkers = new List<Vector3>();

        static void Unstick()
        {
            if (All.Count == 0) return;
            int now = NowMinutes();
            Player me = Player.Local;
            // With no local player the distance test is made from a point far below, so it never
            // blocks.
            Vector3 player = me != null ? me.transform.position : new Vector3(0, -999, 0);
            // Twelve people are sampled per tick, round-robin, so with 60 people each is sampled
            // every 5 s and four stuck samples take about 20 s.
            for (int tries = 0; tries < 12; tries++)
            {
                Rec r = All[(scan++) % All.Count];
                if (r.npc == null || r.parked || !r.placed) continue;
                if (r.isDealer) continue;   // the game runs dealers itself
                bool isStuck = false;
                try
                {
                    Slot slot = Current(r, now);
                    if (slot == null) continue;
                    var beh = r.npc.Behaviour.activeBehaviour;
                    // Someone doing anything but following their schedule has their count reset
                    // and is left alone.
                    if (beh != null && beh.Name != "Follow Schedule") { stuck[r.index] = 0; continue; }
                    bool indoors = r.npc.isInBuilding;
                    // At home, they count as stuck only if they are outdoors, not moving and more
                    // than 2.5 m flat from the home building. Elsewhere, being indoors counts, and
                    // so does standing still more than 2.5 m from the slot's point.
                    if (slot.kind == "home")
                        isStuck = !indoors && !r.npc.Movement.IsMoving
                                  && Flat(r.go.transform.position, Where(r, slot)) > 2.5f;
                    else
                        isStuck = indoors || (!r.npc.Movement.IsMoving && Flat(r.go.transform.position, Where(r, slot)) > 2.5f);
                }
                catch { continue; }
                int c = isStuck ? (stuck.TryGetValue(r.index, out int v) ? v + 1 : 1) : 0;
                stuck[r.index] = c;
                if (c < 4) continue;
                // Within 18 m of the player, the count stays at four or more, so the person is
                // tried again at the next sample once the player is farther off.
                if ((r.go.transform.position - player).sqrMagnitude <= 18f * 18f) continue;   // the player may be looking
                stuck[r.index] = 0;
                try { r.sched?.EnforceState(true); Unstuck++; }
                catch { }
            }
        }
        static float Flat(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }

        static void OpenDoors()
        {
            Player me = Player.Local;
            if (me == null) return;
            Vector3 pe = me.transform.position;
            // Beyond 420 m flat from that point, no doors are worked.
            if ((new Vector2(pe.x - 40f, pe.z - 410f)).sqrMagnitude > 420f * 420f) return;   // nowhere near the island
            walkers.Clear();
            foreach (Rec r in All)
            {
                if (r.npc == null || r.parked) continue;
                Vector3 w = r.go.transform.position;
                // Only people and officers within 90 m of the player are passed to Doors.Passers.
                // Parked staff are left out.
                if ((w - pe).sqrMagnitude < 90f * 90f) walkers.Add(w);
            }
            foreach (PoliceOfficer p in Officers)
            {
                if (p == null) continue;
                Vector3 w = p.transform.position;
                if ((w - pe).sqrMagnitude < 90f * 90f) walkers.Add(w);
            }
            Doors.Passers(walkers);
        }

        // Switches every person's schedule into or out of curfew mode; reports how many took it.
        public static string Curfew(bool on)
        {
            // Counts the schedules that accepted the switch. Failure notes stop growing at about
            // 200 characters.
            int n = 0; string miss = "";
            foreach (Rec r in All)
            {
                if (r.npc == null || r.sched == null) continue;
                try { r.sched.SetCurfewModeEnabled(on); n++; }
                catch (Exception e) { if (miss.Length < 200) miss += $" [{r.Name}: {e.Message.Split('\n')[0]}]"; }
            }
            return $"{n} schedules{miss}";
        }

        // Every placed, unparked person's schedule applied again.
        public static void EnforceAll()
        {
            foreach (Rec r in All)
                if (r.npc != null && !r.parked && r.placed)
                    try { r.sched?.EnforceState(true); } catch { }
        }

        /// <summary>
        /// Counts dealer records whose copy really is a Dealer. A person made as a resident after a
        /// failed dealer copy is not counted.
        /// </summary>
        public static int Dealers
        {
            get
            {
                int n = 0;
                foreach (Rec r in All)
                    try { if (r.npc != null && r.isDealer && r.npc.TryCast<Dealer>() != null) n++; }
                    catch { }
                return n;
            }
        }

        public static IEnumerable<(string name, Vector3 at, Vector3 face, bool entrance)> DealerDoors()
        {
            foreach (Rec r in All)
            {
                if (!r.isDealer) continue;
                // Only dealers whose "dealer:" home has a door are listed.
                if (!homes.TryGetValue("dealer:" + r.id, out var h) || h.Item2 == null) continue;
                Vector3 at = h.Item2.AccessPoint != null ? h.Item2.AccessPoint.position : h.Item1.transform.position;
                // Whether the door is the game's own dealer door.
                bool entrance = false;
                try { entrance = h.Item2.TryCast<DealerStaticDoor>() != null; } catch { }
                // The third value is the door's position raised 1.05 m, not a direction. The
                // fourth tells whether the door copied is the game's dealer door.
                yield return (r.Name, at, h.Item2.transform.position + Vector3.up * 1.05f, entrance);
            }
        }

        public static int Made
        {
            get
            {
                int n = 0;
                foreach (Rec r in All) if (r.npc != null) n++;
                return n;
            }
        }
        /// <summary>
        /// A null role counts everyone made, and "resident" counts every role but office. A test
        /// that throws counts as false.
        /// </summary>
        public static int Count(string role, System.Func<Rec, bool> f)
        {
            int n = 0;
            foreach (Rec r in All)
                if (r.npc != null && (role == null || r.role == role || (role == "resident" && r.role != "office")) )
                {
                    try { if (f(r)) n++; } catch { }
                }
            return n;
        }

        // Every drawn person's renderers checked for the same mesh twice in one place, a part
        // mirrored by a negative scale, or a missing material.
        public static string SurfaceCheck(out int problems, out int people)
        {
            problems = 0;
            people = 0;
            int eyes = 0;
            var sb = new StringBuilder();
            var bodies = new List<(string name, GameObject go)>();
            foreach (Rec r in All) if (r.npc != null && !r.parked) bodies.Add((r.Name, r.go));
            foreach (PoliceOfficer p in Officers) if (p != null) bodies.Add((p.FullName, p.gameObject));
            foreach (var (name, body) in bodies)
            {
                // A mesh counts as doubled when the same mesh name has its bounds centre at the
                // same 2 cm grid point (coordinates times 50, rounded) more than once; each such
                // key is counted once.
                var seen = new Dictionary<string, int>();
                int mirrored = 0, bare = 0, doubled = 0, drawn = 0;
                string mirroredNames = "";
                foreach (Renderer rd in body.GetComponentsInChildren<Renderer>(false))
                {
                    // Only enabled renderers in active objects that are actually drawn are
                    // checked. Shadow-only renderers are skipped.
                    if (!rd.enabled || rd.shadowCastingMode == ShadowCastingMode.ShadowsOnly) continue;
                    SkinnedMeshRenderer skin = rd.TryCast<SkinnedMeshRenderer>();
                    MeshFilter mf = rd.GetComponent<MeshFilter>();
                    Mesh mesh = skin != null ? skin.sharedMesh : mf != null ? mf.sharedMesh : null;
                    if (mesh == null) continue;
                    drawn++;
                    Vector3 c = rd.bounds.center;
                    string key = $"{mesh.name}@{Mathf.RoundToInt(c.x * 50f)},{Mathf.RoundToInt(c.y * 50f)},{Mathf.RoundToInt(c.z * 50f)}";
                    seen[key] = seen.TryGetValue(key, out int k) ? k + 1 : 1;
                    if (seen[key] == 2) doubled++;
                    Vector3 sc = rd.transform.lossyScale;
                    // A negative product of the world scale means the part is mirrored. Eye, lid,
                    // brow and pupil parts are tallied apart and not counted as problems.
                    if (sc.x * sc.y * sc.z < 0f)
                    {
                        string part = rd.gameObject.name.ToLowerInvariant();
                        if (part.Contains("eye") || part.Contains("lid") || part.Contains("brow") || part.Contains("pupil")) eyes++;
                        else { mirrored++; mirroredNames += rd.gameObject.name + " "; }
                    }
                    // A renderer with any null material counts once.
                    foreach (Material m in rd.sharedMaterials)
                        if (m == null) { bare++; break; }
                }
                if (drawn == 0) continue;
                people++;
                int q = doubled + mirrored + bare;
                problems += q;
                // The detail is added only while the report is under 900 characters. Problems past
                // that point are still counted.
                if (q > 0 && sb.Length < 900)
                {
                    sb.Append($" [{name}: ");
                    foreach (var kv in seen) if (kv.Value > 1) sb.Append(kv.Key + " x" + kv.Value + " ");
                    if (mirrored > 0) sb.Append($"{mirrored} mirrored ({mirroredNames.Trim()}) ");
                    if (bare > 0) sb.Append($"{bare} without material");
                    sb.Append("]");
                }
            }
            string head = problems != 0
                ? $"{people} drawn people, {problems} problems:" + sb
                : $"{people} drawn people: no doubled meshes, no mirrored parts, no missing materials";
            return head + $" ({eyes} mirrored eye parts, as on every game NPC)";
        }

        // For everyone seated: hips, root and avatar heights above their seat.
        public static string HipHeights()
        {
            var sb = new StringBuilder();
            foreach (Rec r in All)
            {
                // Only people with a seat set who are sitting right now are listed.
                if (r.seatSet == null || r.npc == null || !Seated(r)) continue;
                try
                {
                    Transform hips = r.npc.Avatar.HipBone;
                    // All three heights are measured from the desk position's height.
                    float y = seats[r.seat].pos.y;
                    sb.Append($" {r.first} hips {hips.position.y - y:F2} root {r.go.transform.position.y - y:F2} avatar {r.npc.Avatar.transform.position.y - y:F2};");
                }
                catch { }
            }
            return sb.ToString();
        }

        public static bool Moving(Rec r) { return r.npc.Movement.IsMoving; }

        /// <summary>
        /// True while any of the person's sit actions reports seated.
        /// </summary>
        public static bool Seated(Rec r)
        {
            foreach (var a in r.actions)
            {
                NPCEvent_Sit sit = a.Item2.TryCast<NPCEvent_Sit>();
                if (sit != null && sit.seated) return true;
            }
            return false;
        }

        /// <summary>
        /// Both lookups give zeros for a name without a known desk.
        /// </summary>
        public static Vector3 SeatOf(string name)
        {
            foreach (Rec r in All)
                if (r.Name == name && r.seat != null && seats.TryGetValue(r.seat, out var s)) return s.pos;
            return Vector3.zero;
        }

        public static float SeatYaw(string name)
        {
            foreach (Rec r in All)
                if (r.Name == name && r.seat != null && seats.TryGetValue(r.seat, out var s)) return s.yawDeg;
            return 0f;
        }

        /// <summary>
        /// Each made person with the point their current slot resolves to at the given minute.
        /// </summary>
        public static IEnumerable<(Rec, Vector3)> Targets(int now)
        {
            foreach (Rec r in All)
                if (r.npc != null) yield return (r, Where(r, Current(r, now)));
        }

        // Everyone made: where they are, whether indoors, their schedule's current action and
        // their behaviour - for the console.
        public static string Detail()
        {
            var sb = new System.Text.StringBuilder();
            int now = NowMinutes();
            foreach (Rec r in All)
            {
                // People without a copy are listed as "not made", with their noted failures.
                if (r.npc == null) { sb.Append($" [{r.Name}: not made{r.report}]"); continue; }
                string act = "?";
                try { act = r.sched != null && r.sched.ActiveAction != null ? r.sched.ActiveAction.gameObject.name : "none"; }
                catch { }
                string beh = "?";
                try { beh = r.npc.Behaviour.activeBehaviour != null ? r.npc.Behaviour.activeBehaviour.Name : "none"; }
                catch { }
                bool ind = false; try { ind = r.npc.isInBuilding; } catch { }
                sb.Append($" [{r.Name} ({r.role}{(r.parked ? ", parked" : "")}): {Util.V(r.go.transform.position)} {(ind ? "indoors" : "out")} '{act}' {beh}{r.report}]");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empties the shared lists and tables and resets the flags and counters, then destroys the
        /// holder and root, and every copy with them. Connections, TalkPlaces, VaryCount, Unstuck
        /// and ScamazonStaff are not reset here.
        /// </summary>
        public static void Clear()
        {
            ScamazonWork.Clear();
            Gang.Clear(); GangBikes.Clear();
            All.Clear(); Officers.Clear(); spots.Clear(); spotHasY.Clear(); homes.Clear(); seats.Clear(); buildings.Clear(); roadPts.Clear(); counters.Clear(); unitFronts.Clear(); anchorNames.Clear(); personals.Clear(); users.Clear(); homeAlias.Clear(); talks.Clear(); islanders.Clear(); doorLooks.Clear(); DoorsOnWalls = 0; DoorNotes = ""; DoorsModelled = 0; modelledDoors.Clear(); fronts.Clear(); frontDoors = frontUnits = frontSides = frontStale = 0; clerks = clerksWalk = 0; stuck.Clear(); Enclosed.Clear();
            guest = placed = spawned = built = false; hasOffice = false; staffKey = null;
            // The patterns are the game's own - never destroyed with ours.
            protoTalk = null; protoSit = null; protoHome = null; protoSmoke = null; protoStand = null; protoDoor = null;
            // The holder is gone after a complete Build; it is still here only if Build stopped
            // part way.
            if (holder != null) UnityEngine.Object.Destroy(holder);
            holder = null;
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            Report = "island npcs not built"; SpawnReport = "not spawned"; PlaceReport = "not placed";
        }

        // Once the island's colliders and navmesh exist: the anchors are put down on the ground,
        // homes and dealers' doors go to their buildings' fronts, each user of a shared anchor
        // gets a place of their own at it, the meeting places go beside their fronts, and then
        // everyone is put where the clock says they should be.
        public static IEnumerator OnIslandReady()
        {
            // Does nothing without a finished Build. A Clear during the wait also ends it, because
            // built becomes false.
            if (!built) yield break;
            // It waits up to three minutes for the spawn (or a guest's wait for the host's copies).
            float t0 = Time.realtimeSinceStartup;
            while (built && !spawned && Time.realtimeSinceStartup - t0 < 180f) yield return null;
            // A Clear in the meantime leaves nothing to place.
            if (!built) yield break;

            // The anchors (and the personal spots copied from them) give only x and z. Each is put
            // on the ground found within 3 m above or below it - not from high up, so a roof over
            // an indoor anchor is not taken for its floor - and moved off the road onto the kerb.
            int settled = 0, flat = 0;
            // Only spots made without their own height are moved: the file's anchors and the
            // personal spots. A ray from 3 m above down to 3 m below finds the ground, and a point
            // left at road height is moved onto the kerb.
            foreach (var kv in spots)
            {
                if (!spotHasY.TryGetValue(kv.Key, out bool hasY) || hasY) continue;
                flat++;
                try
                {
                    Vector3 p = kv.Value.position;
                    if (Physics.Raycast(new Vector3(p.x, p.y + 3f, p.z), Vector3.down, out RaycastHit hit, 6f, GroundMask, QueryTriggerInteraction.Ignore))
                    {
                        kv.Value.position = OffRoad(hit.point);
                        settled++;
                    }
                }
                catch { }
            }

            // The homes once the anchors they stand on are down; one home's failure is only noted.
            foreach (var h in homes)
            {
                // Homes are placed after the anchors settle, because they are positioned from the
                // anchors' spots.
                try { PlaceHome(h.Key, h.Value.Item1, h.Value.Item2); }
                catch (Exception e) { DoorNotes += $" [{h.Key}: {e.Message.Split('\n')[0]}]"; }
            }

            // The personal spots after the anchors they copy.
            var path = new NavMeshPath();
            // Personal spots come after the anchors, because each copies its settled anchor's
            // position.
            foreach (Personal p in personals)
            {
                try { PlacePersonal(p, path); }
                catch { }
            }

            try { IslandRegion.Place(); }
            catch (Exception e) { BreakwaterMod.Log.Warning("island meeting places: " + e.Message); }
            yield return null;

            string head = $"island npcs: {settled} of {flat} spots without a height put on the ground; ";
            string tail = $"; dealer doors: {DoorsModelled} modelled, {DoorsOnWalls} on a wall{DoorNotes}";
            // A guest marks itself placed, which lets Tick open doors, but places no one itself.
            if (guest)
            {
                // The host's game places and runs them; a guest only moves the doors (Tick).
                placed = true;
                PlaceReport = head + "guest - the host places them; " + FrontReport() + tail;
                BreakwaterMod.Log.Msg(PlaceReport);
                yield break;
            }
            int now = NowMinutes();
            int ok = 0, bad = 0, parked = 0;
            string errs = "";
            foreach (Rec r in All)
            {
                // Everyone made and not yet placed is placed at the current minute, and one
                // failure does not stop the rest.
                if (r.npc == null || r.placed) continue;
                try
                {
                    Place(r, now);
                    ok++;
                    if (r.parked) parked++;
                }
                catch (Exception e)
                {
                    bad++;
                    r.report += " place " + e.Message.Split('\n')[0];
                    if (errs.Length < 300) errs += $" [{r.id}: {e.Message.Split('\n')[0]}]";
                }
            }
            placed = true;
            // The report shows the minute as hh:mm, and notes when the 180 s wait ran out before
            // spawning.
            PlaceReport = head + $"placed {ok} of {ok + bad} at {now / 60:00}:{now % 60:00} ({parked} office staff parked"
                + (spawned ? ")" : ", not spawned after 180 s)") + "; " + FrontReport() + tail + errs;
            BreakwaterMod.Log.Msg(PlaceReport);
        }

        // A home placed by an anchor goes to its building's front, its door just inside. A
        // dealer's door goes on their own modelled door, or else on a flat wall near the front.
        // A home with its own height (the office, a visitor's) stays where it is.
        static void PlaceHome(string name, NPCEnterableBuilding b, StaticDoor d)
        {
            // For a dealer, the data home is taken from homeAlias, and a modelled door is looked
            // up by the dealer's id.
            bool dealer = name.StartsWith("dealer:");
            // A dealer's home is found by the home the data gave them.
            string data = dealer ? homeAlias[name] : name;
            if (dealer && d != null && modelledDoors.TryGetValue(name.Substring("dealer:".Length), out var md))
            {
                // As on a wall: the door 3 cm out, its access point on the navmesh 0.9 m out.
                Vector3 stand = md.Item1 + md.Item2 * 0.9f;
                if (NavMesh.SamplePosition(stand, out NavMeshHit nh, 0.8f, NavMesh.AllAreas)) stand = nh.position;
                b.transform.position = stand;
                DoorAt(d, md.Item1 + md.Item2 * 0.03f, stand, md.Item2);
                DoorsModelled++;
                return;
            }
            // Only homes named by a data anchor without its own height are moved. Homes with their
            // own height, the office and the visitors' homes, stay where MakeHome put them.
            if (data == null || !spots.TryGetValue(data, out Transform t) || !spotHasY.TryGetValue(data, out bool hasY) || hasY) return;
            string poi = Poi(data);
            // The front is worked out from the home's place, with the anchor's settled position as
            // the fallback.
            var (at, face, _) = Front(poi, t.position);
            // The building is moved first, since the door is its child and is set in world space.
            b.transform.position = at;
            if (d == null) return;
            Vector3 wallStand = at;
            // A dealer's door is tried on a flat wall first. If no wall passes, it falls back to
            // the plain door below.
            if (dealer && WallDoor(name, d, at, face, Vector3.Cross(Vector3.up, face), ref wallStand, 5f, buildings.TryGetValue(poi, out Bld own) ? own : null))
            {
                DoorsOnWalls++;
                return;
            }
            // The front is a point about a metre out from the door.
            DoorAt(d, at - face * 1f, at, face);
        }

        // The door facing out, its access point where one stands at it, facing the door.
        static void DoorAt(StaticDoor d, Vector3 door, Vector3 stand, Vector3 outward)
        {
            // Sets the door's world position and outward facing. Its access point is set to the
            // stand point, facing back toward the door.
            d.transform.position = door;
            d.transform.rotation = Quaternion.LookRotation(outward);
            if (d.AccessPoint != null)
            {
                d.AccessPoint.position = stand;
                d.AccessPoint.rotation = Quaternion.LookRotation(-outward);
            }
        }

        // The first user of an anchor stands on it; later ones stand round it, six to a ring,
        // rings 1.2 m apart, facing it. A shop's staff at work stand behind its till instead.
        static void PlacePersonal(Personal p, NavMeshPath path)
        {
            // Every personal spot starts on its anchor. A clerk is moved behind a till if one is
            // found, and otherwise goes on to the rings.
            Vector3 a = spots[p.anchor].position;
            p.t.position = a;
            if (p.clerk && BehindCounter(p, a, path)) return;
            if (p.k == 0) return;
            // Users 1 to 6 stand on the first ring, 1.2 m out, 60 degrees apart starting along +x.
            // User 8 is on ring 1 + 7 / 6 = 2 at 60 degrees, 2.4 m out.
            int ring = 1 + (p.k - 1) / 6;
            float ang = ((p.k - 1) % 6) * Mathf.PI / 3f;
            Vector3 at = a + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * (1.2f * ring);
            // A place with no walkable ground near the anchor's height leaves them on the anchor.
            if (!NavMesh.SamplePosition(at, out NavMeshHit h, 1f, NavMesh.AllAreas) || Mathf.Abs(h.position.y - a.y) > 0.5f) return;
            p.t.position = h.position;
            Vector3 toward = new Vector3(a.x - h.position.x, 0f, a.z - h.position.z);
            // The spot faces the anchor unless it has landed within 10 cm of it.
            if (toward.sqrMagnitude > 0.01f) p.t.rotation = Quaternion.LookRotation(toward);
        }

        // The nearest till within twelve metres of the anchor, seen from the shop's front (or
        // from the anchor where the place has none): the clerk stands 0.8 m beyond it, facing
        // the front, further clerks 0.9 m to alternate sides. A place that cannot be walked to
        // from the anchor is kept as enclosed.
        static bool BehindCounter(Personal p, Vector3 a, NavMeshPath path)
        {
            // Only tills within 12 m of the anchor count, and the nearest is taken. With none, the
            // clerk is not put behind a till.
            float best = 12f * 12f;
            Vector3? till = null;
            foreach (Vector3 c in counters)
            {
                float d2 = (c - a).sqrMagnitude;
                if (d2 < best) { best = d2; till = c; }
            }
            if (till == null) return false;
            Vector3 from = a;
            string poi = Poi(p.anchor);
            // The front is used as the view point only when the place is a known building or unit
            // and its front is a real entrance.
            if (buildings.ContainsKey(poi) || unitFronts.ContainsKey(poi))
            {
                var f = Front(poi, a);
                if (f.entrance) from = f.at;
            }
            Vector3 back = till.Value - from;
            back.y = 0f;
            // A till that lies on the view point itself gives no direction, so the clerk is not
            // put behind it.
            if (back.sqrMagnitude < 0.01f) return false;
            back.Normalize();
            // The sideways offset is 0 for k 0, -0.9 m for k 1, +0.9 m for k 2 and -1.8 m for k 3,
            // so the clerks alternate sides outward from the first.
            float side = (p.k + 1) / 2 * (p.k % 2 == 1 ? -0.9f : 0.9f);
            Vector3 at = till.Value + back * 0.8f + Vector3.Cross(Vector3.up, back) * side;
            // Down onto the floor behind the till, from just above the till's own height.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 3f, GroundMask, QueryTriggerInteraction.Ignore)) at = hit.point;
            p.t.position = at;
            p.t.rotation = Quaternion.LookRotation(-back);
            clerks++;
            NavMeshHit onFloor = default;
            // The clerk's point is snapped to the navmesh only if a complete path leads there from
            // the anchor. Otherwise it is left where the raycast put it and recorded in Enclosed,
            // and it still counts as placed behind the till.
            bool walk = NavMesh.SamplePosition(a, out NavMeshHit start, 1.5f, NavMesh.AllAreas)
                        && NavMesh.SamplePosition(at, out onFloor, 0.6f, NavMesh.AllAreas)
                        && NavMesh.CalculatePath(start.position, onFloor.position, NavMesh.AllAreas, path)
                        && path.status == NavMeshPathStatus.PathComplete;
            if (walk) { p.t.position = onFloor.position; clerksWalk++; }
            else Enclosed.Add(at);
            return true;
        }
    }
}
