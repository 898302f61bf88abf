/*
 * Runs a scripted in-game test pass over the island and bridge, and records PASS, FAIL and WARN
 * lines plus a tab-separated metrics file. Run loads the island twice and checks that there is
 * exactly one root. On the "persist" phase it branches into PersistPhase, which checks state
 * restored from a save. On any other phase it goes on through gate enforcement, bridge repair,
 * checkpoints, physical walks, navmesh and road clearance checks, frame timing, unload and reload,
 * and a native save. The helpers share the static counters, the metrics buffer and the located
 * CharacterController, so Run must set these up before the helpers that use them.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Object = UnityEngine.Object;

namespace Breakwater;

public static class SliceTests
{
    /// <summary>
    /// The property names must match the keys in checkpoints.json. System.Text.Json matches them
    /// case-sensitively by default. Each two-element array holds a pair that is passed through B,
    /// with the second value also used by TopFor.
    /// </summary>
    class Cp { public string id {get;set;} public float[] b {get;set;} public float[] look {get;set;} }
    class Walk { public string id {get;set;} public System.Collections.Generic.List<float[]> pts {get;set;} }
    class Road { public string id {get;set;} public System.Collections.Generic.List<float[]> pts {get;set;} }
    class Clear { public float halfWidth {get;set;} public float height {get;set;} }
    class Cfg { public System.Collections.Generic.List<Cp> checkpoints {get;set;} public System.Collections.Generic.List<Walk> walks {get;set;} public System.Collections.Generic.List<Road> roads {get;set;} public Clear vehicleClearance {get;set;} }
    // layer masks: everything except layers 4, 6, 11 (plus 8 for the camera, 24 for the corridor)
    const int GroundMask=-2129, CamMask=-2385, CorridorMask=-16779345;
    /// <summary>
    /// These counters are reset at the start of Run, and PersistPhase adds to the same totals when
    /// it runs.
    /// </summary>
    static int pass, fail, warn;
    /// <summary>
    /// Set in Run and later moved directly by WalkRoute; WalkRoute fails every walk when this is
    /// null.
    /// </summary>
    static CharacterController cc;
    static void P(string s){pass++;Util.R("PASS "+s);}
    static void F(string s){fail++;Util.R("FAIL "+s);}
    static void W(string s){warn++;Util.R("WARN "+s);}
    static readonly StringBuilder metrics = new("metric\tvalue\n");
    /// <summary>
    /// Rewrites the whole file on every call, so the TSV on disk always holds every metric recorded
    /// so far, even if the run stops partway through.
    /// </summary>
    static void M(string k, object v){metrics.AppendLine(k+"\t"+v);File.WriteAllText(Path.Combine(BreakwaterMod.Dir,"slice-metrics.tsv"),metrics.ToString());}

    static PlayerMovement Mv => PlayerSingleton<PlayerMovement>.Instance;

    public static IEnumerator Run()
    {
        // Counters are static and survive between runs, so they must be zeroed here or the summary
        // would add up across runs.
        pass=fail=warn=0;
        // The phase defaults to "first"; only the exact value "persist" switches to the reload
        // checks.
        var phase=AutoTest.Cfg("phase","first");
        var cfg=JsonSerializer.Deserialize<Cfg>(File.ReadAllText(Path.Combine(BreakwaterMod.Dir,"island","checkpoints.json")));
        cc=Player.Local.GetComponentInChildren<CharacterController>(true);
        // Fallback: takes any CharacterController within 3 m of the player; if several qualify,
        // the last one enumerated wins.
        if(cc==null)foreach(var c in Object.FindObjectsOfType<CharacterController>())if(Vector3.Distance(c.transform.position,Player.Local.transform.position)<3f)cc=c;
        Util.R("character controller: "+(cc!=null?$"{Util.Path(cc.transform)} r={cc.radius} h={cc.height} step={cc.stepOffset} slope={cc.slopeLimit} layer={cc.gameObject.layer}":"NOT FOUND"));

        yield return FrameStats("perf_spawn_no_island");
        // Measured before the island loads, so the delta reported near the end covers everything
        // the test loaded and created.
        long memBefore=System.GC.GetTotalMemory(false);
        yield return Island.Load();
        if(Island.Root!=null)P("island loaded: "+Island.LastLoadSummary);else{F("island did not load");yield break;}
        M("load_summary",Island.LastLoadSummary);
        // idempotence
        yield return Island.Load();
        // Load has just been called twice, so anything other than one root means the second call
        // added a duplicate.
        int roots=Island.CountRoots();
        if(roots==1)P("second Load() is idempotent (1 root)");else F("duplicate island roots: "+roots);
        yield return FrameStats("perf_spawn_with_island");

        if(phase=="persist")
        {
            yield return PersistPhase(cfg);
            yield break;
        }

        // locked bridge: walking onto the deck must send the player back
        Gate.DevBypass=false;Gate.EnsureFresh();
        int r0;Vector3 pos;
        if(Gate.S.bridgeRepaired)W("fresh disposable world already has bridgeRepaired=true (reused save)");
        else
        {
            // Each gate check snapshots Gate.Returns first, and passes only if the counter grew
            // and the player ended with z below 200.
            r0=Gate.Returns;yield return TeleportTo(B(-18.5f,300f),B(-18.5f,360f),0.2f);yield return Util.Wait(1.5f);
            pos=Player.Local.transform.position;
            if(Gate.Returns>r0 && pos.z<200f)P("locked bridge: walking past gate returned player ("+Gate.LastReturn+")");else F("locked bridge did not return player; pos "+Util.V(pos));
            r0=Gate.Returns;yield return TeleportTo(B(30,433.6f),B(56,433.6f),0.2f);yield return Util.Wait(1.5f);
            pos=Player.Local.transform.position;
            if(Gate.Returns>r0 && pos.z<200f)P("locked island: direct teleport exploit into square returned player");else F("teleport exploit not blocked; pos "+Util.V(pos));
            r0=Gate.Returns;Player.Local.transform.position=Util.FromBlender(new Vector3(-300,600,20));yield return Util.Wait(1.5f);
            pos=Player.Local.transform.position;
            if(Gate.Returns>r0 && pos.z<200f)P("locked island: off-bridge water/air entry returned player");else F("water/air entry not blocked; pos "+Util.V(pos));
        }

        // walk onto the bridge to trigger the deferred build (p=0)
        yield return TeleportExact(new Vector3(-20,-3f,119),new Vector3(-18.5f,0,150));
        // Polls up to 200 times at 0.1 s, about 20 s in all, for the deferred span to appear.
        for(int i=0;i<200 && Bridge.Span==null;i++)yield return Util.Wait(.1f);
        Util.R(Bridge.Report);
        // A pass needs a gap longer than 5 m and the two deck heights within 1.2 m of each other.
        if(Bridge.Span==null)F("deferred bridge build did not run near the bridge foot");
        else if(Bridge.GapEndZ-Bridge.GapStartZ>5 && Mathf.Abs(Bridge.NativeDeckY-Bridge.NewDeckY)<1.2f)
            P($"bridge measured live: native deck {Bridge.NativeDeckY:F2} ends z{Bridge.GapStartZ:F1}, new deck {Bridge.NewDeckY:F2} from z{Bridge.GapEndZ:F1} (height mismatch {Bridge.NativeDeckY-Bridge.NewDeckY:F2} m)");
        else F("bridge measurement implausible: "+Bridge.Report);
        // Writes bridge-foot.tsv for inspection; it adds no pass or fail.
        BridgeFootCensus();

        if(!Gate.S.bridgeRepaired)
        {
            bool spanHidden=Bridge.Span!=null && !Bridge.Span.activeSelf;
            bool barrierOn=Bridge.Barrier!=null && Bridge.Barrier.activeSelf;
            float gz=(Bridge.GapStartZ+Bridge.GapEndZ)/2;
            // The gap counts as open if a ray from y=13 hits nothing, or hits more than 2 m below
            // the native deck height.
            bool gapOpen=!Ground(new Vector3(-18.5f,0,gz),out var gh,13f) || gh.point.y<Bridge.NativeDeckY-2f;
            if(spanHidden && barrierOn && gapOpen)P($"before repair: gap open at z {gz:F1}, native barrier shown, repair span hidden");
            else F($"before repair state wrong: spanOff={spanHidden} barrierOn={barrierOn} gapOpen={gapOpen}");
            yield return Overview("bridge_closed_barrier",new Vector3(-6,15.5f,132),new Vector3(-18.5f,10f,160));
        }
        // repair and rebuild seen live
        Gate.SetRepaired(true);
        bool spanOn=Bridge.Span!=null && Bridge.Span.activeSelf;
        bool barrierOff=Bridge.Barrier==null || !Bridge.Barrier.activeSelf;
        // Pushes the just-toggled objects into the physics scene so the raycasts that follow see
        // the span and not the barrier.
        Physics.SyncTransforms();
        if(spanOn && barrierOff)P("after repair: span shown, barrier removed");else F($"after repair state wrong: spanOn={spanOn} barrierOff={barrierOff}");
        yield return Overview("bridge_repaired_span",new Vector3(-6,15.5f,132),new Vector3(-18.5f,10f,170));

        // Checks that SetRepaired also set the native variable, which the save check at the end
        // reads back from Variables.json.
        if(NativeState.Get("Breakwater_Bridge_Repaired"))P("bridge repair stored in native networked save variable Breakwater_Bridge_Repaired");else F("bridge state not set in native variable");

        // walk route onto the bridge and continue to island checkpoints through the repaired bridge
        yield return TeleportExact(new Vector3(-18.5f,10.7f,134),new Vector3(-18.5f,10f,200));
        yield return Util.Wait(2f);
        // Runs after a 2 s wait on the deck, so the repaired span is in place when it is sampled.
        BridgeProfile();

        // Checkpoints run in file order, and each one teleports the player, so the order sets
        // where each one starts from.
        foreach(var cp in cfg.checkpoints)yield return Checkpoint(cp);
        if(Gate.S.discovered)P("first valid crossing marked island discovered (whole-island reveal flag)");else F("island not marked discovered after valid entry");

        // actual walk-through routes (physical movement along navmesh paths)
        foreach(var w in cfg.walks)yield return WalkRoute(w);
        // Runs after the walks and needs no player movement; it only queries the navmesh.
        NavChecks(cfg);

        // roads: vehicle corridor clear of props and trees
        foreach(var r in cfg.roads)RoadClearance(r,cfg.vehicleClearance);

        // final overview + perf at far point
        yield return TeleportTo(B(30,433.6f),B(56,433.6f),0.2f);yield return Util.Wait(2f);
        yield return FrameStats("perf_square");
        yield return TeleportTo(B(-18.5f,265f),B(-18.5f,360f),0.2f);yield return Util.Wait(2f);
        yield return FrameStats("perf_bridge_mid");
        // Converts bytes to MB by dividing by 1048576; for example, a 52428800-byte rise prints
        // 50.0.
        M("managed_mem_delta_mb",((System.GC.GetTotalMemory(false)-memBefore)/1048576.0).ToString("F1"));
        yield return Overview("overview_bridge_from_mainland",B(-60,120,35),B(-18.5f,300,0));
        yield return Overview("overview_precinct",B(-40,380,60),B(40,430,0));
        yield return Overview("overview_docks",B(40,300,40),B(90,350,0));

        // unload / reload lifecycle
        Island.Unload("test");
        // Waits two frames before counting roots so that deferred destruction has taken effect.
        yield return null;yield return null;
        // Zero is expected; the Load that follows must then bring the count back to exactly one.
        int after=Island.CountRoots();
        if(after==0)P("unload removes island root");else F("unload left roots: "+after);
        yield return Island.Load();
        if(Island.CountRoots()==1)P("reload restores exactly one root");else F("reload roots: "+Island.CountRoots());

        // native save with the player at the square
        yield return TeleportTo(B(30,433.6f),B(56,433.6f),0.2f);yield return Util.Wait(2f);
        try
        {
            // A thrown exception becomes a FAIL instead of ending the coroutine, so the checks
            // below still run.
            SaveManager.Instance.Save();
            P("native save requested on island (player at square)");
        }
        catch(System.Exception e){F("native save failed: "+e.Message);}
        // Gives the save 6 s to reach disk before the files are read.
        yield return Util.Wait(6f);
        Safety.CheckSavePaths();
        try
        {
            // The save files are read directly here, as well as checked through NativeState.
            var variablesPath=Path.Combine(LoadManager.Instance.LoadedGameFolderPath,"Variables.json");
            // A missing file becomes an empty string, so the key search returns -1 and the check
            // fails.
            var saved=File.Exists(variablesPath) ? File.ReadAllText(variablesPath) : "";
            int k=saved.IndexOf("Breakwater_Bridge_Repaired",System.StringComparison.Ordinal);
            // Looks for "True" only in the 200 characters after the key; Min keeps that window
            // inside the string. For example, a key at 1000 in a 1100-character file gives a
            // window of 100.
            if(k>=0 && saved.IndexOf("\"True\"",k,System.Math.Min(200,saved.Length-k),System.StringComparison.OrdinalIgnoreCase)>=0)P("native save wrote bridge/discovery variables to "+variablesPath);
            else F("Variables.json after save lacks Breakwater_Bridge_Repaired=True");
        }
        catch(System.Exception e){F("variables check: "+e.Message);}

        // Only the summary is recorded here; individual failures do not stop the run.
        Util.R($"SUMMARY pass={pass} fail={fail} warn={warn}");
        M("summary",$"pass={pass} fail={fail} warn={warn}");
    }

    // Second-boot path: checks the state restored from the saved world.
    static IEnumerator PersistPhase(Cfg cfg)
    {
        // wait for native save variables to finish loading on this boot
        for(int i=0;i<50 && !NativeState.Ready;i++)yield return Util.Wait(.2f);
        // The loop above gives up after 50 × 0.2 s, about 10 s, whether or not the variables are
        // ready; then comes a further fixed 3 s.
        yield return Util.Wait(3f);
        var p=Player.Local.transform.position;
        Util.R("variables: "+NativeState.RestoreReport);
        Util.R("saved-position restore: "+(Island.HoldReport.Length>0?Island.HoldReport:"none"));
        Util.R("player position after load + island load "+Util.V(p)+" (blender "+Util.V(Util.ToBlender(p))+")");
        // Passing needs the player inside the gate area, and a downward ray from 1 m above them
        // within 4 m that hits a collider under the island root.
        if(Gate.Inside(p))
        {
            bool got=Physics.Raycast(p+Vector3.up,Vector3.down,out var h,4f,GroundMask,QueryTriggerInteraction.Ignore);
            if(got && h.collider.transform.IsChildOf(Island.Root.transform))P("player saved on island reloads standing on island collider "+h.collider.name);
            else F("player saved on island is not on island ground after reload: "+(got?h.collider.name:"no ground"));
        }
        else F("player not on island after reload (saved at square): "+Util.V(p));
        yield return Util.ScreenShot("persist_after_reload");
        // persisted state must still apply (native save variables carried over)
        Gate.EnsureFresh();
        if(Gate.S.bridgeRepaired && Gate.S.discovered)P("bridge/discovery state reloaded from the world's native save variables");
        else F($"state after reload repaired={Gate.S.bridgeRepaired} discovered={Gate.S.discovered}");
        // Gate.Returns is read after the reload waits above, so any ejection during that time
        // makes this check fail.
        if(Gate.Returns==0)P("gate did not eject the reloaded player (repaired state applied before enforcement)");else F("gate ejected player after reload: "+Gate.LastReturn);
        yield return TeleportExact(new Vector3(-20,-3f,119),new Vector3(-18.5f,0,150));
        // Same 20 s poll as in Run, since the span is built only once the player is near the
        // bridge foot.
        for(int i=0;i<200 && Bridge.Span==null;i++)yield return Util.Wait(.1f);
        if(Bridge.Span!=null && Bridge.Span.activeSelf && (Bridge.Barrier==null || !Bridge.Barrier.activeSelf))P("after reload: repair span present, barrier absent");else F("after reload bridge visuals wrong");
        yield return Overview("persist_bridge_repaired",new Vector3(-6,15.5f,132),new Vector3(-18.5f,10f,170));
        Util.R($"SUMMARY pass={pass} fail={fail} warn={warn}");
    }

    /// <summary>
    /// Turns a pair, with an optional third value, into world space through Util.FromBlender; z
    /// defaults to 0.
    /// </summary>
    static Vector3 B(float x,float y,float z=0)=>Util.FromBlender(new Vector3(x,y,z));

    /// <summary>
    /// The ray always ends at y = -40, because it starts at y = top and travels top + 40. With top
    /// 13 it travels 53 m. The x and z of `at` are kept and its y is ignored.
    /// </summary>
    static bool Ground(Vector3 at,out RaycastHit hit,float top=140f)
    {
        return Physics.Raycast(new Vector3(at.x,top,at.z),Vector3.down,out hit,top+40f,GroundMask,QueryTriggerInteraction.Ignore);
    }

    // Teleport player to ground near xz looking toward lookXZ.
    static IEnumerator TeleportTo(Vector3 xz,Vector3 lookXZ,float lift)
    {
        // If there is no ground, the unadjusted position is used, so the player can be placed in
        // the air.
        var pos=xz;
        if(Ground(xz,out var h))pos=h.point+Vector3.up*lift;
        var dir=lookXZ-xz;dir.y=0;
        // The look direction is flattened to yaw only; a near-zero direction falls back to the
        // identity rotation.
        var rot=dir.sqrMagnitude>.01f?Quaternion.LookRotation(dir):Quaternion.identity;
        // If Mv.Teleport throws, the transform is moved directly, skipping any bookkeeping the
        // movement component would do.
        try{Mv.Teleport(pos,rot,true);}catch{Player.Local.transform.position=pos;}
        // Two frames pass so the new position takes effect before the caller reads it.
        yield return null;yield return null;
    }

    /// <summary>
    /// Picks the ray start height from the second input value. For example, TopFor(300) is 16 and
    /// TopFor(400) is -1.7, so beyond 362 any surface above -1.7 is skipped.
    /// </summary>
    static float TopFor(float bz)=> bz<362? 16f:-1.7f;

    static IEnumerator Checkpoint(Cp c)
    {
        // The checkpoint's own pair and its look pair both go through B, which gives z = 0.
        var xz=B(c.b[0],c.b[1]);var look=B(c.look[0],c.look[1]);
        if(!Ground(xz,out var h,TopFor(c.b[1]))){F($"{c.id}: no ground at blender ({c.b[0]},{c.b[1]})");yield break;}
        // Records whether the hit surface belongs to the island, for the PASS message only.
        bool island=Island.Root!=null && h.collider.transform.IsChildOf(Island.Root.transform);
        // Placed 0.15 m above the hit surface, so a well-grounded player should settle by about
        // that much.
        yield return TeleportExact(h.point+Vector3.up*.15f,look);
        // record height right after placement, then let the player settle
        float y0=Player.Local.transform.position.y;yield return Util.Wait(1.5f);
        var settled=Player.Local.transform.position;
        float settle=y0-settled.y;
        // Gate.Returns is cumulative, so any earlier return plus a final z below 200 on a
        // checkpoint whose second value is over 205 counts as wrongly ejected.
        if(Gate.Returns>0 && Gate.LastReturn.Length>0 && settled.z<200f && c.b[1]>205f){F(c.id+": gate returned player although repaired");yield break;}
        if(settle>1f)F($"{c.id}: player fell {settle:F2} m after placement (ground {h.collider.name} y={h.point.y:F2}) -> {Util.V(settled)}");
        else P($"{c.id}: grounded on {(island?"island":"native")} '{h.collider.name}' at blender z {h.point.y:F2} (settle {settle:F2} m)");
        // camera clipping: near plane vs nearby collider
        var cam=Camera.main;
        if(cam!=null)
        {
            // Aims 1.2 m above the look point; any exception is ignored so a missing camera
            // component does not stop the checkpoint.
            try{Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance.LookAt(look+Vector3.up*1.2f,0.01f);}catch{}
            yield return Util.Wait(.3f);
            // Colliders within 0.22 m of the camera, on CamMask, only produce a WARN, never a
            // FAIL.
            var cols=Physics.OverlapSphere(cam.transform.position,0.22f,CamMask,QueryTriggerInteraction.Ignore);
            if(cols.Length>0)W(c.id+": camera near plane intersects "+string.Join(",",cols.Select(x=>x.name)));
            // Ten more frames pass so the view is steady before the screenshot.
            for(int i=0;i<10;i++)yield return null;
        }
        yield return Util.ScreenShot("cp_"+c.id);
    }

    /// <summary>
    /// Unlike TeleportTo, this uses p as given, with no ground snap and no lift.
    /// </summary>
    static IEnumerator TeleportExact(Vector3 p,Vector3 lookXZ)
    {
        var dir=lookXZ-p;dir.y=0;
        var rot=dir.sqrMagnitude>.01f?Quaternion.LookRotation(dir):Quaternion.identity;
        try{Mv.Teleport(p,rot,true);}catch{Player.Local.transform.position=p;}
        yield return null;yield return null;
    }

    // Build a navmesh-constrained route from raycast ground points; the bridge walk stays a straight line.
    static System.Collections.Generic.List<Vector3> NavRoute(Walk w,out string note)
    {
        note="";
        // Each waypoint is snapped to the raycast hit; on a miss the default hit has no collider,
        // so the flat B point with y 0 is used instead.
        var pts=w.pts.Select(p=>{var xz=B(p[0],p[1]);Ground(xz,out var h,TopFor(p[1]));return h.collider!=null?h.point:xz;}).ToList();
        // For walk_bridge, the ground points are returned unrouted.
        if(w.id=="walk_bridge"){note="straight deck line";return pts;}
        var route=new System.Collections.Generic.List<Vector3>{pts[0]};
        var path=new NavMeshPath();
        for(int i=1;i<pts.Count;i++)
        {
            // Each leg starts from the last route point, which is the last corner of the previous
            // leg, not the raw waypoint. Both ends must lie within 2 m of the navmesh.
            if(NavMesh.SamplePosition(route[route.Count-1],out var s,2f,NavMesh.AllAreas) && NavMesh.SamplePosition(pts[i],out var d,2f,NavMesh.AllAreas)
               && NavMesh.CalculatePath(s.position,d.position,NavMesh.AllAreas,path) && path.corners.Length>1)
            {
                // A partial or invalid path is still used, but its status is added to the note.
                if(path.status!=NavMeshPathStatus.PathComplete)note+=$" leg{i}:{path.status}";
                // The first corner is skipped because it repeats the current route end.
                route.AddRange(path.corners.Skip(1));
            }
            else {note+=$" leg{i}:direct";route.Add(pts[i]);}
        }
        return route;
    }

    static IEnumerator WalkRoute(Walk w)
    {
        if(cc==null){F(w.id+": no CharacterController for physical walk");yield break;}
        var start=B(w.pts[0][0],w.pts[0][1]);
        // start on the actual ground (deck for bridge; navmesh elsewhere)
        start.y=w.pts[0][1]<362? 11f:-3f;
        yield return TeleportExact(start,B(w.pts[1][0],w.pts[1][1]));
        yield return Util.Wait(1.5f);
        // Route legs between waypoints with the game's navmesh path,
        // with y taken from the raycast surface.
        var pts=NavRoute(w,out var note);
        Util.R($"{w.id}: {pts.Count} route points ({note.Trim()})");
        yield return TeleportExact(pts[0]+Vector3.up*.15f,pts.Count>1?pts[1]:pts[0]);
        yield return Util.Wait(1f);
        // Returns one navmesh-routed list of points, with y from the ground hits; legs that cannot
        // be routed become straight lines to the raw point.
        float speed=3.2f;float total=0;int stuckAt=-1;string why="";
        float minY=float.MaxValue,maxY=float.MinValue;
        for(int i=1;i<pts.Count && stuckAt<0;i++)
        {
            var target=pts[i];float tSeg=0;float lastProgressT=0;
            var lastPos=cc.transform.position;
            float best=Flat(target-lastPos);
            // Each segment gets three times its walking time plus 6 s. For example, a 12 m leg
            // gives 12/3.2 × 3 + 6 = 17.25 s.
            float segTimeout=Flat(target-lastPos)/speed*3f+6f;
            // A waypoint counts as reached within 0.6 m horizontally; height differences are
            // ignored.
            while(Flat(target-cc.transform.position)>0.6f)
            {
                var pos=cc.transform.position;
                var d=target-pos;d.y=0;d.Normalize();
                // The small downward term each frame keeps the controller pressed onto the
                // surface, so it follows slopes and steps down instead of staying level.
                cc.Move(d*speed*Time.deltaTime+Vector3.down*0.05f);
                // a stair's step is allowed; only give up after sustained no progress (2.5 s)
                float now=Flat(target-cc.transform.position);
                // Only a gain of more than 0.25 m over the best distance so far counts as
                // progress, so jitter does not reset the stuck timer.
                if(now<best-.25f){best=now;lastProgressT=tSeg;}
                minY=Mathf.Min(minY,cc.transform.position.y);maxY=Mathf.Max(maxY,cc.transform.position.y);
                tSeg+=Time.deltaTime;
                if(tSeg-lastProgressT>2.5f || tSeg>segTimeout)
                {
                    stuckAt=i;
                    // raycast ahead to name the blocking object
                    var o=cc.transform.position+Vector3.up*1f;
                    // The sphere is cast 1.5 m along the last travel direction from 1 m above the
                    // controller, to name what it ran into.
                    why=Physics.SphereCast(o,0.3f,d,out var hit,1.5f,GroundMask,QueryTriggerInteraction.Ignore)
                        ?$"blocked by '{hit.collider.name}' ({Util.Path(hit.collider.transform)}) at blender {Util.V(Util.ToBlender(hit.point))}"
                        :"no progress (slope/step or controller fighting)";
                    break;
                }
                // Falling below y = -12 stops the walk at once.
                if(cc.transform.position.y<-12f){stuckAt=i;why="fell below sea level";break;}
                yield return null;
            }
            // Adds the straight-line distance from segment start to end position, not the path
            // actually walked.
            total+=Vector3.Distance(lastPos,cc.transform.position);
        }
        var endPos=cc.transform.position;
        if(stuckAt<0)P($"{w.id}: walked {total:F1} m physically, y range {minY:F2}..{maxY:F2}");
        else F($"{w.id}: stuck before waypoint {stuckAt} at blender {Util.V(Util.ToBlender(endPos))}: {why}");
        // The metric records only the outcome, "ok" or the index of the waypoint that was not
        // reached.
        M(w.id,stuckAt<0?"ok":"stuck@"+stuckAt);
        yield return Util.ScreenShot("walk_"+w.id+(stuckAt<0?"_end":"_stuck"));
    }

    /// <summary>
    /// Horizontal length, ignoring y; used for all arrival and progress tests.
    /// </summary>
    static float Flat(Vector3 v){v.y=0;return v.magnitude;}

    // Profile the deck xz=(-18.5): check grade <=12% and seam step <=0.35 m
    static void BridgeProfile()
    {
        // Records one row per sample, with the height left empty and NONE as the collider when
        // there is no hit.
        var sb=new StringBuilder("bz\ty\tcollider\n");
        float prev=float.NaN,maxStep=0,maxGrade=0;int gaps=0;float maxStepZ=0;
        var ys=new System.Collections.Generic.List<float>();
        // Covers 233 one-metre samples, from 140 to 372 inclusive.
        for(float bz=140;bz<=372;bz+=1)
        {
            if(!Ground(B(-18.5f,bz),out var h,13f))
            {
                // A NaN goes into ys for each miss so that index i always matches bz = 140 + i in
                // the grade window.
                gaps++;sb.AppendLine($"{bz}\t\tNONE");ys.Add(float.NaN);continue;
            }
            sb.AppendLine($"{bz}\t{h.point.y:F3}\t{h.collider.name}");
            // prev keeps the last hit across a gap, so the step after a gap compares heights on
            // either side of it.
            if(!float.IsNaN(prev) && Mathf.Abs(h.point.y-prev)>maxStep){maxStep=Mathf.Abs(h.point.y-prev);maxStepZ=bz;}
            prev=h.point.y;ys.Add(h.point.y);
        }
        // grade over 5 m window
        for(int i=5;i<ys.Count;i++){if(!float.IsNaN(ys[i]) && !float.IsNaN(ys[i-5]))maxGrade=Mathf.Max(maxGrade,Mathf.Abs(ys[i]-ys[i-5])/5f);}
        File.WriteAllText(Path.Combine(BreakwaterMod.Dir,"bridge-profile.tsv"),sb.ToString());
        M("bridge_max_grade_pct",(maxGrade*100).ToString("F1"));
        M("bridge_max_step_m",maxStep.ToString("F3"));M("bridge_gaps",gaps);
        if(gaps==0)P("bridge deck continuous (1 m raycast samples z140..372, native deck + repair span + new deck)");else F($"bridge deck has {gaps} gaps in 1 m samples");
        if(maxStep<=.35f)P($"bridge/landing seams: max step {maxStep:F2} m");
        else F($"bridge seam step {maxStep:F2} m at blender y {maxStepZ}");
        // Grade above 12% only warns; gaps and steps over 0.35 m fail.
        if(maxGrade<=.12f)P($"bridge max grade {maxGrade*100:F1}% (5 m window)");else W($"bridge grade {maxGrade*100:F1}% exceeds 12% for vehicles");
    }

    static void BridgeFootCensus()
    {
        var sb=new StringBuilder("x\tz\ty\tlayer\tcollider\tpath\n");
        // An 18 × 29 grid at 2 m spacing, 522 rays, in raw world x and z without B. Misses are
        // left out of the file.
        for(float x=-36;x<=-2;x+=2)for(float z=120;z<=176;z+=2)
        {
            if(Ground(new Vector3(x,0,z),out var hit,16f))
                sb.AppendLine($"{x}\t{z}\t{hit.point.y:F3}\t{hit.collider.gameObject.layer}\t{hit.collider.name}\t{Util.Path(hit.collider.transform)}");
        }
        File.WriteAllText(Path.Combine(BreakwaterMod.Dir,"bridge-foot.tsv"),sb.ToString());
    }

    static void RoadClearance(Road r,Clear c)
    {
        int blocked=0;var examples=new System.Collections.Generic.List<string>();
        for(int i=1;i<r.pts.Count;i++)
        {
            var a=B(r.pts[i-1][0],r.pts[i-1][1]);var b=B(r.pts[i][0],r.pts[i][1]);
            float len=Flat(b-a);
            // Segments shorter than 0.5 m are skipped.
            if(len<0.5f)continue;
            // Samples every 2 m from the segment start; the end point is left to the next
            // segment's t = 0.
            for(float t=0;t<len;t+=2f)
            {
                var mid=Vector3.Lerp(a,b,t/len);
                if(!Ground(mid,out var h)){blocked++;examples.Add("noground@"+Util.V(Util.ToBlender(mid)));continue;}
                var dir=b-a;dir.y=0;var rot=Quaternion.LookRotation(dir);
                // The box runs from 0.65 m above the ground hit to height + 0.05 m. For example, a
                // height of 2 gives 0.65 to 2.05 m, so kerbs and low ground detail are ignored.
                var box=h.point+Vector3.up*(0.35f+c.height/2);
                var cols=Physics.OverlapBox(box,new Vector3(c.halfWidth,c.height/2-0.3f,0.9f),rot,
                    CorridorMask,QueryTriggerInteraction.Ignore)
                    .Where(x=>Island.Root!=null && x.transform.IsChildOf(Island.Root.transform) && !x.name.StartsWith("ground")).ToArray();
                // The list of examples is capped at six only for obstructions; missing-ground
                // samples are always added.
                if(cols.Length>0){blocked++;if(examples.Count<6)examples.Add(string.Join("/",cols.Select(x=>x.name))+"@"+Util.V(Util.ToBlender(mid)));}
            }
        }
        M("road_"+r.id+"_blocked_samples",blocked);
        if(blocked==0)P("vehicle corridor "+r.id+": 2.2 m x 2.0 m clear");else W($"vehicle corridor {r.id}: {blocked} obstructed samples "+string.Join("; ",examples));
    }

    static void NavChecks(Cfg cfg)
    {
        // navmesh near each island checkpoint and paths between consecutive ones
        var path=new NavMeshPath();
        // Holds the last checkpoint found on the navmesh, so a checkpoint off the mesh is skipped
        // and the path is drawn from the one before it.
        Vector3? last=null;string lastId=null;
        foreach(var cp in cfg.checkpoints)
        {
            // Only checkpoints whose second value is 330 or more are checked.
            if(cp.b[1]<330)continue;
            var xz=B(cp.b[0],cp.b[1]);
            if(!Ground(xz,out var h))continue;
            bool onMesh=NavMesh.SamplePosition(h.point,out var s,1.5f,NavMesh.AllAreas);
            if(onMesh){P($"navmesh at {cp.id} ({s.distance:F2} m)");}
            else F("no navmesh within 1.5 m of "+cp.id);
            if(onMesh && last!=null)
            {
                bool got=NavMesh.CalculatePath(last.Value,s.position,NavMesh.AllAreas,path);
                // The length is summed over the path corners; it is still computed, but not
                // reported, when the path is incomplete.
                float seg=0;for(int i=1;i<path.corners.Length;i++)seg+=Vector3.Distance(path.corners[i-1],path.corners[i]);
                if(got && path.status==NavMeshPathStatus.PathComplete)P($"nav path {lastId} -> {cp.id}: {seg:F1} m, {path.corners.Length} corners");
                else W($"nav path {lastId} -> {cp.id}: {path.status}");
            }
            if(onMesh){last=s.position;lastId=cp.id;}
        }
        // also: path mainland->island end across the gap (NPC routability)
        if(NavMesh.SamplePosition(new Vector3(-18.5f,10.6f,136),out var a,3f,NavMesh.AllAreas) && NavMesh.SamplePosition(B(-18.5f,352)+Vector3.up*(10-13.6f),out var b,3f,NavMesh.AllAreas))
        {
            // The return value is not used here; the status decides the result.
            NavMesh.CalculatePath(a.position,b.position,NavMesh.AllAreas,path);
            if(path.status==NavMeshPathStatus.PathComplete)P("NPC navigation connects mainland to island over the bridge");
            else W("NPC navmesh does not connect mainland->island ("+path.status+"); needs a link at the bridge foot");
        }
        else W("could not sample navmesh at both bridge ends");
    }

    static IEnumerator FrameStats(string key)
    {
        var ts=new System.Collections.Generic.List<float>();
        // Collects frame times for 3 s of real time, so the result does not depend on the time
        // scale.
        float end=Time.realtimeSinceStartup+3f;
        while(Time.realtimeSinceStartup<end){ts.Add(Time.unscaledDeltaTime*1000);yield return null;}
        ts.Sort();
        // Sorted ascending, so the 95th percentile is the element at floor(count × 0.95). For
        // example, 180 frames gives index 171.
        float avg=ts.Average();float p95=ts[(int)(ts.Count*0.95f)];
        M(key+"_avg_ms",avg.ToString("F2"));M(key+"_p95_ms",p95.ToString("F2"));
        Util.R($"{key}: avg {avg:F2} ms ({1000/avg:F0} fps), p95 {p95:F2} ms, n={ts.Count}");
    }

    static IEnumerator Overview(string name,Vector3 from,Vector3 to)
    {
        // use a throwaway camera for overviews
        var go=new GameObject("BW_TestCam");
        // The depth of 100 renders this camera after lower-depth cameras, so its view is the one
        // on screen.
        var cam=go.AddComponent<Camera>();cam.depth=100;cam.fieldOfView=55;
        cam.farClipPlane=2500;cam.nearClipPlane=0.3f;
        go.transform.position=from;go.transform.LookAt(to);
        // Fourteen frames pass so the view can finish loading before capture.
        for(int i=0;i<14;i++)yield return null;
        yield return Util.ScreenShot(name);
        // The camera is destroyed after the capture, and one more frame passes so the destruction
        // completes.
        Object.Destroy(go);yield return null;
    }
}
