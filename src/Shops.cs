/*
 * Shop counters are read from shops.json by Load, and AddClerks appends one per gas mart with a
 * clerk; both leave each counter's shop unset until Resolve matches its native pattern against the
 * game's shops. Update retries Resolve every five seconds until any native shop is found, then
 * picks the nearest counter in reach and opens its shop on E. OnGUI draws the prompt for the
 * counter Update last chose, so it shows nothing until Update has run. Clear drops the counters
 * and destroys every object listed in made.
 */
using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Shop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Breakwater;

/// <summary>
/// Shop counters placed on the island that open the game's native shops.
/// </summary>
public static partial class Shops
{
	/// <summary>
	/// One entry of shops.json; the lowercase property names are the JSON keys, radius is 2.6 when
	/// the entry omits it, and native is a case-insensitive regular expression.
	/// </summary>
	private sealed class Rec
	{
		public string name { get; set; }
		public float[] pos { get; set; }

		public string native { get; set; }
		public float radius { get; set; } = 2.6f;
		public string note { get; set; }
		public string stock { get; set; }
		public string description { get; set; }
		public string clerk { get; set; }
	}

	/// <summary>
	/// p is the position after Util.FromBlender; shop stays null until Resolve matches the counter.
	/// </summary>
	private sealed class Counter
	{
		public Rec r;
		public Vector3 p;
		public ShopInterface shop;
		public string shopName = "";
	}

	private static readonly List<Counter> counters = new List<Counter>();
	/// <summary>
	/// Written by Update, read by OnGUI to pick the prompt.
	/// </summary>
	private static Counter near;
	private static GUIStyle style;
	/// <summary>
	/// Becomes true once Resolve sees at least one native shop, even if no counter matched one.
	/// </summary>
	private static bool resolved;
	private static float nextResolve;
	private static string clerkWhy = "";

	public static int Count => counters.Count;

	/// <summary> Whether any counter tied to a native shop stands inside the given area (x and z bounds). </summary>
	public static bool CounterIn((Vector2 min, Vector2 max) f)
	{
		foreach (var c in counters)
		{
			if (string.IsNullOrEmpty(c.r.native)) continue;
			// The Vector2 bounds hold x and z, so min.y and max.y are compared with the counter's
			// z.
			if (c.p.x >= f.min.x && c.p.x <= f.max.x && c.p.z >= f.min.y && c.p.z <= f.max.y) return true;
		}
		return false;
	}

	public static int Resolved
	{
		get
		{
			int n = 0;
			foreach (var c in counters)
			{
				if (c.shop != null)
				{
					n++;
				}
			}
			return n;
		}
	}

	/// <summary> Reads the counters from <c>shops.json</c> in the island's folder. </summary>
	public static void Load(string islandDir)
	{
		// Load empties the list, so counters from AddClerks must be added after it.
		counters.Clear();
		resolved = false;
		near = null;
		string path = Path.Combine(islandDir, "shops.json");
		if (!File.Exists(path))
		{
			Report = "no shops.json";
			return;
		}
		try
		{
			var list = JsonSerializer.Deserialize<List<Rec>>(File.ReadAllText(path));
			foreach (var r in list)
			{
				// Entries without three coordinates are skipped without a message.
				if (r.pos == null || r.pos.Length < 3) continue;
				counters.Add(new Counter
				{
					r = r,
					p = Util.FromBlender(new Vector3(r.pos[0], r.pos[1], r.pos[2])),
				});
			}
			Report = $"{counters.Count} shop counters configured";
		}
		catch (Exception e)
		{
			Report = "shops.json: " + e.Message;
			BreakwaterMod.Log.Warning(Report);
		}
	}

	/// <summary>
	/// The native shops are not ready the instant the scene finishes loading, so this is retried until they are.
	/// </summary>
	public static string Resolve()
	{
		var sb = new StringBuilder();
		var all = new List<ShopInterface>();
		try
		{
			var a = ShopInterface.AllShops;
			if (a != null)
			{
				for (int i = 0; i < a.Count; i++)
				{
					var si = a[i];
					if (si != null) all.Add(si);
				}
			}
		}
		catch (Exception e) { sb.Append("AllShops: " + e.Message + "; "); }
		// The scene-wide search runs only when AllShops yields nothing.
		if (all.Count == 0)
		{
			try
			{
				foreach (var si in Resources.FindObjectsOfTypeAll<ShopInterface>())
				{
					if (si != null) all.Add(si);
				}
			}
			catch (Exception e) { sb.Append("find: " + e.Message + "; "); }
		}
		sb.Append($"native shops {all.Count}: ");
		foreach (var s in all)
		{
			string n = "?", cd = "?";
			try { n = s.ShopName; cd = s.ShopCode; } catch { }
			sb.Append($"[{n} | {cd} | {s.gameObject.name}] ");
		}
		int ok = 0;
		foreach (var c in counters)
		{
			// Every pass rematches from scratch; a pattern that fails to compile leaves its
			// counter unattached.
			c.shop = null;
			if (string.IsNullOrEmpty(c.r.native)) continue;
			Regex pat;
			try { pat = new Regex(c.r.native, RegexOptions.IgnoreCase); }
			catch { continue; }
			foreach (var s in all)
			{
				string n = "", cd = "";
				try { n = s.ShopName ?? ""; cd = s.ShopCode ?? ""; } catch { }
				// the shop's name, its code or its game object's name
				if (pat.IsMatch(n) || pat.IsMatch(cd) || pat.IsMatch(s.gameObject.name))
				{
					c.shop = s;
					c.shopName = n;
					ok++;
					break;
				}
			}
			if (c.shop != null && !string.IsNullOrEmpty(c.r.stock))
			{
				try
				{
					var their = OwnLine(c, pat, all);
					if (their != null)
					{
						c.shop = their;
						c.shopName = their.ShopName;
					}
				}
				// a counter that cannot be given its own stock still opens the native shop it matched
				catch (Exception e) { sb.Append($" [{c.r.name}: own line failed {e.Message.Split('\n')[0]}]"); }
			}
		}
		sb.Append(LineReport);
		// Retrying stops once shops exist, so a counter whose pattern matches none of them stays
		// unattached until resolved is cleared again.
		resolved = all.Count > 0;
		return Report = $"{counters.Count} shop counters, {ok} attached to a native shop; " + sb;
	}

	/// <summary> One counter for each gas mart that has a clerk, opening the west gas mart's shop. </summary>
	public static void AddClerks()
	{
		// Marts and clerks are paired by index and the loop stops at the shorter list: three marts
		// with two clerks give two counters.
		for (int i = 0; i < GasMarts.All.Count && i < GasMarts.Clerks.Count; i++)
		{
			var m = GasMarts.All[i];
			counters.Add(new Counter
			{
				r = new Rec { name = m.name, native = "gas_mart_west|Gas-Mart \\(West\\)", radius = 3.2f, clerk = GasMarts.Clerks[i].who },
				p = m.stand,
			});
		}
		// Lets the next Update resolve the new counters.
		resolved = false;
	}

	public static string LineReport = "";

	private static IslandNpcs.Rec ClerkOf(Counter c)
	{
		foreach (var n in IslandNpcs.All)
		{
			if (n.Name == c.r.clerk && n.npc != null) return n;
		}
		return null;
	}

	/// <summary>
	/// Whether the counter's clerk is alive, at the till and being looked at; otherwise why not.
	/// </summary>
	private static bool ClerkServes(Counter c, Vector3 pp, out string why)
	{
		why = "";
		var clerk = ClerkOf(c);
		if (clerk == null)
		{
			why = "Nobody at the till";
			return false;
		}
		bool dead = false;
		try { dead = clerk.npc.Health.IsDead || clerk.npc.Health.IsKnockedOut; }
		catch { }
		Vector3 cp = clerk.go.transform.position;
		if (dead || (cp - c.p).sqrMagnitude > 6.25f) // within 2.5 m of the counter
		{
			why = "Nobody at the till";
			return false;
		}
		// only while the player looks at him
		var cam = Camera.main;
		// The line of sight is aimed 1.5 m above the clerk's feet; failing it sets an empty
		// reason, which makes OnGUI show no prompt at all.
		if (cam != null && Vector3.Angle(cam.transform.forward, cp + Vector3.up * 1.5f - cam.transform.position) > 30f)
		{
			why = "";
			return false;
		}
		return true;
	}

	public static void Update()
	{
		if (counters.Count == 0) return;
		var player = Player.Local;
		if (player == null) return;
		if (!resolved && UnityEngine.Time.unscaledTime > nextResolve)
		{
			nextResolve = UnityEngine.Time.unscaledTime + 5f;
			try { BreakwaterMod.Log.Msg(Resolve()); }
			catch (Exception e) { BreakwaterMod.Log.Warning("shops: " + e.Message); }
		}
		Vector3 pp = player.transform.position;
		near = null;
		float best = 1e9f;
		foreach (var c in counters)
		{
			// Distance is measured flat at the player's height, with height checked apart: with
			// radius 2.6 the limit is 6.76, so a player 2 m away (4) and 1 m lower qualifies.
			var d = new Vector3(c.p.x, pp.y, c.p.z) - pp;
			if (d.sqrMagnitude < c.r.radius * c.r.radius
				&& Mathf.Abs(pp.y - c.p.y) < 2.5f && d.sqrMagnitude < best)
			{
				best = d.sqrMagnitude;
				near = c;
			}
		}
		if (near == null || near.shop == null) return;
		// A counter with a clerk opens only while ClerkServes holds.
		if (!string.IsNullOrEmpty(near.r.clerk) && !ClerkServes(near, pp, out clerkWhy)) return;
		bool open = false;
		try { open = near.shop.IsOpen; }
		catch { }
		var kb = UnityEngine.InputSystem.Keyboard.current;
		// The key acts on the frame it goes down, and only while the shop is closed.
		if (!open && kb != null && kb.eKey.wasPressedThisFrame)
		{
			Open(near);
		}
	}

	private static void Open(Counter c)
	{
		try
		{
			c.shop.SetIsOpen(true);
			BreakwaterMod.Log.Msg($"shop counter '{c.r.name}' opened native shop '{c.shopName}'");
		}
		catch (Exception e)
		{
			BreakwaterMod.Log.Warning($"shop '{c.r.name}': " + e.Message);
		}
	}

	public static bool OpenByName(string name)
	{
		foreach (var c in counters)
		{
			if (c.r.name == name && c.shop != null)
			{
				Open(c);
				return true;
			}
		}
		return false;
	}

	public static bool IsOpen(string name)
	{
		foreach (var c in counters)
		{
			if (c.r.name == name && c.shop != null)
			{
				// A read that throws moves on to the next counter with the same name.
				try { return c.shop.IsOpen; }
				catch { }
			}
		}
		return false;
	}

	public static void CloseAll()
	{
		foreach (var c in counters)
		{
			if (c.shop == null) continue;
			try
			{
				if (c.shop.IsOpen) c.shop.SetIsOpen(false);
			}
			catch { }
		}
	}

	public static IEnumerable<(string name, Vector3 pos, bool attached)> All()
	{
		foreach (var c in counters)
		{
			yield return (c.r.name, c.p, c.shop != null);
		}
	}

	public static void OnGUI()
	{
		if (near == null) return;
		bool open = false;
		try { open = near.shop != null && near.shop.IsOpen; }
		catch { }
		if (open) return;
		if (style == null)
		{
			style = new GUIStyle(GUI.skin.label);
			style.fontSize = 22;
			style.alignment = TextAnchor.MiddleCenter;
			style.normal.textColor = Color.white;
		}
		// Without a native shop the counter shows its name and note, with no key hint.
		string text = near.shop != null
			? $"E   Browse {near.r.name}"
			: near.r.name + (string.IsNullOrEmpty(near.r.note) ? "" : "  -  " + near.r.note);
		if (!string.IsNullOrEmpty(near.r.clerk))
		{
			var pl = Player.Local;
			if (pl == null) return;
			if (!ClerkServes(near, pl.transform.position, out string why))
			{
				if (string.IsNullOrEmpty(why)) return;
				text = why;
			}
			else
			{
				// Only the first word of the clerk's name is shown.
				text = "E   Talk to " + near.r.clerk.Split(' ')[0] + " - buy";
			}
		}
		// A 600 by 36 box centred horizontally at 63% of screen height; the text is drawn first in
		// translucent black, 1.5 px down and right, as a shadow.
		var rect = new Rect(Screen.width / 2f - 300f, Screen.height * 0.63f, 600, 36);
		var col = GUI.color;
		GUI.color = new Color(0, 0, 0, 0.75f);
		GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, style);
		GUI.color = col;
		GUI.Label(rect, text, style);
	}

	public static void Clear()
	{
		counters.Clear();
		near = null;
		resolved = false;
		Report = "shops not loaded";
		// Entries already destroyed are skipped before the list is emptied.
		foreach (var o in made)
		{
			if (o != null) UnityEngine.Object.Destroy(o);
		}
		made.Clear();
		Lines.Clear();
		LineReport = "";
	}

	private static readonly List<GameObject> made = new List<GameObject>();
	public static string Report = "shops not loaded";

	public static readonly Dictionary<string, List<string>> Lines = new Dictionary<string, List<string>>();
}
