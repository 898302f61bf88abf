// Stand-in for the game's IL2CPP assemblies: graffiti. Spray surfaces keep their size in pixels,
// their GUID and the strokes painted on them; the manager keeps the list of world surfaces.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Graffiti
{
    public partial struct UShort2
    {
        public ushort X, Y;
        public UShort2(ushort x, ushort y) { X = x; Y = y; }
    }

    public partial class SprayStroke
    {
        public UShort2 Start, End;
        public ESprayColor Color;
        public int StrokeSize;
        public SprayStroke(UShort2 start, UShort2 end, ESprayColor color, int strokeSize)
        {
            Start = start; End = end; Color = color; StrokeSize = strokeSize;
        }
    }

    public partial class SpraySurface
    {
        /// <summary>Metres a pixel of a surface covers.</summary>
        public const float PIXEL_SIZE = 0.01f;

        /// <summary>Size in pixels.</summary>
        public int Width = 100, Height = 100;
        public bool Editable = true;
        public List<SprayStroke> Strokes = new List<SprayStroke>();
        public bool DrawingFinalized { get; private set; }
        public int DrawingStrokeCount => Strokes.Count;

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Strokes = new List<SprayStroke>();
            DrawingFinalized = false;
            base.OnCloned(original);
        }

        /// <summary>The server takes the strokes into the drawing.</summary>
        public void AddStrokes_Server(Il2CppSystem.Collections.Generic.List<SprayStroke> strokes, int senderId)
        {
            if (strokes == null || !Editable) return;
            foreach (var s in strokes) if (s != null) Strokes.Add(s);
            DrawingFinalized = false;
        }

        public void MarkDrawingFinalized() => DrawingFinalized = true;
    }

    public partial class WorldSpraySurface
    {
        public string BakedGUID = "";
        public Il2CppSystem.Guid GUID;
        public bool CanBeSprayedByNPCs = true, IsVandalismSurface;
        public Map.EMapRegion Region;
        /// <summary>The surface's corner on the viewer's lower left; the rest follows from the size.</summary>
        public Transform BottomLeftPoint;
        public Transform NPCStandPoint;
        public float StandPointWallOffset = 0.8f;

        float W => Width * PIXEL_SIZE;
        float H => Height * PIXEL_SIZE;

        // The surface faces out along its forward, so the viewer's right is its -right.
        public Vector3 TopRightPoint => BottomLeftPoint != null
            ? BottomLeftPoint.position - transform.right * W + transform.up * H
            : transform.position - transform.right * (W * 0.5f) + transform.up * (H * 0.5f);
        public Vector3 CenterPoint => BottomLeftPoint != null
            ? BottomLeftPoint.position - transform.right * (W * 0.5f) + transform.up * (H * 0.5f)
            : transform.position;

        public void SetGUID(Il2CppSystem.Guid guid) => GUID = guid;

        public UnityEngine.Rendering.Universal.DecalProjector Projector;

        /// <summary>The projector covers the surface: centred on it, as wide and high.</summary>
        public void ResizeProjector()
        {
            if (Projector == null) return;
            Projector.transform.position = CenterPoint;
            Projector.size = new Vector3(W, H, Projector.size.z);
        }
    }

    public partial class GraffitiManager
    {
        public Il2CppSystem.Collections.Generic.List<WorldSpraySurface> WorldSpraySurfaces = new Il2CppSystem.Collections.Generic.List<WorldSpraySurface>();

        public override void Awake()
        {
            base.Awake();
            foreach (var s in FindObjectsOfType<WorldSpraySurface>(true))
                if (!WorldSpraySurfaces.Contains(s)) WorldSpraySurfaces.Add(s);
        }
    }
}
