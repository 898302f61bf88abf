// Stand-in for the game's IL2CPP assemblies: the island parts' share of Main, in its plainest form.
// The phone's map app with its sheet of Hyland Point on the content the player pans; the props
// that the island clones (a bench, a bin, a graffiti tag); the Gas-Mart (West) shop's listings.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.MapApp
{
    public partial class MapApp : Il2CppScheduleOne.DevUtilities.PlayerSingleton<MapApp>
    {
        public bool isOpen { get; private set; }
        /// <summary>The content the player pans; the sheet lies on it.</summary>
        public RectTransform ContentRect;
        /// <summary>The map's sheet: Hyland Point, 2048 units square.</summary>
        public Image MapImage;

        public void SetOpen(bool open) => isOpen = open;

        public override void Awake()
        {
            base.Awake();
            if (ContentRect != null) return;
            ContentRect = new GameObject("Content").AddComponent<RectTransform>();
            ContentRect.SetParent(transform, false);
            ContentRect.sizeDelta = new Vector2(2048f, 2048f);
            MapImage = new GameObject("Map").AddComponent<Image>();
            MapImage.transform.SetParent(ContentRect, false);
            MapImage.rectTransform.sizeDelta = new Vector2(2048f, 2048f);
        }
    }
}

namespace Il2CppScheduleOne
{
    public static partial class MainContent
    {
        static partial void BuildParts()
        {
            var props = new GameObject("Props");
            props.transform.SetParent(GameObject.Find("Map/Hyland Point").transform, false);
            props.transform.localPosition = new Vector3(80f, 0f, 20f);
            var bench = new GameObject("Bench");
            bench.transform.SetParent(props.transform, false);
            MapBox(bench, new Vector3(0f, 0.25f, 0f), new Vector3(1.8f, 0.5f, 0.5f));
            bench.AddComponent<MeshRenderer>().sharedMaterial = MapMaterial("Wood");
            var bin = new GameObject("Trash bin");
            bin.transform.SetParent(props.transform, false);
            bin.transform.localPosition = new Vector3(3f, 0f, 0f);
            MapBox(bin, new Vector3(0f, 0.45f, 0f), new Vector3(0.6f, 0.9f, 0.6f));
            bin.AddComponent<MeshRenderer>().sharedMaterial = MapMaterial("Metal");
            // A painted tag 1.5 x 1 m that sits flat on a wall, facing out along its forward.
            var tag = new GameObject("Graffiti tag");
            tag.transform.SetParent(props.transform, false);
            tag.transform.localPosition = new Vector3(6f, 1.5f, 0f);
            tag.AddComponent<MeshRenderer>().sharedMaterial = MapMaterial("graffiti_tag");

            // What the Gas-Mart sells.
            var shop = GameObject.Find("Map/Hyland Point/Region_Westville/Slums Gas Station/Gas-Mart (West)").GetComponent<ShopInterface>();
            if (shop.Listings.Count > 0) return;
            foreach (var (id, name, price) in new[] { ("chips", "Chips", 4f), ("soda", "Soda", 3f), ("lighter", "Lighter", 2f),
                ("water", "Water", 2f), ("gum", "Gum", 1f), ("batteries", "Batteries", 6f) })
                shop.Listings.Add(new ShopListing { Item = new ItemDefinition { ID = id, Name = name }, Price = price });
        }
    }
}
