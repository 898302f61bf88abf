using System;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;

namespace Breakwater;

// Keeps the loading screen up for as long as the island may still need it: once the
// game has loaded, the screen is shown again until the island reports its work done
// (capped at five minutes), with the island's progress as the status line.
//
// During the hold the player cannot move or look around, so nobody steps onto
// unbuilt ground.
//
// The released screen fades out itself, over 0.6 s.
public static class LoadHold
{
    static bool active;       // the current load is one the hold is watching
    static bool forced;       // the screen is currently being shown by us
    static bool blocked;
    static bool prevMove, prevLook;
    static float readySince = -1f;
    static float startedAt;
    static float fadeAt = -1f;   // realtime when the release fade began
    static float forcedAt = -1f; // realtime the hold had to show the screen itself
    public static float HeldSeconds;
    public static string Report = "load hold: not used";

    // Whether the loading screen is up, shown by the game or held by us.
    public static bool Showing
    {
        // The singleton lookup may throw before the screen exists; then only our own hold counts.
        get { try { var li = Singleton<LoadingScreen>.Instance; return forced || (li != null && li.IsOpen); }
              catch { return forced; } }
    }

    // Starts watching a new load of the Main scene when use is set.
    public static void OnMainSceneLoaded(bool use)
    {
        active = use;
        forced = false;
        readySince = -1f;
        fadeAt = -1f;
        forcedAt = -1f;
        startedAt = Time.realtimeSinceStartup;
        HeldSeconds = 0f;
        Report = use ? "load hold: waiting" : "load hold: not used";
    }

    // Back to the menu or any other scene: the hold belongs to the island of the scene
    // it was loaded for.
    public static void Reset()
    {
        if (blocked) Block(false);
        // The player the hold blocked may be gone with its scene; the next hold starts afresh.
        blocked = false;
        active = false;
        forced = false;
        fadeAt = -1f;
    }

    // The island has finished loading and, where it has a root, its natives, its NPCs
    // and the bridge are done as well.
    static bool WorkDone()
        => Island.LoadEnded && !Island.Loading
           && (Island.Root == null || (Island.NativesDone && IslandNpcs.Ready && !Bridge.Pending));

    static void Block(bool on)
    {
        try
        {
            // Without a player yet nothing is blocked; the hold calls again every frame until it
            // takes.
            if (!(PlayerSingleton<PlayerMovement>.InstanceExists && PlayerSingleton<PlayerCamera>.InstanceExists)) return;
            var mover = PlayerSingleton<PlayerMovement>.Instance;
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (on && !blocked)
            {
                // Remember the prior state so release gives back only what was enabled before the
                // hold.
                prevMove = mover.CanMove;
                prevLook = cam.CanLook;
                mover.CanMove = false;
                cam.SetCanLook(false);
                blocked = true;
            }
            else if (!on && blocked)
            {
                if (prevMove) mover.CanMove = true;
                if (prevLook) cam.SetCanLook(true);
                blocked = false;
            }
        }
        catch { }
    }

    public static void LateUpdate()
    {
        if (!active) return;
        LoadingScreen li = null;
        try { li = Singleton<LoadingScreen>.Instance; } catch { }
        if (li == null || li.Canvas == null || li.Group == null) return;

        float now = Time.realtimeSinceStartup;

        // releasing: let the screen fade out
        if (fadeAt >= 0f)
        {
            // If the game reopens its screen mid-fade, the screen is the game's again and watching
            // stops.
            if (li.IsOpen) { fadeAt = -1f; active = false; forced = false; return; }
            // k runs from 0 to 1 over 0.6 s; 0.3 s in, alpha is 0.5.
            float k = (now - fadeAt) / 0.6f;
            if (k >= 1f)
            {
                li.Group.alpha = 0f;
                li.Canvas.enabled = false;
                fadeAt = -1f;
                active = false;
                forced = false;
                return;
            }
            li.Canvas.enabled = true;
            li.Group.alpha = 1f - k;
            return;
        }

        bool work = WorkDone();
        // readySince resets whenever the work goes undone again, so the 1.2 s must be continuous.
        if (work && readySince < 0f) readySince = now;
        if (!work) readySince = -1f;

        // the island needs the screen a little longer (5 min cap: a map that never
        // reports readiness must not hold the game hostage)
        bool release = (work && now - readySince > 1.2f) || (now - startedAt > 300f);

        // the game's own screen is still up: leave it to the game
        if (li.IsOpen)
        {
            // while the island works, its progress follows the first status line
            if (!work)
            {
                try
                {
                    if (li.LoadStatusLabel != null && !string.IsNullOrEmpty(Island.ProgressText))
                        li.LoadStatusLabel.text = li.LoadStatusLabel.text.Split('\n')[0] + "\n" + Island.ProgressText;
                }
                catch { }
            }
            return;
        }

        // the game finished loading but took the screen down before the island caught up
        bool gameLoaded = false;
        try { gameLoaded = Singleton<LoadManager>.Instance.IsGameLoaded; } catch { }
        // The game has not loaded and we hold nothing: wait.
        if (!gameLoaded && !forced) return;

        if (!release)
        {
            // hold it up ourselves
            if (!forced) { forced = true; forcedAt = now; }
            li.Canvas.enabled = true;
            li.Group.alpha = 1f;
            try { if (li.LoadStatusLabel != null) li.LoadStatusLabel.text = Island.ProgressText; } catch { }
            // Called every frame; Block ignores repeats, and it takes effect once the player
            // exists.
            Block(true);
            return;
        }

        // release
        Block(false);
        if (forced)
        {
            HeldSeconds = now - forcedAt;
            fadeAt = now;
            Report = $"load hold: the loading screen stayed {HeldSeconds:F1} s longer for the island ({now - startedAt:F1} s after the scene loaded)";
        }
        else
        {
            // the island was ready on its own: the normal close happened
            active = false;
            Report = $"load hold: the island was ready before the game ({now - startedAt:F1} s after the scene loaded); nothing to hold";
        }
        BreakwaterMod.Log.Msg(Report);
    }
}
