// Stand-in for Risk of Rain 2's navigation node graphs: plain data that src/ fills through reflection.
// No path finding is rebuilt; the scene director only reads node flags to place the teleporter.
using System;
using UnityEngine;

namespace RoR2.Navigation
{
    [Flags] public enum NodeFlags : byte { None = 0, NoCeiling = 1, TeleporterOK = 2, NoChestSpawn = 4, NoShrineSpawn = 8 }

    public class NodeGraph : ScriptableObject
    {
        public struct NodeIndex { public int nodeIndex; public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; } }
        public struct LinkListIndex { public int index; public uint size; }
        public struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB;
            public float distanceScore, maxSlope, minJumpHeight;
            public int hullMask, jumpHullMask;
            public byte gateIndex;
        }
        public struct Node
        {
            public Vector3 position;
            public LinkListIndex linkListIndex;
            public HullMask forbiddenHulls;
            public SerializableBitArray lineOfSightMask;
            public NodeFlags flags;
            public byte gateIndex;
        }

#pragma warning disable CS0649 // set by src/ through reflection
        internal Node[] nodes;
        internal Link[] links;
#pragma warning restore CS0649
        void Awake() { }
    }
}
