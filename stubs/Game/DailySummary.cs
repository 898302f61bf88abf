// Stand-in for the game's IL2CPP assemblies: the daily summary's sheet. It has its own canvas,
// closed until the summary opens, and the dealer-earnings line among its labels.
using UnityEngine;
using Il2CppTMPro;

namespace Il2CppScheduleOne.UI
{
    public partial class DailySummary
    {
        public override void Awake()
        {
            base.Awake();
            var sheet = new GameObject("DailySummary Canvas");
            sheet.transform.SetParent(transform);
            Canvas = sheet.AddComponent<Canvas>();
            Canvas.enabled = IsOpen;
            var line = new GameObject("DealerEarnings");
            line.transform.SetParent(sheet.transform);
            DealerEarningsLabel = line.AddComponent<TextMeshProUGUI>();
            DealerEarningsLabel.rectTransform.sizeDelta = new Vector2(400f, 30f);
        }
    }
}
