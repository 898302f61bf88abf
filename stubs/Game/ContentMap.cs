// Stand-in for the game's IL2CPP assemblies: the map content the mod looks up in Main by path,
// name or type, in its plainest form. The overpass deck that the bridge measures and its road
// blockers, the barrier and cone the closed bridge copies, the Slums gas station that the gas
// marts copy with the Gas-Mart (West) shop, a street light, the spray surface that graffiti copies,
// the ambient sound sources, the lit material the island's materials are made from, and the
// game's baked navmesh of the mainland.
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        static GameObject MapNode(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        static BoxCollider MapBox(GameObject go, Vector3 centre, Vector3 size)
        {
            var c = go.AddComponent<BoxCollider>();
            c.center = centre; c.size = size;
            return c;
        }

        static Material MapMaterial(string name)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            m.SetColor("_BaseColor", Color.gray);
            m.SetTexture("_BaseMap", null);
            return m;
        }

        static partial void BuildMap()
        {
            var map = new GameObject("Map");
            var hp = MapNode(map.transform, "Hyland Point", Vector3.zero).transform;
            var road = MapMaterial("Asphalt Road");

            // The overpass towards the island: a deck 9 m wide, its top at y 10.08, ending at z 146
            // where the old bridge broke off; two road blockers stand at its end.
            var overpass = MapNode(hp, "Overpass", Vector3.zero).transform;
            var deck = MapNode(overpass, "Overpass Deck", new Vector3(-18.5f, 0f, 28f));
            MapBox(deck, new Vector3(0f, 9.83f, 0f), new Vector3(9f, 0.5f, 236f));
            deck.AddComponent<MeshRenderer>().sharedMaterial = road;
            foreach (var x in new[] { -20.5f, -16.5f })
                MapNode(overpass, "RoadBlocker4_LOD0", new Vector3(x, 10.08f, 143.5f)).AddComponent<MeshRenderer>().sharedMaterial = road;
            BuildOverpass(overpass, deck.transform, road);


            // What the closed bridge copies: a safety barrier and a traffic cone.
            var concrete = MapMaterial("Concrete");
            var barrier = MapNode(MapNode(MapNode(MapNode(hp, "Region_Uptown", Vector3.zero).transform, "Pier", new Vector3(60f, 0f, 40f)).transform,
                "Road barriers", Vector3.zero).transform, "Road safety barrier", Vector3.zero);
            MapBox(barrier, new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 0.5f));
            barrier.AddComponent<MeshRenderer>().sharedMaterial = concrete;
            var westville = MapNode(hp, "Region_Westville", Vector3.zero).transform;
            var cone = MapNode(MapNode(westville, "Construction Site", new Vector3(-120f, 0f, -60f)).transform, "TrafficCone (1)", Vector3.zero);
            MapBox(cone, new Vector3(0f, 0.35f, 0f), new Vector3(0.4f, 0.7f, 0.4f));
            cone.AddComponent<MeshRenderer>().sharedMaterial = concrete;

            // The Slums gas station: a floor 0.35 m high, the counter, the worker's stand point
            // behind it, the door, its shop and its disabled shop content.
            var gas = MapNode(westville, "Slums Gas Station", new Vector3(-160f, 0f, -140f)).transform;
            MapBox(MapNode(gas, "Floor", Vector3.zero), new Vector3(0f, 0.175f, 0f), new Vector3(12f, 0.35f, 10f));
            MapBox(MapNode(gas, "Counter", new Vector3(0f, 0.85f, 2f)), Vector3.zero, new Vector3(3f, 1f, 0.6f));
            MapNode(gas, "Gas station worker stand point", new Vector3(0f, 0.35f, 3f));
            MapNode(gas, "Classical Wooden door", new Vector3(0f, 1.35f, -5f));
            MapNode(gas, "Shop (Content Disabler)", Vector3.zero).SetActive(false);
            var shop = MapNode(gas, "Gas-Mart (West)", new Vector3(0f, 0.85f, 2f)).AddComponent<ShopInterface>();
            shop.ShopName = "Gas-Mart (West)"; shop.ShopCode = "gas_mart_west"; shop.ShopDescription = "Snacks, drinks and sundries";

            // A street light: its lamp and the lens whose material the island's lamp heads share.
            var lamp = MapNode(MapNode(hp, "Street Lights", Vector3.zero).transform, "StreetLight", new Vector3(20f, 0f, 30f)).transform;
            var light = MapNode(lamp, "Light", new Vector3(0f, 6f, 0f)).AddComponent<Light>();
            light.type = LightType.Spot; light.spotAngle = 100f; light.innerSpotAngle = 60f; light.range = 14f; light.intensity = 3f;
            light.color = new Color(1f, 0.84f, 0.6f);
            light.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            MapNode(lamp, "Lens", new Vector3(0f, 6.1f, 0f)).AddComponent<MeshRenderer>().sharedMaterial = MapMaterial("streetlight_lightoff");

            // The ambient sound of the town and its music, each on its mixer group.
            var sound = MapNode(hp, "Ambient Sound", Vector3.zero).transform;
            var urban = MapNode(sound, "Urban noise", Vector3.zero).AddComponent<AudioSource>();
            urban.clip = AudioClip.Create("Urban noise loop FIXED", 44100, 2, 44100, false);
            urban.loop = true;
            urban.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "Ambient" };
            var music = MapNode(sound, "Music", Vector3.zero).AddComponent<AudioSource>();
            music.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "Music" };

            // The graffiti walls: one spray surface, 2 x 1.5 m, with the parts the copies resize.
            var surfaces = MapNode(MapNode(new GameObject("@Managers").transform, "@Graffiti", Vector3.zero).transform, "Spray surfaces", Vector3.zero).transform;
            var wallGo = MapNode(surfaces, "Spray surface", new Vector3(40f, 1.5f, 60f));
            wallGo.AddComponent<Il2CppFishNet.Object.NetworkObject>();
            var wall = wallGo.AddComponent<WorldSpraySurface>();
            wall.Width = 200; wall.Height = 150;
            wall.BottomLeftPoint = MapNode(wallGo.transform, "BottomLeftPoint", new Vector3(1f, -0.75f, 0.01f)).transform;
            foreach (var part in new[] { "IntObj", "Canvas", "Camera" }) MapNode(wallGo.transform, part, Vector3.zero);
            wall.NPCStandPoint = MapNode(wallGo.transform, "NPC Stand Point", new Vector3(0f, -1.5f, 0.8f)).transform;

            // The mainland's ground at y 0, up to z 140, that the player stands on.
            MapBox(MapNode(hp, "Ground", Vector3.zero), new Vector3(0f, -0.45f, -130f), new Vector3(800f, 1f, 540f));
            // The game's own baked navmesh: the map's colliders (the overpass, its ramp and deck
            // among them, and the ground).
            var sources = new Il2CppSystem.Collections.Generic.List<NavMeshBuildSource>();
            NavMeshBuilder.CollectSources(map.transform, ~0, NavMeshCollectGeometry.PhysicsColliders, 0, new Il2CppSystem.Collections.Generic.List<NavMeshBuildMarkup>(), sources);
            var surface = MapNode(hp, "NavMesh", Vector3.zero).AddComponent<Unity.AI.Navigation.NavMeshSurface>();
            surface.navMeshData = NavMeshBuilder.BuildNavMeshData(NavMesh.GetSettingsByIndex(0), sources, new Bounds(new Vector3(0f, 0f, -130f), new Vector3(800f, 40f, 560f)), Vector3.zero, Quaternion.identity);
            surface.AddData();
        }
    }
}
