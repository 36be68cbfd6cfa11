/*
 * Builds the ambient effects and the navigation graphs for a stage. SeraphRadiancePulse feeds a
 * slow sine "breath" into a global shader float and a light, and can freeze it at a fixed time.
 * DioramaView builds one StageWorld diorama the first time it is enabled. Navigation drops layout
 * points onto walkable floor and tags each with flags and forbidden hulls. It links nearby nodes
 * that pass floor and capsule tests, adds scripted jump links, then floods outward from the node
 * nearest spawn and either throws or drops unreachable nodes. The resulting ground graph, and an
 * air graph sampled on a fixed 3D grid, are packed into NodeGraph assets by Graph.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace SeraphicAscent
{
    /// <summary>
    /// Initialize must run before SetCapturePhase, because SetCapturePhase uses material and motes
    /// without checking them.
    /// </summary>
    internal sealed class SeraphRadiancePulse : MonoBehaviour
    {
        private Material material;
        private Light livingLight;
        private ParticleSystem motes;
        /// <summary>
        /// When set, the animation stays at this time in seconds instead of following Time.time;
        /// null means it runs live.
        /// </summary>
        private float? capturePhase;
        internal void Initialize(Material volumeMaterial, Light localLight, ParticleSystem fragments)
        {
            material = volumeMaterial;
            livingLight = localLight;
            motes = fragments;
            // Applies one frame at once so the global value and the light are correct before the
            // first Update.
            Apply(Time.time);
        }
        internal void SetCapturePhase(float? seconds)
        {
            capturePhase = seconds;
            material.SetFloat("_RadiancePhase", seconds ?? -1f);
            if (seconds.HasValue)
            {
                motes.Pause();
                // Pausing, then simulating from a restart with a fixed time step, gives the same
                // particle state for the same phase: 12 s of warm-up plus the phase folded into
                // 0–14 s. For example, seconds = 30 simulates 12 + 2 = 14 s.
                motes.Simulate(12f + Mathf.Repeat(seconds.Value, 14f), true, true, true);
                motes.Pause();
            }
            else motes.Play();
            Apply(seconds ?? Time.time);
        }
        private void Update()
        {
            Apply(capturePhase ?? Time.time);
        }
        private void Apply(float time)
        {
            // The period is about 16.5 s (2π / 0.38). The global value moves between 0 and 1, and
            // the light intensity moves between 1.892 and 2.236.
            float breath = Mathf.Sin(time * 0.38f);
            Shader.SetGlobalFloat("_SeraphPulse", 0.5f + 0.5f * breath);
            if (livingLight) livingLight.intensity = 2.15f * (0.96f + 0.08f * breath);
        }
        /// <summary>
        /// Puts the shared global back to its midpoint so it does not keep the last phase this
        /// component wrote.
        /// </summary>
        private void OnDestroy() { Shader.SetGlobalFloat("_SeraphPulse", 0.5f); }
    }

    public sealed class DioramaView : MonoBehaviour
    {
        private bool built;
        private void OnEnable()
        {
            // The flag stops a disable and re-enable from building a second diorama under the same
            // object.
            if (built) return;
            built = true;
            var root = new GameObject("The choir in miniature");
            root.transform.SetParent(transform, false);
            root.AddComponent<StageWorld>().BuildDiorama();
        }
    }

    internal static class Navigation
    {
        private static int World => LayerIndex.world.mask;
        private static Vector3 V(float[] p) { return new Vector3(p[0], p[1], p[2]); }
        /// <summary>
        /// True when a capsule with the hull's radius and height, raised 0.3 above the point,
        /// touches no world collider.
        /// </summary>
        private static bool Clear(Vector3 p, int hull)
        {
            var d = HullDef.Find((HullClassification)hull);
            return !Physics.CheckCapsule(p + Vector3.up * (d.radius + 0.3f), p + Vector3.up * (d.height - d.radius + 0.3f), d.radius, World, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Finds ground from 0.8 above the point to 1.0 below it.
        /// </summary>
        private static bool Floor(Vector3 p) { return Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, 1.8f, World, QueryTriggerInteraction.Ignore); }
        /// <summary>
        /// Checks floor at the four axis points at the given radius. Diagonals are not tested.
        /// </summary>
        private static bool Wide(Vector3 p, float radius)
        {
            return Floor(p + Vector3.right * radius) && Floor(p - Vector3.right * radius) &&
                Floor(p + Vector3.forward * radius) && Floor(p - Vector3.forward * radius);
        }
        /// <summary>
        /// Produces the ground graph along with its node positions, its directed link count and its
        /// count of hull-0 connected groups. It throws when the layout leaves more than 12 nodes
        /// cut off from spawn.
        /// </summary>
        internal static NodeGraph BuildGround(Layout layout, out List<Vector3> positions, out int linkCount, out int components)
        {
            var ps = new List<Vector3>();
            foreach (var n in layout.nodes)
            {
                var q = V(n.p);
                // Keeps only hits between 1 above and 1.5 below the layout point whose surface
                // normal has y ≥ 0.69, which allows slopes up to about 46°.
                if (!Physics.Raycast(q + Vector3.up, Vector3.down, out var hit, 2.5f, World, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.69f) continue;
                q = hit.point + Vector3.up * 0.13f;
                if (!Clear(q, 0)) continue;
                bool duplicate = false;
                // Points closer than about 0.71 units (squared 0.5) to a node already kept are
                // dropped, so the first one in layout order wins.
                foreach (var p in ps) if ((p - q).sqrMagnitude < .5f) { duplicate = true; break; }
                if (!duplicate) ps.Add(q);
            }
            var flags = new NodeFlags[ps.Count];
            var forbidden = new HullMask[ps.Count];
            for (int i = 0; i < ps.Count; i++)
            {
                var q = ps[i];
                flags[i] = 0;
                // NoCeiling is set when nothing lies within 60 units above a point 0.5 over the
                // node.
                if (!Physics.Raycast(q + Vector3.up * .5f, Vector3.up, 60, World, QueryTriggerInteraction.Ignore))
                    flags[i] |= NodeFlags.NoCeiling;
                // A node missing floor 2.5 units away on any axis side cannot host chests or
                // shrines.
                if (!Wide(q, 2.5f))
                    flags[i] |= NodeFlags.NoChestSpawn | NodeFlags.NoShrineSpawn;
                foreach (var s in layout.teleporters)
                    if ((q - V(s.p)).sqrMagnitude < 20 && Wide(q, 7) && Clear(q, 2)) flags[i] |= NodeFlags.TeleporterOK;
                // Only hulls 1 and 2 are tested here; hull 0 already passed Clear when the node
                // was accepted.
                for (int h = 1; h < 3; h++)
                    if (!Clear(q, h) || !Wide(q, HullDef.Find((HullClassification)h).radius + .2f)) forbidden[i] |= (HullMask)(1 << h);
            }
            var links = Connect(ps, forbidden, false);
            AddJumpConnections(layout, ps, forbidden, links);
            // The flood starts at the node nearest the spawn point. With no nodes at all, start
            // stays 0.
            var reachable = new bool[ps.Count]; int start = 0; float best = float.PositiveInfinity;
            for (int i = 0; i < ps.Count; i++) { float d=(ps[i]-V(layout.spawn)).sqrMagnitude; if (d<best){best=d;start=i;} }
            var queue=new Queue<int>(); queue.Enqueue(start); reachable[start]=true;
            // Only links whose mask includes bit 0 are followed, so reachability is measured for
            // hull 0 alone.
            while (queue.Count>0) foreach (var link in links[queue.Dequeue()]) { int b=link.nodeIndexB.nodeIndex; if (!reachable[b] && (link.hullMask&1)!=0) { reachable[b]=true; queue.Enqueue(b); } }
            int unreachable=0;
            foreach (var r in reachable) if (!r) unreachable++;
            // Up to 12 stray nodes are pruned further down; more than that aborts the build.
            if (unreachable>12)
            {
                if (Plugin.Testing)
                {
                    var text=new System.Text.StringBuilder("index,x,y,z,reachable\n");
                        for (int i=0;i<ps.Count;i++)
                        text.AppendLine(i+","+ps[i].x.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+ps[i].y.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+ps[i].z.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+reachable[i]);
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"disconnected-nodes.csv"),text.ToString());
                    // For up to 32 pairs of a cut-off node and a reachable node within 4 units and
                    // 0.3 height, a 0.7 sphere cast 1.1 up names the first collider between them.
                    var blocked=new System.Text.StringBuilder();var count=0;
                    for (int a=0;a<ps.Count&&count<32;a++) if(!reachable[a])
                        for (int b=0;b<ps.Count&&count<32;b++) if(reachable[b] && Vector3.Distance(ps[a],ps[b])<4 && Mathf.Abs(ps[a].y-ps[b].y)<.3f)
                        {
                            Vector3 d=ps[b]-ps[a];
                            if(Physics.SphereCast(ps[a]+Vector3.up*1.1f,.7f,d.normalized,out var hit,d.magnitude,World,QueryTriggerInteraction.Ignore))
                            {
                    blocked.AppendLine(ps[a]+" -> "+ps[b]+" blocked by "+hit.collider.name+" at "+hit.collider.transform.position+" size "+((hit.collider is BoxCollider box)?box.size.ToString():"mesh"));
                                count++;
                            }
                        }
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"blocked-links.txt"),blocked.ToString());
                    // For up to 60 pairs within 5.5 units and 3 height, this repeats the capsule
                    // cast and floor sampling that Connect uses, so each line shows which test
                    // stopped the link.
                    var exact=new System.Text.StringBuilder();var exactCount=0;
                    var body=HullDef.Find(HullClassification.Human);
                    for (int a=0;a<ps.Count&&exactCount<60;a++) if(!reachable[a])
                        for (int b=0;b<ps.Count&&exactCount<60;b++) if(reachable[b] && Vector3.Distance(ps[a],ps[b])<5.5f && Mathf.Abs(ps[a].y-ps[b].y)<3f)
                        {
                            Vector3 d=ps[b]-ps[a];
                            string blocker="none";
 if(Physics.CapsuleCast(ps[a]+Vector3.up*(body.radius+.35f),ps[a]+Vector3.up*(body.height-body.radius+.35f),body.radius*.92f,d.normalized,out var hit,d.magnitude,World,QueryTriggerInteraction.Ignore))
                             blocker=hit.collider.name+" at "+hit.collider.transform.position+" size "+(hit.collider is BoxCollider box?box.size.ToString():"mesh");
                            bool continuous=true; int steps=Mathf.CeilToInt(d.magnitude/.65f);
                            for(int step=1;step<steps;step++) if(!Floor(Vector3.Lerp(ps[a],ps[b],step/(float)steps))) continuous=false;
                            exact.AppendLine(ps[a]+" -> "+ps[b]+" floor="+continuous+" blocker="+blocker);exactCount++;
                        }
                    System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"blocked-links-exact.txt"),exact.ToString());
                }
                // The diagnostic files are written first, so they are on disk before this
                // exception is thrown.
                throw new System.Exception("Navigation disconnected from arrival: "+unreachable+" nodes. Refusing to spawn a broken stage.");
            }
            if(unreachable>0){
                var kept=new List<Vector3>();var keptFlags=new List<NodeFlags>();var keptForbidden=new List<HullMask>();
                for(int i=0;i<ps.Count;i++) if(reachable[i]){kept.Add(ps[i]);keptFlags.Add(flags[i]);keptForbidden.Add(forbidden[i]);}
                // Pruning shifts node indices, so all links, including the jump links, are rebuilt
                // from scratch for the kept list.
                ps=kept;flags=keptFlags.ToArray();forbidden=keptForbidden.ToArray();links=Connect(ps,forbidden,false);AddJumpConnections(layout,ps,forbidden,links);
                Plugin.Log.LogInfo("Excluded "+unreachable+" unreachable decorative-edge nodes from spawning.");
            }
            // linkCount counts directed links. Each pair joined by Connect adds two, and each jump
            // connection adds two.
            components = CountComponents(links); linkCount=0; foreach (var list in links) linkCount += list.Count;
            if (Plugin.Testing)
            {
                var builder=new System.Text.StringBuilder("index,x,y,z,flags,hulls\n");
                for(int i=0;i<ps.Count;i++)builder.AppendLine(i+","+ps[i].x.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+ps[i].y.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+ps[i].z.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+(int)flags[i]+","+(int)forbidden[i]);
                System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"ground-nodes.csv"),builder.ToString());
                builder=new System.Text.StringBuilder("a,b,hulls,jumpHulls,minJumpHeight\n");
                foreach(var list in links)foreach(var link in list)builder.AppendLine(link.nodeIndexA.nodeIndex+","+link.nodeIndexB.nodeIndex+","+link.hullMask+","+link.jumpHullMask+","+link.minJumpHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
                System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Folder,"ground-links.csv"),builder.ToString());
            }
            positions = ps;
            return Graph(ps, links, flags, forbidden, "Seraphic Ascent Ground");
        }
        /// <summary>
        /// For each scripted jump, takes the nearest nodes to its ends a and b. It adds a hull-0
        /// link in both directions with minJumpHeight 3.2, or throws when the anchors are missing,
        /// the same node, over 2 units from their ends, or over 6.8 apart.
        /// </summary>
        private static void AddJumpConnections(Layout layout,List<Vector3> ps,HullMask[] forbidden,List<NodeGraph.Link>[] lists)
        {
            if(layout.jumpConnections==null)return;
            foreach(var connection in layout.jumpConnections)
            {
                int approach=-1,exit=-1;
                // These start values are squared distances, so they only cap the search. The real
                // limit is the later check of 4, which is 2 units.
                float approachDistance=100,exitDistance=100;
                for(int i=0;i<ps.Count;i++)
                {
                    if(((int)forbidden[i]&1)!=0)continue;
                    float da=(ps[i]-V(connection.a)).sqrMagnitude,db=(ps[i]-V(connection.b)).sqrMagnitude;
                    if(da<approachDistance){approach=i;approachDistance=da;}
                    if(db<exitDistance){exit=i;exitDistance=db;}
                }
                if(approach<0||exit<0||approach==exit||approachDistance>4||exitDistance>4||Vector3.Distance(ps[approach],ps[exit])>6.8f)throw new System.Exception("No safe jump anchors for "+connection.name);
                foreach(bool forward in new[]{false,true})
                {
                    // The first pass adds approach→exit and the second adds exit→approach.
                    int from=forward?exit:approach,to=forward?approach:exit;
                    lists[from].Add(new NodeGraph.Link{nodeIndexA=new NodeGraph.NodeIndex(from),nodeIndexB=new NodeGraph.NodeIndex(to),distanceScore=Vector3.Distance(ps[from],ps[to]),maxSlope=90,minJumpHeight=3.2f,hullMask=1,jumpHullMask=1,gateIndex=0});
                }
                Plugin.Log.LogInfo("SERAPH jump connection "+connection.name+" distance="+Vector3.Distance(ps[approach],ps[exit]));
            }
        }
        /// <summary>
        /// Samples a grid 18 apart on x and z and 16 apart on height. That is 13 × 14 × 11 = 2002
        /// points, and only those clear for hull 1 are kept.
        /// </summary>
        internal static NodeGraph BuildAir()
        {
            var ps = new List<Vector3>();
            for (int x = -116; x <= 116; x += 18)
                for (int z = -110; z <= 125; z += 18)
                    for (int y = 92; y <= 260; y += 16)
                    {
                        var p = new Vector3(x, y, z);
                        if (Clear(p, 1)) ps.Add(p);
                    }
            var forbidden=new HullMask[ps.Count];
            // Points clear for hull 1 but not for hull 2 forbid BeetleQueen. Hull 0 is not tested
            // for air nodes.
            for(int i=0;i<forbidden.Length;i++)forbidden[i]=Clear(ps[i],2)?(HullMask)0:HullMask.BeetleQueen;
            var links = Connect(ps, forbidden, true);
            return Graph(ps, links, new NodeFlags[ps.Count], forbidden, "Seraphic Ascent Air");
        }
        /// <summary>
        /// Tests every pair of nodes. The air range of 33 reaches the full 3D diagonal of one grid
        /// cell (about 30.6) but not two cells away (36).
        /// </summary>
        private static List<NodeGraph.Link>[] Connect(List<Vector3> ps, HullMask[] forbidden, bool air)
        {
            var adj = new List<NodeGraph.Link>[ps.Count];
            for (int i = 0; i < adj.Length; i++) adj[i] = new List<NodeGraph.Link>();
            float range = air ? 33 : 5.5f;
            for (int a = 0; a < ps.Count; a++)
                for (int b = a + 1; b < ps.Count; b++)
                {
                    var d = ps[b] - ps[a]; float len = d.magnitude;
                    if (len > range || len < .1f) continue;
                    // Ground links are rejected when the rise exceeds 0.65 of the horizontal run,
                    // which is about 33°.
                    if (!air && Mathf.Abs(d.y) > new Vector2(d.x, d.z).magnitude * .65f) continue;
                    if (!air)
                    {
                        // Samples floor at most 0.65 apart along the segment. For example, len 5.5
                        // gives steps = 9, which means 8 interior checks.
                        bool continuous=true; int steps=Mathf.CeilToInt(len/.65f);
                        for(int step=1;step<steps;step++)if(!Floor(Vector3.Lerp(ps[a],ps[b],step/(float)steps))){continuous=false;break;}
                        if(!continuous)continue;
                    }
                    int mask = 0;
                    for (int h = 0; h < 3; h++)
                    {
                        // A hull is skipped when either end forbids it.
                        if ((((int)forbidden[a] | (int)forbidden[b]) & (1 << h)) != 0) continue;
                        var def = HullDef.Find((HullClassification)h);
                        Vector3 p0 = ps[a] + Vector3.up * (def.radius + .35f), p1 = ps[a] + Vector3.up * (def.height - def.radius + .35f);
                        // The capsule is raised 0.35 and narrowed to 92% of the hull radius. Each
                        // hull whose sweep hits nothing sets its bit in the mask.
                        if (!Physics.CapsuleCast(p0, p1, def.radius * .92f, d.normalized, len, World, QueryTriggerInteraction.Ignore)) mask |= (1 << h);
                    }
                    if (mask == 0) continue;
                    // maxSlope holds the segment's absolute pitch in degrees.
                    float slope = Mathf.Abs(Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg);
                    // The link is stored in both nodes' lists with the same mask, so the graph
                    // stays symmetric.
                    adj[a].Add(new NodeGraph.Link { nodeIndexA = new NodeGraph.NodeIndex(a), nodeIndexB = new NodeGraph.NodeIndex(b),
                        distanceScore = len, hullMask = mask, jumpHullMask = 0, gateIndex = 0, maxSlope = slope });
                    adj[b].Add(new NodeGraph.Link { nodeIndexA = new NodeGraph.NodeIndex(b), nodeIndexB = new NodeGraph.NodeIndex(a),
                        distanceScore = len, hullMask = mask, jumpHullMask = 0, gateIndex = 0, maxSlope = slope });
                }
            return adj;
        }
        /// <summary>
        /// Counts groups joined by hull-0 links using breadth-first search. A node with no hull-0
        /// link counts as its own group.
        /// </summary>
        private static int CountComponents(List<NodeGraph.Link>[] adj)
        {
            var seen = new bool[adj.Length]; int count = 0;
            for (int start = 0; start < adj.Length; start++)
            {
                if (seen[start]) continue;
                count++; var q = new Queue<int>(); q.Enqueue(start); seen[start] = true;
                while (q.Count > 0) foreach (var l in adj[q.Dequeue()])
                {
                    int i = l.nodeIndexB.nodeIndex;
                    if (seen[i] || (l.hullMask & 1) == 0) continue;
                    seen[i] = true; q.Enqueue(i);
                }
            }
            return count;
        }
        private static NodeGraph Graph(List<Vector3> ps, List<NodeGraph.Link>[] adj, NodeFlags[] flags, HullMask[] forbidden, string name)
        {
            var graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = name;
            var nodes = new NodeGraph.Node[ps.Count]; var links = new List<NodeGraph.Link>();
            var visible = new SerializableBitArray[ps.Count];
            for (int i = 0; i < ps.Count; i++) visible[i] = new SerializableBitArray(ps.Count);
            // Runs one linecast per pair at 1 unit above the nodes and writes the result both
            // ways. Each node always sees itself.
            for (int a = 0; a < ps.Count; a++)for (int b = a; b < ps.Count; b++){bool blocked=a!=b && Physics.Linecast(ps[a]+Vector3.up,ps[b]+Vector3.up,World,QueryTriggerInteraction.Ignore);visible[a][b]=!blocked;visible[b][a]=!blocked;} 
            for (int i = 0; i < ps.Count; i++)
            {
                // Each node's links sit together in the flat array, starting at the current count,
                // so nodes must be added in index order.
                nodes[i] = new NodeGraph.Node {
                    position = ps[i], linkListIndex = new NodeGraph.LinkListIndex { index = links.Count, size = (uint)adj[i].Count },
                    forbiddenHulls = forbidden[i], lineOfSightMask=visible[i], flags = flags[i], gateIndex = 0 };
                links.AddRange(adj[i]);
            }
            // Awake is invoked only after both the node and link arrays are in place.
            Assets.Set(graph, "nodes", nodes); Assets.Set(graph, "links", links.ToArray()); Assets.Call(graph, "Awake");
            return graph;
        }
    }
}
