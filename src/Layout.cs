/*
 * Plain serializable data shapes that describe a stage layout, with public fields so a JSON or
 * Unity serializer can fill them. Numeric tuples are kept as float arrays rather than Unity vector
 * types, and point lists as jagged float arrays. None of the classes holds logic, so any length or
 * range checks belong to the code that reads them.
 */
using System;
using Newtonsoft.Json;

namespace SeraphicAscent
{
    [Serializable] public class DistrictLight { public float[] p, target; public int colour; public float range, intensity; public bool shadow; }
    [Serializable] public class Point { public float[] p; }
    [Serializable] public class Swatch { public float r, g, b; }
    [Serializable] public class Solid { public float[] p, s, tilt; public float yaw, pitch; }
    [Serializable] public class Landmark { public string name; public float[] p; }
    [Serializable] public class PadDefinition { public string name; public float[] p; public float radius, inner; }
    /// <summary>
    /// Each entry of points is its own float array, so a route can have any number of points.
    /// </summary>
    [Serializable] public class RouteDefinition { public string kind; public float width; public float[][] points; }
    [Serializable] public class FloatingIslet { public string name; public float[] p; public float radius; }
    [Serializable] public class FloatingCrystal { public float[] p; public float size, phase; }
    [Serializable] public class TreeLantern { public float[] p; public bool green, pointLight; public string tree; }
    [Serializable] public class JumpConnection
    {
        public string name;
        public float[] a, b, lip, edge;
        public float gap;
    }

    /// <summary>
    /// Root object of the document; with Newtonsoft, arrays missing from the input stay null rather
    /// than empty, so readers have to check before iterating.
    /// </summary>
    [Serializable] public class Layout
    {
        public bool canyonRebuild;
        public Swatch[] palette;
        public Solid[] colliders;
        public Point[] ceilingQuads, nodes, lights, trees, teleporters, forest, plants, floorQuads, bridgeFloorQuads, isletFloorQuads, steppingFloorQuads;
        public float[] sailPivot, spawn, windStart, windEnd, shrine, scaleReference;
        public float[][] captureViews, captureTargets;
        public Landmark[] landmarks;
        public PadDefinition[] padDefinitions;
        public RouteDefinition[] routes;
        public FloatingIslet[] floatingIslets;
        public FloatingIslet[] steppingRocks;
        public DistrictLight[] districtLights;
        public Point[] vents;
        public FloatingCrystal[] floatingCrystals;
        public FloatingCrystal[] floatingDebris;
        public TreeLantern[] treeLanterns;
        public JumpConnection[] jumpConnections;
        public float horizontalExpansion, verticalExpansion, baseAltitude;
    }
}
