// Stand-in for the game's IL2CPP assemblies: NPCs' bodies and looks (the avatar, its worn parts, the
// appearance and outfit data, seats to sit on) and the birds of the world, with the members src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Avatar.Properties;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>An NPC's body: its bones, the far-away picture drawn in its place, and how far it is drawn.</summary>
    public partial class Avatar
    {
        public Transform HipBone;
        public float _cullingRange = 60f;
        public float _visibilityRangeSqr = 3600f;
        public Texture2D ImpostorTexture;

        /// <summary>The picture drawn for the NPC far away: kept, and put on the renderer of its "Impostor" child.</summary>
        public void SetImpostorTexture(Texture2D texture)
        {
            ImpostorTexture = texture;
            var imp = transform.Find("Impostor");
            var r = imp != null ? imp.GetComponent<Renderer>() : null;
            if (r != null && r.material != null) r.material.mainTexture = texture;
        }
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Animation
{
    public partial class AvatarSeat
    {
        public Transform SittingPoint;
        public Transform AccessPoint;
        public NPC Occupant;
        public bool IsOccupied => Occupant != null;

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Occupant = null;
            base.OnCloned(original);
        }
    }

    public partial class AvatarSeatSet
    {
        public Il2CppReferenceArray<AvatarSeat> Seats = new Il2CppReferenceArray<AvatarSeat>(0);

        public AvatarSeat GetFreeSeat() => Seats?.FirstOrDefault(s => s != null && !s.IsOccupied);

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            Seats = NpcClone.Array(Seats, original as Component, this);
            base.OnCloned(original);
        }
    }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    /// <summary>The body without clothes: build, colours, eyebrows and the parts worn on it.</summary>
    public partial class NakedAppearance
    {
        public float Height = 1f, Gender, Weight = 0.5f;
        public Color SkinColor = Color.white, HairColor = Color.black;
        public EyebrowSettings LeftEyebrowSettings, RightEyebrowSettings;
        public Il2CppReferenceArray<SerializedAvatarObject> AvatarObjects = new Il2CppReferenceArray<SerializedAvatarObject>(0);
    }

    public partial struct EyebrowSettings
    {
        public float Scale, Thickness;
        public Color Color;
    }

    public partial class Outfit
    {
        public Il2CppReferenceArray<SerializedAvatarObject> AvatarObjects = new Il2CppReferenceArray<SerializedAvatarObject>(0);
    }

    /// <summary>A part worn on the body, by id, with its colours.</summary>
    public partial class SerializedAvatarObject
    {
        public string Id = "";
        public Il2CppReferenceArray<SerializedColorProperty> ColorProperties = new Il2CppReferenceArray<SerializedColorProperty>(0);

        public SerializedAvatarObject() { }
        public SerializedAvatarObject(string id, Il2CppReferenceArray<SerializedColorProperty> colorProperties)
        {
            Id = id ?? "";
            ColorProperties = colorProperties ?? new Il2CppReferenceArray<SerializedColorProperty>(0);
        }
    }

    public partial class NakedAppearanceObject
    {
        public NakedAppearance Appearance;
    }
}

namespace Il2CppScheduleOne.Core.Avatar.Properties
{
    public partial class SerializedColorProperty
    {
        public string PropertyId = "";
        public Color Value = Color.white;
    }
}

namespace Il2Cpp
{
    /// <summary>
    /// A flock of birds: on waking it makes its number of birds from the bird prefab inside its spawn
    /// sphere; each roams to points inside the flock's position sphere.
    /// </summary>
    public partial class FlockController
    {
        public FlockChild _childPrefab;
        public int _childAmount = 10;
        public float _minSpeed = 6f, _maxSpeed = 10f;
        public float _minScale = 0.7f, _maxScale = 1f;
        public float _positionSphere = 25f, _positionSphereHeight = 25f, _positionSphereDepth = 25f;
        public float _spawnSphere = 3f;
        public bool _birdAvoid = true;
        public Il2CppSystem.Collections.Generic.List<FlockChild> _roamers = new Il2CppSystem.Collections.Generic.List<FlockChild>();
        internal readonly System.Random random = new System.Random(1);

        public override void Awake()
        {
            base.Awake();
            if (_roamers == null) _roamers = new Il2CppSystem.Collections.Generic.List<FlockChild>();
            if (_childPrefab == null) return;
            for (int i = _roamers.Count; i < _childAmount; i++)
            {
                var bird = Instantiate(_childPrefab.gameObject, transform);
                bird.SetActive(true);
                var child = bird.GetComponent<FlockChild>();
                child._spawner = this;
                bird.transform.localPosition = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)) * _spawnSphere;
                float s = Range(_minScale, _maxScale);
                bird.transform.localScale = new Vector3(s, s, s);
                _roamers.Add(child);
            }
        }

        protected internal override void OnCloned(UnityEngine.Object original)
        {
            // The copy's list is its own (its birds are made when it wakes).
            _roamers = _roamers != null ? NpcClone.List(_roamers, original as Component, this) : null;
            base.OnCloned(original);
        }

        internal float Range(float a, float b) => a + (float)random.NextDouble() * (b - a);

        /// <summary>A point inside the position sphere around the flock.</summary>
        internal Vector3 RoamPoint() => transform.position + new Vector3(
            Range(-_positionSphere, _positionSphere), Range(-_positionSphereHeight, _positionSphereHeight), Range(-_positionSphereDepth, _positionSphereDepth)) * 0.5f;
    }

    public partial class FlockChild
    {
        public FlockController _spawner;
        public Vector3 _wayPoint;
        public float _speed;

        public override void Update()
        {
            if (_spawner == null) return;
            var p = transform.position;
            if (_speed <= 0f || (p - _wayPoint).sqrMagnitude < 1f)
            {
                _wayPoint = _spawner.RoamPoint();
                _speed = _spawner.Range(_spawner._minSpeed, _spawner._maxSpeed);
            }
            var to = _wayPoint - p;
            float d = to.magnitude;
            if (d < 1e-4f) return;
            transform.position = p + to / d * Mathf.Min(d, _speed * Time.deltaTime);
            transform.rotation = Quaternion.LookRotation(to / d);
        }
    }
}
