// Stand-in for the game's IL2CPP assemblies: the people of Main that the mod looks up - the NPCs it
// copies by id (five townsfolk and a dealer, with their homes, their day and the seat and the chat
// that serve as patterns), the police station and its officers, a street of houses by the overpass
// ramp whose doors the visitors take, a customers' meeting place, a dead drop, a plain quest and the
// voices. Only what src/ looks up is made, in its plainest form.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Animation;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Doors;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.VoiceOver;
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        static Material peopleSkin;
        static Mesh peopleBody;

        static partial void BuildPeople()
        {
            // Everything is made asleep and woken at the end, so each part is complete when it wakes.
            var people = new GameObject("NPCs");
            people.SetActive(false);
            peopleSkin = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "NPC body" };
            peopleBody = PeopleQuad("Body");

            // A street of houses east of the overpass ramp's foot, doors to the north.
            var houses = new NPCEnterableBuilding[10];
            for (int i = 0; i < houses.Length; i++)
                houses[i] = PeopleHouse($"House {i + 1}", new Vector3(10f + 10f * i, 0f, -30f), people.transform);

            // The voices.
            var male = ScriptableObject.CreateInstance<VODatabase>(); male.name = "Voice (male)";
            var female = ScriptableObject.CreateInstance<VODatabase>(); female.name = "Voice (female)";

            // The townsfolk: out from 08:00, a smoke at noon, home from 18:00.
            var trent = PeopleNpc<NPC>("trent_sherman", "Trent", "Sherman", new NPCData(), houses[0], new Vector3(12f, 0f, -20f), people.transform, male);
            var ludwig = PeopleNpc<NPC>("ludwig_meyer", "Ludwig", "Meyer", new NPCData(), houses[1], new Vector3(22f, 0f, -20f), people.transform, null);
            var donna = PeopleNpc<NPC>("donna_martin", "Donna", "Martin", new NPCData(), houses[2], new Vector3(32f, 0f, -20f), people.transform, female);
            var joyce = PeopleNpc<NPC>("joyce_ball", "Joyce", "Ball", new NPCData(), houses[3], new Vector3(42f, 0f, -20f), people.transform, female);
            var lucy = PeopleNpc<NPC>("lucy_pennington", "Lucy", "Pennington", new NPCData(), houses[4], new Vector3(52f, 0f, -20f), people.transform, female);
            // They buy from dealers.
            foreach (var n in new[] { trent, ludwig, donna, joyce, lucy }) n.gameObject.AddComponent<Customer>();

            // Donna sits on the bench at lunch; Trent and Ludwig talk on the corner at 17:00.
            var bench = new GameObject("Bench");
            bench.transform.SetParent(people.transform, false);
            bench.transform.position = new Vector3(30f, 0f, -14f);
            var seat = new GameObject("Seat");
            seat.transform.SetParent(bench.transform, false);
            var sat = seat.AddComponent<AvatarSeat>();
            sat.SittingPoint = PeoplePoint("SittingPoint", seat.transform, new Vector3(0f, 0.45f, 0f));
            sat.AccessPoint = PeoplePoint("AccessPoint", seat.transform, new Vector3(0f, 0f, -0.75f));
            var seats = bench.AddComponent<AvatarSeatSet>();
            seats.Seats = new Il2CppReferenceArray<AvatarSeat>(new[] { sat });
            var sit = PeopleAction<NPCEvent_Sit>(donna, "Sit on the bench", 1230, 1330);
            sit.SeatSet = seats;
            sit.WarpIfSkipped = true;

            var corner = new GameObject("Corner");
            corner.transform.SetParent(people.transform, false);
            corner.transform.position = new Vector3(50f, 0f, -14f);
            var chat = corner.AddComponent<ConversationLocation>();
            chat.StandPoints = new Il2CppReferenceArray<Transform>(new[] {
                PeoplePoint("Stand A", corner.transform, new Vector3(0.45f, 0f, 0f)),
                PeoplePoint("Stand B", corner.transform, new Vector3(-0.45f, 0f, 0f)) });
            chat.NPCs = new Il2CppSystem.Collections.Generic.List<NPC>();
            chat.NPCs.Add(trent);
            chat.NPCs.Add(ludwig);
            foreach (var n in new[] { trent, ludwig })
                PeopleAction<NPCEvent_Conversate>(n, "Talk on the corner", 1700, 1730).Location = chat;

            // The dealer, at home with a door to knock at.
            var mollyHome = PeopleHouse("Molly's place", new Vector3(150f, 0f, -30f), people.transform, dealerDoor: true);
            var molly = PeopleNpc<Dealer>("molly_presley", "Molly", "Presley", new DealerNPCData { HomeName = "Molly's place", SigningFee = 500f }, mollyHome, new Vector3(150f, 0f, -20f), people.transform, female);
            molly.Home = mollyHome;
            molly.HomeEvent = molly.GetComponentInChildren<NPCEvent_StayInBuilding>(true);
            ((DealerStaticDoor)mollyHome.Doors[0]).Dealer = molly;

            // The police station and its two officers, in its pool.
            var station = new GameObject("Police Station");
            station.transform.SetParent(people.transform, false);
            station.transform.position = new Vector3(150f, 0f, 30f);
            var ps = station.AddComponent<PoliceStation>();
            ps.BuildingName = "Police Station";
            ps.BakedGUID = "6a0c1f3e-5b7d-4e21-9c4a-2f8d3b6e1a07";
            ps.SpawnPoint = PeoplePoint("SpawnPoint", station.transform, new Vector3(0f, 0f, -3f));
            ps.Doors = new Il2CppReferenceArray<StaticDoor>(new[] { PeopleDoor<StaticDoor>(station.transform, new Vector3(0f, 0f, -5f)) });
            PeoplePoint("EntryPoint", station.transform, new Vector3(0f, 0f, -7f));
            foreach (var (last, x) in new[] { ("Grant", -1f), ("Hollis", 1f) })
            {
                var o = PeopleNpc<PoliceOfficer>("officer_" + last.ToLowerInvariant(), "Officer", last, new NPCData(), null, station.transform.position + new Vector3(x, 0f, -8f), people.transform, male);
                ps.OfficerPool.Add(o);
            }
            var map = DevUtilities.Singleton<Map.Map>.Instance;
            if (map != null && map.PoliceStation == null) map.PoliceStation = ps;

            // Where customers meet a dealer.
            var meet = new GameObject("Meeting place (the corner shop)");
            meet.transform.SetParent(people.transform, false);
            meet.transform.position = new Vector3(70f, 0f, -14f);
            var dl = meet.AddComponent<DeliveryLocation>();
            dl.LocationName = "the corner shop";
            dl.LocationDescription = "behind the corner shop";
            dl.StaticGUID = "1d5e8b2a-7c43-4f96-a1e0-5b9c2d7f4e38";
            dl.CustomerStandPoint = PeoplePoint("CustomerStandPoint", meet.transform, new Vector3(0f, 0f, 1f));
            dl.TeleportPoint = PeoplePoint("TeleportPoint", meet.transform, new Vector3(0f, 0f, 2f));

            // A dead drop behind the bank.
            var drop = new GameObject("Dead drop (bank)");
            drop.transform.SetParent(people.transform, false);
            drop.transform.position = new Vector3(90f, 0.5f, -14f);
            drop.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var dd = drop.AddComponent<DeadDrop>();
            dd.DeadDropName = "Behind the bank";
            dd.DeadDropDescription = "behind the bank";
            dd.BakedGUID = "9e2b7d41-3a6c-4f08-b5d1-6c8e0a4f2b93";
            var box = new GameObject("Storage");
            box.transform.SetParent(drop.transform, false);
            var store = box.AddComponent<WorldStorageEntity>();
            store.StorageEntityName = "Dead drop";
            store.SlotCount = 6;

            // A plain quest of three entries, and the story's last quest, which the builders' visit
            // waits on.
            var quests = new GameObject("Quests");
            quests.transform.SetParent(people.transform, false);
            PeopleQuest(quests.transform, "Getting Started", "Find your feet in town.", "3f7a9c15-2e84-4b6d-8a07-d41c6e9b5f20",
                "Meet the neighbours", "Find the corner shop", "Head home");
            PeopleQuest(quests.transform, "Finishing the Job", "Tie up the loose ends.", "8c2d4e61-5b37-4f09-9a1e-3e6f0b7d2c48",
                "Tie up the loose ends");

            // The groups of special customers that visit in turn: the bikers and the businessmen.
            var groups = DevUtilities.NetworkSingleton<SpecialCustomers.SpecialCustomerManager>.Instance;
            if (groups != null)
            {
                groups.transform.position = new Vector3(-40f, 0f, -60f);
                groups._specialCustomerGroups.Add(PeopleGroup("bikers", "Bikers", new[] { ("Dex", "Harlow"), ("Moe", "Grady"), ("Lena", "Shaw"), ("Burt", "Kell"), ("Ivy", "Marsh"), ("Colt", "Rayne"), ("Nell", "Pike") }));
                groups._specialCustomerGroups.Add(PeopleGroup("businessmen", "Businessmen", new[] { ("Grant", "Folsom"), ("Miles", "Ashby"), ("Owen", "Pratt") }));
            }

            people.SetActive(true);
        }

        /// <summary>A quest of the game with its entries, in order.</summary>
        static Quest PeopleQuest(Transform parent, string title, string description, string guid, params string[] entries)
        {
            var go = new GameObject(title);
            go.transform.SetParent(parent, false);
            var quest = go.AddComponent<Quest>();
            quest.title = title;
            quest.Description = description;
            quest.StaticGUID = guid;
            foreach (var entry in entries)
            {
                var e = new GameObject(entry);
                e.transform.SetParent(go.transform, false);
                var qe = e.AddComponent<QuestEntry>();
                qe.EntryTitle = entry;
                quest.Entries.Add(qe);
            }
            return quest;
        }

        /// <summary>A visiting group: the first person leads, the rest are its customers.</summary>
        static SpecialCustomers.SpecialCustomerData PeopleGroup(string id, string name, (string first, string last)[] who)
        {
            var g = ScriptableObject.CreateInstance<SpecialCustomers.SpecialCustomerData>();
            g.name = name; g._groupId = id; g._groupName = name;
            for (int i = 0; i < who.Length; i++)
            {
                var data = new NPCData();
                data.BasicInfo.ID = (who[i].first + "_" + who[i].last).ToLowerInvariant();
                data.BasicInfo.FirstName = who[i].first;
                data.BasicInfo.LastName = who[i].last;
                var asset = ScriptableObject.CreateInstance<BaseNPCDataObject>();
                asset.name = data.BasicInfo.ID;
                asset.Data = data;
                asset.Initialize();
                var entry = new SpecialCustomers.SpecialCustomerData.CustomerEntry { Data = asset };
                if (i == 0) g.Leader = entry; else g.Customers.Add(entry);
            }
            return g;
        }

        /// <summary>An NPC of the game: its data, body, walking, hands and day (out, a smoke, home; a
        /// dealer only home); a home of null gives it no day.</summary>
        static T PeopleNpc<T>(string id, string first, string last, NPCData data, NPCEnterableBuilding home, Vector3 at, Transform parent, VODatabase voice) where T : NPC
        {
            var go = new GameObject(first + " " + last);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var asset = ScriptableObject.CreateInstance<BaseNPCDataObject>();
            asset.name = id;
            data.BasicInfo.ID = id;
            data.BasicInfo.FirstName = first;
            data.BasicInfo.LastName = last;
            asset.Data = data;
            asset.Initialize();
            if (typeof(T) == typeof(PoliceOfficer))
            {
                var look = ScriptableObject.CreateInstance<NakedAppearanceObject>();
                look.name = id + " look";
                look.Appearance = new NakedAppearance { Height = 1.8f, Weight = 0.5f, SkinColor = new Color(0.8f, 0.62f, 0.5f), HairColor = new Color(0.2f, 0.15f, 0.1f) };
                data.Appearance.DefaultAppearance = look;
            }
            var npc = go.AddComponent<T>();
            npc._defaultNPCData = asset;
            go.AddComponent<NPCAwareness>();
            go.AddComponent<NPCResponses>();
            go.AddComponent<NPCInventory>();
            go.AddComponent<Dialogue.DialogueHandler>();
            if (voice != null) go.AddComponent<VOEmitter>()._defaultVODatabase = voice;

            var avatar = new GameObject("Avatar");
            avatar.transform.SetParent(go.transform, false);
            var av = avatar.AddComponent<AvatarFramework.Avatar>();
            av.HipBone = PeoplePoint("Hips", avatar.transform, new Vector3(0f, 0.95f, 0f));
            var b = new GameObject("Body");
            b.transform.SetParent(avatar.transform, false);
            b.AddComponent<MeshFilter>().sharedMesh = peopleBody;
            b.AddComponent<MeshRenderer>().sharedMaterial = peopleSkin;

            // What they hold now and then: a drink, the phone, a cigarette.
            var hands = new GameObject("Hands");
            hands.transform.SetParent(go.transform, false);
            PeopleHeld<DrinkItem>(hands.transform, "Drink", "Cup");
            PeopleHeld<HoldItem>(hands.transform, "Phone", "Handset");
            PeopleHeld<SmokeCigarette>(hands.transform, "Cigarette", "Lit cigarette");

            if (home == null) return npc;
            var sched = new GameObject("Schedule");
            sched.transform.SetParent(go.transform, false);
            sched.AddComponent<NPCScheduleManager>();
            // A dealer keeps to their home all day.
            var stay = npc is Dealer ? PeopleAction<NPCEvent_StayInBuilding>(npc, "Home", 0, 2359) : PeopleAction<NPCEvent_StayInBuilding>(npc, "Home", 1800, 800);
            stay.Building = home;
            stay.Door = home.Doors[0];
            if (npc is Dealer) return npc;
            var walk = PeopleAction<NPCEvent_LocationBasedAction>(npc, "Walk about", 800, 1200);
            walk.Destination = PeoplePoint("Walk spot", parent, at + new Vector3(0f, 0f, 6f));
            var smoke = PeopleAction<NPCEvent_LocationBasedAction>(npc, "Smoke break", 1200, 1230);
            smoke.Destination = PeoplePoint("Smoke spot", parent, at + new Vector3(2f, 0f, 6f));
            return npc;
        }

        /// <summary>A schedule action of the NPC, from start to end (hhmm).</summary>
        static T PeopleAction<T>(NPC npc, string name, int start, int end) where T : NPCEvent
        {
            var sm = npc.GetComponentInChildren<NPCScheduleManager>(true);
            var go = new GameObject(name);
            go.transform.SetParent(sm.transform, false);
            var a = go.AddComponent<T>();
            a.StartTime = start;
            a.EndTime = end;
            int len = (NPCScheduleManager.Minutes(end) - NPCScheduleManager.Minutes(start) + 1440) % 1440;
            a.Duration = len;
            sm.ActionList.Add(a);
            return a;
        }

        /// <summary>A house: a building with one door, its access point a metre out to the north.</summary>
        static NPCEnterableBuilding PeopleHouse(string name, Vector3 at, Transform parent, bool dealerDoor = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var b = go.AddComponent<NPCEnterableBuilding>();
            b.BuildingName = name;
            b.BakedGUID = PeopleGuid("building:" + name);
            StaticDoor door = dealerDoor ? PeopleDoor<DealerStaticDoor>(go.transform, new Vector3(0f, 0f, 4f)) : PeopleDoor<StaticDoor>(go.transform, new Vector3(0f, 0f, 4f));
            door.CanKnock = dealerDoor;
            b.Doors = new Il2CppReferenceArray<StaticDoor>(new[] { door });
            door.Building = b;
            return b;
        }

        /// <summary>A door facing north with its access point a metre out.</summary>
        static T PeopleDoor<T>(Transform building, Vector3 local) where T : StaticDoor
        {
            var go = new GameObject("Door");
            go.transform.SetParent(building, false);
            go.transform.localPosition = local;
            var d = go.AddComponent<T>();
            d.AccessPoint = PeoplePoint("AccessPoint", go.transform, new Vector3(0f, 0f, 1f));
            d.Building = building.GetComponent<NPCEnterableBuilding>();
            return d;
        }

        static void PeopleHeld<T>(Transform hands, string name, string shown) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(hands, false);
            go.AddComponent<T>();
            var item = new GameObject(shown);
            item.transform.SetParent(go.transform, false);
            item.SetActive(false);
        }

        /// <summary>A fixed GUID for a name, the same on every run.</summary>
        static string PeopleGuid(string key)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new System.Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("main:" + key))).ToString();
        }

        static Transform PeoplePoint(string name, Transform parent, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>A flat upright quad, 0.5 m wide and 1.8 m tall.</summary>
        static Mesh PeopleQuad(string name)
        {
            var m = new Mesh { name = name };
            m.vertices = new[] { new Vector3(-0.25f, 0f, 0f), new Vector3(0.25f, 0f, 0f), new Vector3(0.25f, 1.8f, 0f), new Vector3(-0.25f, 1.8f, 0f) };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }
    }
}
