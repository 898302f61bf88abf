// Stand-in for the game's IL2CPP assemblies: the phone's contacts app as the phone holds it when it
// wakes in Main: for each region a tab button, a container with a circle for each of the region's
// NPCs and one for the lines between them, and the indicators of the selected region and circle.
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI.Relations;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Phone.ContactsApp
{
    public partial class ContactsApp
    {
        public override void Awake()
        {
            base.Awake();
            ContentRect = Part("Content", transform);
            RegionSelectionContainer = Part("Regions", transform);
            RegionSelectionIndicator = Part("Region indicator", RegionSelectionContainer);
            SelectionIndicator = Part("Selection indicator", ContentRect);
            InfluenceContainer = Part("Influence", transform);
            RegionLockedContainer = Part("Region locked", transform);
            var regions = new List<RegionUI>();
            foreach (EMapRegion region in Enum.GetValues(typeof(EMapRegion)))
            {
                var ui = new RegionUI { Region = region };
                var button = Part(region.ToString(), RegionSelectionContainer);
                ui.Button = button.gameObject.AddComponent<Button>();
                Part("Label", button).gameObject.AddComponent<Il2CppTMPro.TextMeshProUGUI>().text = region.ToString();
                ui.Button.onClick.AddListener(() => SetSelectedRegion(region, false));
                ui.Container = Part(region + " circles", ContentRect);
                ui.ConnectionsContainer = Part(region + " connections", ContentRect);
                // The region's circles stand in a row, 110 apart.
                foreach (var npc in NPCManager.NPCRegistry)
                {
                    if (npc == null || npc.Region != region) continue;
                    var circle = Part(npc.ID, ui.Container).gameObject.AddComponent<RelationCircle>();
                    circle.Rect.anchoredPosition = new Vector2(ui.Container.childCount * 110f, 0f);
                    circle.AssignNPC(npc);
                    RelationCircles.Add(circle);
                }
                regions.Add(ui);
            }
            RegionUIs = regions.ToArray();
            if (regions.Count > 0) SetSelectedRegion(regions[0].Region, true);
        }

        static RectTransform Part(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }
    }
}
