// Stand-in for the game's IL2CPP assemblies: the overpass parts that the mod's overpass collision
// and surface look up under Map/Hyland Point/Overpass, in their plainest form. The deck slabs at
// the ramp junction, whose boxes stand above their visible road; the centre wall along the deck;
// the ramp from the mainland road up to a landing beside the deck, with its concrete side walls,
// and the junction floor from the landing to the deck;
// and the road at the ramp's foot.
using UnityEngine;

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        static void BuildOverpass(Transform overpass, Transform deck, Material road)
        {
            // Four slabs of 15 m over z -105..-45: each box's top at y 10.59, its road at y 10.08.
            for (int i = 0; i < 4; i++)
            {
                var slab = MapNode(deck, "Deck Slab " + (i + 1), Vector3.zero);
                slab.transform.position = new Vector3(-18.5f, 0f, -97.5f + i * 15f);
                MapBox(slab, new Vector3(0f, 10.34f, 0f), new Vector3(9f, 0.5f, 15f));
                var bed = new Mesh { name = "Deck Slab road" };
                bed.vertices = new[] { new Vector3(-4.5f, 10.08f, -7.5f), new Vector3(-4.5f, 10.08f, 7.5f), new Vector3(4.5f, 10.08f, 7.5f), new Vector3(4.5f, 10.08f, -7.5f) };
                bed.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                slab.AddComponent<MeshFilter>().sharedMesh = bed;
                slab.AddComponent<MeshRenderer>().sharedMaterial = road;
            }

            // The centre wall between the lanes, 0.9 m high on the deck, z -90..130: the deck's last
            // 16 m before the gap are open across, where the slice mode walks and samples its middle.
            MapBox(MapNode(overpass, "Overpass Centre Wall", new Vector3(-18.5f, 0f, 20f)), new Vector3(0f, 10.53f, 0f), new Vector3(0.3f, 0.9f, 220f));

            // The ramp, 9.8 m wide along x -4: from the road at (z -42.5, y 0.05) up to y 10.2 at
            // z -79.5, then a landing to z -90.5. The slope's box reaches 1 m under the road at its foot.
            var ramp = MapNode(overpass, "Overpass Ramp", Vector3.zero).transform;
            Vector3 foot = new Vector3(-4f, 0.05f, -42.5f), crest = new Vector3(-4f, 10.2f, -79.5f);
            var along = (crest - foot).normalized;
            var rot = Quaternion.LookRotation(along, Vector3.up);
            float length = (crest - foot).magnitude + 1f;
            var slope = MapNode(ramp, "Ramp Slope", Vector3.zero);
            slope.transform.rotation = rot;
            slope.transform.position = (foot - along + crest) / 2f - rot * Vector3.up * 0.25f;
            MapBox(slope, Vector3.zero, new Vector3(9.8f, 0.5f, length));
            slope.AddComponent<MeshRenderer>().sharedMaterial = road;
            foreach (var x in new[] { -5.05f, 5.05f })
                MapBox(MapNode(slope.transform, "Concrete", new Vector3(x, 0.75f, 0f)), Vector3.zero, new Vector3(0.3f, 1f, length));
            var landing = MapNode(ramp, "Ramp Landing", new Vector3(-4f, 0f, -85f));
            MapBox(landing, new Vector3(0f, 9.95f, 0f), new Vector3(9.8f, 0.5f, 11f));
            landing.AddComponent<MeshRenderer>().sharedMaterial = road;

            // The junction floor between the landing and the deck (x -14.5..-8.5, z -95..-80), its top
            // at y 10.1.
            MapBox(MapNode(deck, "Ramp Junction", new Vector3(7f, 0f, -115.5f)), new Vector3(0f, 9.85f, 0f), new Vector3(6f, 0.5f, 15f));

            // The mainland road at the ramp's foot, its top at y 0.05.
            MapBox(MapNode(MapNode(overpass.parent, "Roads", Vector3.zero).transform, "Ramp Foot Road", new Vector3(-3f, 0f, -36f)),
                new Vector3(0f, -0.2f, 0f), new Vector3(20f, 0.5f, 30f));
        }
    }
}
