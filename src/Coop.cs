using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Variables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Breakwater;

/// <summary>
/// Co-op support: guests send requests to the host, and the host replicates the shared variables to the guests.
/// </summary>
public static class Coop
{
	public static readonly List<string> RequestNames = new List<string>();

	/// <summary>
	/// Variables written by shared records; the host replicates them to the guests.
	/// </summary>
	public static readonly List<string> RecordNames = new List<string>();
	/// <summary>
	/// Requests ride inside the memo string of an online transaction, and this prefix marks them.
	/// </summary>
	internal const string Mark = "BW~REQ|";
	/// <summary>
	/// A random session part plus a counter makes an id that other sessions are unlikely to repeat.
	/// </summary>
	private static readonly string session = Guid.NewGuid().ToString("N").Substring(0, 8);
	private static int sendSeq;
	private static readonly List<(string name, float amount)> inbox = new List<(string, float)>();
	private static readonly HashSet<string> seenIds = new HashSet<string>();
	public static int Sent, Received, Replicated;

	public static bool IsHost
	{
		get
		{
			// When the network state cannot be read, this counts as host, so requests go straight
			// into the local inbox.
			try { return InstanceFinder.IsServer; }
			catch { return true; }
		}
	}

	public static bool IsGuest
	{
		get
		{
			try { return InstanceFinder.IsClientOnly; }
			catch { return false; }
		}
	}

	private static VariableDatabase Db => NetworkSingleton<VariableDatabase>.InstanceExists
		? NetworkSingleton<VariableDatabase>.Instance : null;

	/// <summary> The variable name a request goes by; it is remembered in <see cref="RequestNames"/>. </summary>
	public static string Req(string name)
	{
		var v = "Breakwater_Req_" + name;
		if (!RequestNames.Contains(v)) RequestNames.Add(v);
		return v;
	}

	public static void Patch(Harmony h, StringBuilder sb)
	{
		int n = 0;
		var pre = new HarmonyMethod(typeof(Coop).GetMethod(nameof(TxPre)));
		const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
		foreach (var m in typeof(MoneyManager).GetMethods(all))
		{
			// Both the create and receive RPC logic are patched, as long as their first parameter
			// is a string.
			if (!m.Name.StartsWith("RpcLogic___CreateOnlineTransaction") && !m.Name.StartsWith("RpcLogic___ReceiveOnlineTransaction")) continue;
			var ps = m.GetParameters();
			if (ps.Length >= 1 && ps[0].ParameterType == typeof(string))
			{
				h.Patch(m, prefix: pre);
				n++;
			}
		}
		sb.Append($" co-op requests {n};");
	}

	public static bool TxPre(string __0)
	{
		// Unmarked lines return true and run the game's own logic. Marked lines are always
		// swallowed, and only the host acts on them.
		if (__0 == null || !__0.StartsWith(Mark, StringComparison.Ordinal)) return true;
		try { if (IsHost) Receive(__0); }
		catch (Exception e) { BreakwaterMod.Log.Warning("co-op request: " + e.Message); }
		return false;
	}

	public static string LastReceived = "", LastAsk = "";

	/// <summary> Takes a request line that reached the host. </summary>
	private static void Receive(string s)
	{
		// The line reads name|value|id|player, and at least three fields are required.
		var p = s.Substring(Mark.Length).Split('|');
		if (p.Length < 3) return;
		// each request is taken once
		if (!seenIds.Add(p[2])) return;
		if (!float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return;
		inbox.Add((p[0], v));
		Received++;
		LastReceived = $"{p[0]} = {v.ToString(CultureInfo.InvariantCulture)} from '{(p.Length > 3 ? p[3] : "?")}'";
		BreakwaterMod.Log.Msg("co-op: request " + LastReceived);
	}

	private static void Send(string req, float v)
	{
		string who = "";
		try { who = Player.Local?.PlayerName ?? ""; } catch { }
		// a unique id, so the host takes each request once
		string id = session + ":" + (++sendSeq);
		// The "R" format lets the host parse back exactly the float that was sent.
		string line = Mark + req + "|" + v.ToString("R", CultureInfo.InvariantCulture) + "|" + id
			+ "|" + who.Replace("|", "/");
		try
		{
			MoneyManager.Instance.CreateOnlineTransaction(line, 0f, 1f, "");
			Sent++;
			LastAsk = $"{req} = {v} (id {id})";
		}
		catch (Exception e)
		{
			BreakwaterMod.Log.Warning($"request {req}: {e.Message}");
		}
	}

	public static void Ask(string req, float amount)
	{
		if (IsHost)
		{
			// The host's own requests skip the network and go straight into the inbox.
			inbox.Add((req, amount));
			return;
		}
		Send(req, amount);
	}

	public static void AskAct(string req, int code) => Ask(req, code);

	public static void ResetRequests() => inbox.Clear();

	/// <summary> The sum of every pending value for the request, removed from the inbox. </summary>
	public static float Take(string req)
	{
		float n = 0;
		// Walking backwards keeps RemoveAt from skipping entries. Two pending asks of 5 and 3
		// return 8.
		for (int i = inbox.Count - 1; i >= 0; i--)
		{
			if (inbox[i].name == req)
			{
				n += inbox[i].amount;
				inbox.RemoveAt(i);
			}
		}
		return n;
	}

	/// <summary> The oldest not-yet-taken value whose request name is <paramref name="req"/>, removed from the inbox; zero when none is there. </summary>
	public static int TakeAct(string req)
	{
		// Walking forwards takes the oldest request first, one per call. A code of 0 cannot be
		// told apart from no request.
		for (int i = 0; i < inbox.Count; i++)
		{
			if (inbox[i].name == req)
			{
				int code = (int)Math.Round(inbox[i].amount);
				inbox.RemoveAt(i);
				return code;
			}
		}
		return 0;
	}

	/// <summary>
	/// Whenever the number of clients changes, the host sends every shared variable to the guests again, 15, 45 and 90 seconds later.
	/// </summary>
	public static void HostTick()
	{
		if (!IsHost) return;
		if (ClientsChanged())
		{
			float tt = UnityEngine.Time.unscaledTime;
			// Each change restarts the schedule. A change at t=100 sends at 115, 145 and 190.
			replicateAt.Clear(); replicateAt.Add(tt + 15f); replicateAt.Add(tt + 45f); replicateAt.Add(tt + 90f);
		}
		// Times are added in ascending order, so the first one is always the next due, and each
		// due time sends once.
		if (replicateAt.Count == 0 || UnityEngine.Time.unscaledTime < replicateAt[0]) return;
		replicateAt.RemoveAt(0);
		var db = Db;
		if (db == null) return;
		int n = 0;
		var names = new List<string>(RecordNames);
		names.AddRange(NativeState.All);
		// the shop's variables travel too
		names.AddRange(ScamazonShop.VariableNames());
		try
		{
			foreach (var kv in InstanceFinder.ServerManager.Clients)
			{
				var c = kv.Value;
				// The host's own client is skipped.
				if (c == null || c.IsLocalClient) continue;
				foreach (var name in names)
				{
					try
					{
						var v = db.GetVariable(name);
						if (v == null) continue;
						v.ReplicateValue(c);
						n++;
					}
					catch { }
				}
			}
		}
		catch (Exception e) { BreakwaterMod.Log.Warning("replicate: " + e.Message); }
		Replicated += n;
		BreakwaterMod.Log.Msg($"co-op: {n} Breakwater variable values sent to the guests");
	}

	private static readonly List<float> replicateAt = new List<float>();
	/// <summary>
	/// Starting at -1 makes the first check report a change, so a resend is scheduled right after
	/// startup.
	/// </summary>
	private static int lastClients = -1;

	public static bool ClientsChanged()
	{
		int n = 0;
		// If the clients cannot be read, the count is taken as 0.
		try { n = InstanceFinder.ServerManager.Clients.Count; } catch { }
		if (n == lastClients) return false;
		lastClients = n;
		return true;
	}
}
