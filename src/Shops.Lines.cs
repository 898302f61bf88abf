using Il2CppScheduleOne.UI.Shop;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Breakwater;

/// <summary>
/// Own lines: a counter with its own <c>stock</c> opens its own copy of the native shop it matched,
/// carrying just that stock.
/// </summary>
public static partial class Shops
{
	/// <summary>
	/// The counter's own copy of the first native shop its pattern matches, named after the counter,
	/// with its description, and with only the listings its stock names. "stock" is a comma-separated
	/// list of item IDs or names, compared without case. A copy made by an earlier resolve is used
	/// again, so resolving twice makes no second copy.
	/// </summary>
	private static ShopInterface OwnLine(Counter c, Regex pat, List<ShopInterface> all)
	{
		foreach (var o in made)
		{
			var mine = o != null ? o.GetComponent<ShopInterface>() : null;
			if (mine != null && mine.ShopName == c.r.name) return mine;
		}
		// The source is matched as Resolve matches, leaving out the copies made for other counters.
		ShopInterface src = null;
		foreach (var s in all)
		{
			if (made.Contains(s.gameObject)) continue;
			string n = s.ShopName ?? "", cd = s.ShopCode ?? "";
			if (pat.IsMatch(n) || pat.IsMatch(cd) || pat.IsMatch(s.gameObject.name))
			{
				src = s;
				break;
			}
		}
		if (src == null) return null;
		var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var w in c.r.stock.Split(','))
		{
			if (w.Trim().Length > 0) wanted.Add(w.Trim());
		}
		// The copy sits beside the shop it copies, so it opens the way that shop does.
		var go = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent);
		go.name = "BW shop " + c.r.name;
		made.Add(go);
		var copy = go.GetComponent<ShopInterface>();
		copy.ShopName = c.r.name;
		copy.ShopCode = "bw_" + Regex.Replace(c.r.name.ToLowerInvariant(), "[^a-z0-9]+", "_");
		if (!string.IsNullOrEmpty(c.r.description)) copy.ShopDescription = c.r.description;
		var kept = new List<string>();
		var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int had = copy.Listings.Count;
		// Walked from the end, so removing a listing does not skip the next.
		for (int i = copy.Listings.Count - 1; i >= 0; i--)
		{
			var l = copy.Listings[i];
			var item = l != null ? l.Item : null;
			string id = item != null ? item.ID : "", name = item != null ? item.Name : "";
			if (item != null && (wanted.Contains(id) || wanted.Contains(name)))
			{
				kept.Insert(0, name);
				found.Add(id);
				found.Add(name);
			}
			else copy.Listings.RemoveAt(i);
		}
		Lines[c.r.name] = kept;
		var sb = new StringBuilder(" own lines:");
		foreach (var kv in Lines)
		{
			sb.Append($" [{kv.Key}: {string.Join(", ", kv.Value)}]");
		}
		LineReport = sb.ToString();
		string lost = "";
		foreach (var w in wanted)
		{
			if (!found.Contains(w)) lost += $" '{w}'";
		}
		BreakwaterMod.Log.Msg($"shop counter '{c.r.name}': own line from '{src.ShopName}', {kept.Count} of {had} listings"
			+ (lost.Length > 0 ? "; not sold there:" + lost : ""));
		return copy;
	}
}
