// Stand-in for the game's ZoneSystem: the world's zone grid (64 m sectors). Its Start runs when the world starts
// (Unity lifecycle: before its first frame); plug-ins hook it to register their world services.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    public partial struct SectorIndex : IEquatable<SectorIndex>
    {
        public int x, y;
        public SectorIndex(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(SectorIndex other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    private void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
    internal static SectorIndex GetSectorIndex(Vector3 p) => new(Mathf.FloorToInt((p.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2f) / c_ZoneSize));
}
