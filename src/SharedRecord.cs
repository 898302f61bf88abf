using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Variables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Breakwater;

/// <summary>
/// A group of shared variables that together describe one object: every property is stored as a number, gated by an "on" number.
/// </summary>
public sealed class SharedRecord<T> where T : class, new()
{
	public readonly string Prefix;
	private readonly PropertyInfo[] props;
	private readonly Dictionary<string, string[]> lists;
	/// <summary>
	/// The text sent last for each variable name, so a push writes only the values that changed.
	/// </summary>
	private readonly Dictionary<string, string> sent = new Dictionary<string, string>();

	/// <summary>
	/// Only <c>int</c>, <c>float</c>, <c>bool</c> and <c>string</c> members take part. A string travels as its position in the list given for it.
	/// </summary>
	public SharedRecord(string prefix, Dictionary<string, string[]> stringLists = null)
	{
		Prefix = "Breakwater_" + prefix + "_";
		lists = stringLists ?? new Dictionary<string, string[]>();
		var found = new List<PropertyInfo>();
		foreach (var p in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
		{
			if (!p.CanRead || !p.CanWrite)
			{
				continue;
			}
			var t = p.PropertyType;
			if (t != typeof(int) && t != typeof(float) && t != typeof(bool) && t != typeof(string))
			{
				continue;
			}
			if (t == typeof(string) && !lists.ContainsKey(p.Name))
			{
				throw new ArgumentException(typeof(T).Name + "." + p.Name + ": a string field needs its list of values");
			}
			found.Add(p);
		}
		props = found.ToArray();
		// so the host replicates them to the guests
		foreach (var n in Names())
		{
			if (!Coop.RecordNames.Contains(n))
			{
				Coop.RecordNames.Add(n);
			}
		}
	}

	public IEnumerable<string> Names()
	{
		yield return Prefix + "on";
		foreach (var p in props)
		{
			yield return Prefix + p.Name;
		}
	}

	private static VariableDatabase Db => NetworkSingleton<VariableDatabase>.InstanceExists
		? NetworkSingleton<VariableDatabase>.Instance : null;

	private string Encode(PropertyInfo p, object v)
	{
		// Floats travel rounded to a whole number with ties to even (2.6 becomes "3", 2.5 becomes
		// "2"). A string not in its list, or null, travels as index 0.
		long x = p.PropertyType == typeof(bool) ? ((bool)v ? 1 : 0)
			: p.PropertyType == typeof(int) ? (int)v
			: p.PropertyType == typeof(float) ? (long)Math.Round((float)v)
			: Math.Max(0, Array.IndexOf(lists[p.Name], (string)v ?? ""));
		return x.ToString(CultureInfo.InvariantCulture);
	}

	private void Decode(PropertyInfo p, T m, float n)
	{
		if (p.PropertyType == typeof(bool))
		{
			// Values come back as floats, so anything above 0.5 counts as true.
			p.SetValue(m, n > 0.5f);
		}
		else if (p.PropertyType == typeof(int))
		{
			p.SetValue(m, (int)Math.Round(n));
		}
		else if (p.PropertyType == typeof(float))
		{
			p.SetValue(m, (float)Math.Round(n));
		}
		else
		{
			// an unknown number is the first entry
			var l = lists[p.Name];
			int i = (int)Math.Round(n);
			p.SetValue(m, i >= 0 && i < l.Length ? l[i] : l[0]);
		}
	}

	/// <param name="m">Null to switch it off.</param>
	public int Push(T m)
	{
		var db = Db;
		// Without a database nothing is written or remembered, so a later push tries every value
		// again.
		if (db == null) return 0;
		int c = 0;
		c += Set(db, Prefix + "on", m != null ? "1" : "0");
		if (m != null)
		{
			foreach (var p in props)
			{
				c += Set(db, Prefix + p.Name, Encode(p, p.GetValue(m)));
			}
		}
		return c;
	}

	private int Set(VariableDatabase db, string name, string val)
	{
		// The return value counts only the variables actually written.
		if (sent.TryGetValue(name, out var s) && s == val) return 0;
		try
		{
			if (db.GetVariable(name) == null)
			{
				// The variable is created on its first write.
				NativeState.CreateNumber(db, name);
			}
			db.SetVariableValue(name, val, true);
			sent[name] = val;
			return 1;
		}
		catch (Exception e)
		{
			BreakwaterMod.Log.Warning($"record {name}: {e.Message}");
			return 0;
		}
	}

	/// <summary> Forget what was sent, so the next push writes every value again. </summary>
	public void Resend() => sent.Clear();

	/// <summary> What the variables say is there, or null when the record is off. </summary>
	public T Pull()
	{
		var db = Db;
		if (db == null || !Has(db)) return null;
		T m = new T();
		foreach (var p in props)
		{
			try
			{
				// a property whose variable was never created keeps its default
				if (db.GetVariable(Prefix + p.Name) != null)
				{
					Decode(p, m, NativeState.Num(db, Prefix + p.Name, !Coop.IsHost));
				}
			}
			catch { }
		}
		return m;
	}

	public bool Has(VariableDatabase db = null)
	{
		if (db == null) db = Db;
		if (db == null) return false;
		// A record is on only while its "on" variable exists and reads above 0.5, so "1" means on
		// and "0" means off.
		try { var x = db.GetVariable(Prefix + "on"); return x != null && NativeState.Num(db, Prefix + "on", !Coop.IsHost) > 0.5f; }
		catch { return false; }
	}

	/// <summary> It came off disk, so it counts as something the world already knows. </summary>
	public void Loaded(T m)
	{
		// Seeding this with the loaded values means the next push writes only what differs from
		// the disk state.
		sent.Clear();
		if (m != null)
		{
			foreach (var p in props)
			{
				sent[Prefix + p.Name] = Encode(p, p.GetValue(m));
			}
		}
		sent[Prefix + "on"] = m != null ? "1" : "0";
	}
}
