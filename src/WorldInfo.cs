using System.Collections.Generic;
using UnityEngine;

namespace MecaBestias
{
    /// <summary>
    /// Generated world data. Events read townCenter to scale levels, ruins to keep spawns 60 m
    /// away, and waterLevel to reject flooded spots.
    /// </summary>
    public class WorldInfo
    {
        public Terrain terrain;
        public Vector3 townCenter;       // ciudad portuaria (este)
        public Vector3 terminalPos;
        public Vector3 padPos;
        public Quaternion padRotation = Quaternion.identity;
        public float halfSize;
        public float waterLevel;
        public float townRadius;
        public Texture2D mapTexture;
        public readonly List<Vector3> ruins = new List<Vector3>();
        public readonly List<string> ruinNames = new List<string>();
        /// <summary>
        /// Each pool is packed as x, z, radius, seed.
        /// </summary>
        public readonly List<Vector4> lavaPools = new List<Vector4>(); // x, z, r, seed
        public readonly List<Vector3> biomeLabelPos = new List<Vector3>(); // posición + (bioma, 0, 0) para rótulos del mapa
        public readonly List<Vector3> camps = new List<Vector3>();        // campamentos de chatarra (donde hay marchante)
        public readonly List<Vector3> campMerchants = new List<Vector3>(); // posiciones de los campamentos con marchante del evento
        public Vector3 crater;           // cráter de Pecio
    }
}
