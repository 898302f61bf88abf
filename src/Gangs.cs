using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace Breakwater;

/// <summary>The island's two gangs, Low Tide MC and the Street Rats: their members, the Low Tide bikes,
/// the product-for-protection demand, the Rats' robbery and Low Tide defending their own.</summary>
public static class Gangs
{
    public enum Phase { Idle, Demand, Attack }

    /// <summary>What buys the Rats off: this much cash, or this many packages of product.</summary>
    public const float BribeCash = 350f;
    public const int BribeProduct = 5;
    // A Rat sees a sale within 15 m in front of him; the demand waits 5 s for the bribe; the
    // attack ends once the player has kept 40 m from where it began for 20 s. A paid bribe keeps
    // them quiet for six game hours.
    const float WitnessRange = 15f, Grace = 5f, EscapeRange = 40f, EscapeTime = 20f;
    const int QuietMinutes = 6 * 60;
    // At most five Rats within 60 m join an attack; at most three of Low Tide come for the player,
    // from within 30 m of a hurt member or 20 m of the player when the club is hostile. A blow
    // is the player's when the player stands within 30 m of the one hurt.
    const float AttackRange = 60f, DefendRange = 30f, SightRange = 20f, PlayerReach = 30f;
    const int RatsCap = 5, McCap = 3;

    public static string Report = "gangs not set up";
    public static string Incident = "";
    public static Phase State;
    public static int Bikes;
    public static int Witnessed, Attacks, Paid, Robbed, McDefences;
    /// <summary>Counts any blow to a Low Tide member as the player's, wherever the player is.</summary>
    public static bool TestAnyHurt;

    static readonly List<GameObject> bikes = new();
    static bool ready;
    static float nextScan, demandAt, escapeSince = -1f;
    static Vector3 spot;
    static IslandNpcs.Rec witness;
    /// <summary>Game minutes counted from day 0; -1 when no bribe is running.</summary>
    static int quietUntil = -1;
    // The player's cash and packages at the last look, for telling a sale.
    static float lastCash;
    static int lastPackages = -1;

    public static IEnumerable<IslandNpcs.Rec> Members(string gang)
    {
        foreach (var r in IslandNpcs.All)
            if (IslandNpcs.Gang.TryGetValue(r.Name, out var g) && g == gang) yield return r;
    }

    /// <summary>The Low Tide bikes go where gangs.json puts them; the members came with the islanders.</summary>
    public static void Setup(Transform root)
    {
        Clear();
        foreach (var b in IslandNpcs.GangBikes)
        {
            // A bike is given as a spot is: a Blender point and a heading in degrees.
            var go = new GameObject($"BW Low Tide bike {bikes.Count + 1}");
            go.transform.SetParent(root, false);
            float deg = b[3].GetSingle() * Mathf.Deg2Rad;
            go.transform.SetPositionAndRotation(Util.FromBlender(new Vector3(b[0].GetSingle(), b[1].GetSingle(), b[2].GetSingle())),
                Quaternion.LookRotation(Util.FromBlender(new Vector3(Mathf.Cos(deg), Mathf.Sin(deg), 0))));
            // A placeholder body, about a motorbike's size, standing on the spot; visual only.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
            body.name = "body";
            UnityEngine.Object.DestroyImmediate(body.GetComponent<Collider>());
            body.transform.SetParent(go.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            body.transform.localScale = new Vector3(0.35f, 1.1f, 2.1f);
            bikes.Add(go);
        }
        Bikes = bikes.Count;
        ready = true;
        int mc = 0, rats = 0;
        foreach (var _ in Members("lowtide")) mc++;
        foreach (var _ in Members("rats")) rats++;
        Report = $"gangs: Low Tide {mc} members, Street Rats {rats}, {Bikes} bikes parked"
            + (Bikes > 0 ? $" (first at {Util.V(BikeAt(0))})" : "");
        BreakwaterMod.Log.Msg(Report);
    }

    /// <summary>Where bike i stands; zero for a bike that does not exist.</summary>
    public static Vector3 BikeAt(int i) => i >= 0 && i < bikes.Count && bikes[i] != null ? bikes[i].transform.position : Vector3.zero;

    public static void Update()
    {
        var pl = Player.Local;
        if (!ready || pl == null) return;
        if (State == Phase.Demand && !LowTide.Talking)
        {
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb != null && kb.digit1Key.wasPressedThisFrame) PayBribe(1, 0);
            else if (kb != null && kb.digit2Key.wasPressedThisFrame) PayBribe(0, BribeProduct);
        }
        // The rest is looked at twice a second of real time.
        if (Time.unscaledTime < nextScan) return;
        nextScan = Time.unscaledTime + 0.5f;
        WatchSales(pl);
        if (State == Phase.Demand && Time.unscaledTime - demandAt >= Grace) Attack(pl);
        else if (State == Phase.Attack) WatchAttack(pl);
        // During the challenge the crew only watches; a downed player is left where he lies.
        if (LowTide.S.stance == "hostile" && !LowTideExport.ChallengeOn && Alive(pl))
        {
            int before = Fighting("lowtide"), now = Engage("lowtide", null, pl.transform.position, SightRange, McCap, pl);
            if (now > before) Note($"Low Tide saw you: {now} of them come for you");
        }
    }

    /// <summary>
    /// A deal hands the product over and takes the customer's cash at once: fewer packages and more
    /// cash than at the last look, on the island, is a sale where the player stands.
    /// </summary>
    static void WatchSales(Player pl)
    {
        float cash = Cash;
        int packages = Packages(0);
        if (lastPackages >= 0 && packages < lastPackages && cash > lastCash && IslandRegion.OnIsland(pl.transform.position))
            Sale(pl.transform.position);
        lastCash = cash;
        lastPackages = packages;
    }

    /// <summary>
    /// An island sale: Low Tide hear of the newcomer, and a Rat who sees it starts the demand. True
    /// when it does; a demand already running or a paid bribe's quiet hours start none.
    /// </summary>
    public static bool Sale(Vector3 at)
    {
        LowTide.OnIslandSale();
        if (State != Phase.Idle || Quiet) return false;
        var w = Witness(at);
        if (w == null) return false;
        Witnessed++;
        witness = w;
        spot = at;
        demandAt = Time.unscaledTime;
        escapeSince = -1f;
        State = Phase.Demand;
        Note($"{w.Name} saw the sale: ${BribeCash:N0} or {BribeProduct} packages for protection");
        return true;
    }

    /// <summary>The nearest Rat who can see the point: on his feet, outdoors, within range and facing it.</summary>
    static IslandNpcs.Rec Witness(Vector3 at)
    {
        IslandNpcs.Rec best = null;
        float b = WitnessRange;
        foreach (var r in Members("rats"))
        {
            if (!Able(r)) continue;
            var to = at - r.go.transform.position; to.y = 0f;
            float d = to.magnitude;
            // Right at his feet counts whichever way he faces.
            if (d > b || d > 0.5f && Vector3.Dot(r.go.transform.forward, to / d) < 0f) continue;
            best = r; b = d;
        }
        return best;
    }

    /// <summary>
    /// Pays a running demand off: <paramref name="cash"/> bribes of $350 in cash, or at least five
    /// packages of product. Either stands the Rats down and quiets them for six game hours.
    /// </summary>
    public static bool PayBribe(int cash, int product)
    {
        if (State != Phase.Demand) return false;
        var mm = NetworkSingleton<MoneyManager>.Instance;
        float owed = cash * BribeCash;
        string how;
        if (cash >= 1 && mm != null && mm.cashBalance >= owed)
        {
            mm.ChangeCashBalance(-owed, true, false);
            how = $"${owed:N0} in cash";
        }
        else if (product >= BribeProduct && Packages(0) >= product)
        {
            Packages(product);
            how = $"{product} packages";
        }
        else return false;
        Paid++;
        State = Phase.Idle;
        quietUntil = GameMinutes + QuietMinutes;
        lastCash = Cash;
        lastPackages = Packages(0);
        Note($"paid {witness?.Name ?? "the Rats"} {how}; they leave your sales alone for six hours");
        witness = null;
        return true;
    }

    /// <summary>Ends a paid bribe's quiet hours.</summary>
    public static void ResetQuiet() => quietUntil = -1;

    static bool Quiet => quietUntil >= 0 && GameMinutes < quietUntil;

    static int GameMinutes
    {
        get
        {
            try { var t = NetworkSingleton<TimeManager>.Instance; return t.ElapsedDays * 1440 + t.CurrentTime / 100 * 60 + t.CurrentTime % 100; }
            catch { return 0; }
        }
    }

    static void Attack(Player pl)
    {
        State = Phase.Attack;
        Attacks++;
        escapeSince = -1f;
        int n = Engage("rats", null, pl.transform.position, AttackRange, RatsCap, pl);
        Note($"unpaid: {n} of the Street Rats attack");
    }

    static void WatchAttack(Player pl)
    {
        if (!Alive(pl))
        {
            var (took, n) = Rob();
            StandDown("rats");
            State = Phase.Idle;
            Note($"the Street Rats robbed you: ${took:N0} and {n} packages");
            return;
        }
        var off = pl.transform.position - spot; off.y = 0f;
        if (off.magnitude < EscapeRange)
        {
            // Back within reach before the time is up: they come on again.
            if (escapeSince >= 0f) { escapeSince = -1f; Engage("rats", null, pl.transform.position, AttackRange, RatsCap, pl); }
            return;
        }
        // Out of reach they break off; kept away long enough, it is over.
        if (escapeSince < 0f) { escapeSince = Time.unscaledTime; StandDown("rats"); }
        else if (Time.unscaledTime - escapeSince >= EscapeTime)
        {
            State = Phase.Idle;
            Note("you got away from the Street Rats");
        }
    }

    /// <summary>The Rats go through a downed player's pockets: all the cash and every package of product.</summary>
    public static (float took, int n) Rob()
    {
        float took = Cash;
        try { if (took > 0f) NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-took, true, false); } catch { took = 0f; }
        int n = Packages(int.MaxValue);
        Robbed++;
        lastCash = Cash;
        lastPackages = Packages(0);
        return (took, n);
    }

    /// <summary>
    /// A Low Tide member has been hurt (LowTideExport.OnDamage). A blow of the player's brings up to
    /// three of the others at the player; a kill is a vendetta.
    /// </summary>
    internal static void Hurt(IslandNpcs.Rec victim, bool killed)
    {
        var pl = Player.Local;
        if (pl == null || victim?.go == null) return;
        if (!TestAnyHurt && (pl.transform.position - victim.go.transform.position).magnitude > PlayerReach) return;
        if (killed) LowTide.S.vendetta = true;
        McDefences++;
        int n = Engage("lowtide", victim, victim.go.transform.position, DefendRange, McCap, pl);
        Note($"{victim.Name} {(killed ? "killed" : "hurt")}: {n} of Low Tide come to defend their own");
    }

    /// <summary>What happened last, kept for the reports and written to the log.</summary>
    static void Note(string what)
    {
        Incident = what;
        BreakwaterMod.Log.Msg("gangs: " + what);
    }

    static float Cash
    {
        get { try { return NetworkSingleton<MoneyManager>.Instance.cashBalance; } catch { return 0f; } }
    }

    /// <summary>
    /// Counts the packaged product the player carries, and takes up to <paramref name="take"/>
    /// packages of it; the count is of what was there before.
    /// </summary>
    static int Packages(int take)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        if (inv == null) return 0;
        int n = 0;
        foreach (var item in inv.Items.ToArray())
        {
            var p = item?.TryCast<ProductItemInstance>();
            if (p == null || p.AppliedPackaging == null) continue;
            n += p.Quantity;
            int t = Mathf.Min(take, p.Quantity);
            take -= t;
            if (t == p.Quantity) inv.Items.Remove(item);
            else if (t > 0) p.SetQuantity(p.Quantity - t);
        }
        return n;
    }

    static bool Alive(Player pl)
    {
        try { return pl.Health.IsAlive; } catch { return true; }
    }

    static bool Able(IslandNpcs.Rec r)
    {
        if (r.go == null || !r.go.activeInHierarchy || r.npc == null || r.npc.isInBuilding) return false;
        try { return !r.npc.Health.IsDead && !r.npc.Health.IsKnockedOut; } catch { return false; }
    }

    static bool InCombat(IslandNpcs.Rec r)
    {
        try { return (r.npc.Behaviour.activeBehaviour?.Name ?? "").Contains("Combat"); } catch { return false; }
    }

    static int Fighting(string gang)
    {
        int n = 0;
        foreach (var r in Members(gang)) if (InCombat(r)) n++;
        return n;
    }

    /// <summary>
    /// Sends the nearest able members within range of a point into the game's combat against the
    /// player, until <paramref name="cap"/> of the gang are fighting; gives how many are.
    /// </summary>
    static int Engage(string gang, IslandNpcs.Rec except, Vector3 at, float range, int cap, Player pl)
    {
        int n = Fighting(gang);
        var near = new List<(float d, IslandNpcs.Rec r)>();
        foreach (var r in Members(gang))
        {
            if (r == except || !Able(r) || InCombat(r)) continue;
            float d = (r.go.transform.position - at).magnitude;
            if (d <= range) near.Add((d, r));
        }
        near.Sort((a, b) => a.d.CompareTo(b.d));
        foreach (var (_, r) in near)
        {
            if (n >= cap) break;
            try { r.npc.Behaviour.CombatBehaviour.SetTargetAndEnable_Server(pl.NetworkObject); n++; } catch { }
        }
        return n;
    }

    static void StandDown(string gang)
    {
        foreach (var r in Members(gang))
        {
            if (!InCombat(r)) continue;
            try { r.npc.Behaviour.CombatBehaviour.Deactivate(); IslandNpcs.Refresh(r); } catch { }
        }
    }

    static GUIStyle boxS;

    /// <summary>The running demand, and the attack while it lasts.</summary>
    public static void OnGUI()
    {
        if (State == Phase.Idle) return;
        // GUI.skin can only be read inside OnGUI, so the style is made on the first call.
        boxS ??= new GUIStyle(GUI.skin.box) { fontSize = 19, wordWrap = true };
        var r = new Rect(Screen.width / 2f - 300f, Screen.height * 0.2f, 600f, 84f);
        if (State == Phase.Demand)
            GUI.Box(r, $"Street Rats - {witness?.first ?? "a Rat"}: \"Saw that. Our street, our cut.\"\n"
                + $"[1] Pay ${BribeCash:N0}   [2] Hand over {BribeProduct} packages   ({Mathf.Max(0f, Grace - (Time.unscaledTime - demandAt)):F0} s)", boxS);
        else
            GUI.Box(r, $"The Street Rats are after you. Get {EscapeRange:F0} m away and stay away.", boxS);
    }

    public static void Clear()
    {
        foreach (var b in bikes) if (b != null) UnityEngine.Object.Destroy(b);
        bikes.Clear();
        Bikes = 0;
        ready = false;
        State = Phase.Idle;
        witness = null;
        quietUntil = -1;
        escapeSince = -1f;
        lastPackages = -1;
        nextScan = 0f;
        Witnessed = Attacks = Paid = Robbed = McDefences = 0;
        TestAnyHurt = false;
        Incident = "";
        Report = "gangs not set up";
    }
}
