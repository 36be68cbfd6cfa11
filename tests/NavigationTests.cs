/*
 * Builds tiny layouts of flat quads and grids of nodes, runs StageWorld's private Collision step,
 * and then Navigation.BuildGround on the result. The tests check which nodes survive, how a jump
 * connection joins two floors, when cut-off nodes become an error, and which nodes get
 * TeleporterOK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Navigation;
using UnityEngine;
using Xunit;

namespace SeraphicAscent.Tests
{
    // Navigation.BuildGround on the floors and walls that StageWorld's collision code makes from small layouts (floors at y 100).
    public class NavigationTests
    {
        /// <summary>
        /// Four corners as x, y, z triples at height 100, in the order (x0,z0), (x1,z0), (x1,z1),
        /// (x0,z1).
        /// </summary>
        static Point Quad(float x0, float z0, float x1, float z1) => new Point { p = new[] { x0, 100, z0, x1, 100, z0, x1, 100, z1, x0, 100, z1 } };
        /// <summary>
        /// Nodes start at 100.18, just above the floor; kept nodes come back at 100.13.
        /// </summary>
        static Point Node(float x, float z) => new Point { p = new[] { x, 100.18f, z } };
        static Point[] Grid(float x0, float x1, float z0, float z1)
        {
            var nodes = new List<Point>();
            // Uses a 2.5 step that includes both ends. For example, Grid(-8, -3, -2.5, 2.5) gives
            // x values -8, -5.5 and -3 by z values -2.5, 0 and 2.5, which is nine nodes.
            for (float x = x0; x <= x1; x += 2.5f) for (float z = z0; z <= z1; z += 2.5f) nodes.Add(Node(x, z));
            return nodes.ToArray();
        }
        /// <summary>
        /// Spawn is taken from the first node, so the first grid passed in is the arrival side in
        /// the tests below.
        /// </summary>
        static Layout Stage(Point[] floors, IEnumerable<Point> nodes) => new Layout { floorQuads = floors, nodes = nodes.ToArray(),
            spawn = nodes.First().p, teleporters = new Point[0], trees = new Point[0], colliders = new Solid[0] };

        /// <summary>
        /// Collision runs first so the floors and walls exist as colliders when BuildGround checks
        /// the nodes.
        /// </summary>
        static NodeGraph Build(Layout layout, out List<Vector3> positions, out int components)
        {
            TestHost.Reset();
            var world = new GameObject("Stage").AddComponent<StageWorld>();
            world.layout = layout;
            typeof(StageWorld).GetMethod("Collision", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(world, null);
            return Navigation.BuildGround(layout, out positions, out _, out components);
        }

        [Fact]
        public void ANodeWithFloorBeneathIsKeptAndOneWithoutIsDropped()
        {
            Build(Stage(new[] { Quad(-5, -5, 5, 5) }, new[] { Node(0, 0), Node(20, 0) }), out var positions, out _);
            // The node at x 20 lies outside the quad, which spans -5 to 5, and is dropped. The
            // kept node settles at y 100.13.
            Assert.True(Vector3.Distance(Assert.Single(positions), new Vector3(0, 100.13f, 0)) < 1e-3f);
        }

        [Fact]
        public void AJumpConnectionLinksFloorsAcrossAGapAndNeedsNodesAtItsAnchors()
        {
            // Two floors with a three-unit gap between x -1.5 and 1.5.
            var floors = new[] { Quad(-10, -5, -1.5f, 5), Quad(1.5f, -5, 10, 5) };
            var layout = Stage(floors, Grid(-8, -3, -2.5f, 2.5f).Concat(Grid(3, 8, -2.5f, 2.5f)));
            Build(layout, out var positions, out _);
            Assert.Equal(9, positions.Count); // the far floor's nodes are unreachable, and few enough to be left out

            // The anchors sit on grid nodes at x -3 and x 3, one on each floor. With the jump, all
            // 18 nodes are kept and form one component.
            layout.jumpConnections = new[] { new JumpConnection { name = "Leap", a = Node(-3, 0).p, b = Node(3, 0).p } };
            Build(layout, out positions, out int components);
            Assert.Equal(18, positions.Count);
            Assert.Equal(1, components);

            // Moving b to z 30 puts it off both floors, so the build throws an error that names
            // the connection.
            layout.jumpConnections[0].b = Node(3, 30).p;
            Assert.Equal("No safe jump anchors for Leap", Assert.Throws<Exception>(() => Build(layout, out _, out _)).Message);
        }

        [Fact]
        public void MoreThanTwelveNodesCutOffFromTheArrivalThrow()
        {
            var floors = new[] { Quad(-10, -5, 20, 5) };
            // near has x values -7 to 3 by three z values, which is 15 nodes; behindWall has x
            // values 7 to 14.5, which is 12 nodes. The solid centred at x 5 separates the two
            // groups.
            var near = Grid(-7, 3, -2.5f, 2.5f); var behindWall = Grid(7, 14.5f, -2.5f, 2.5f);
            var layout = Stage(floors, near.Concat(behindWall));
            layout.colliders = new[] { new Solid { p = new[] { 5f, 102, 0 }, s = new[] { 1f, 4, 12 } } };
            Build(layout, out var positions, out int components);
            // The twelve nodes cut off behind the wall are dropped without an error, leaving just
            // the near grid in one component.
            Assert.Equal(near.Length, positions.Count);
            Assert.Equal(1, components);

            // One more node behind the wall makes 13 cut off, and that count throws.
            layout.nodes = layout.nodes.Append(Node(17, 0)).ToArray();
            var error = Assert.Throws<Exception>(() => Build(layout, out _, out _));
            Assert.StartsWith("Navigation disconnected from arrival: 13 nodes", error.Message);
        }

        [Fact]
        public void ANodeNearATeleporterIsTeleporterOKOnAWideClearTerraceButNotOnANarrowLedge()
        {
            // A 20 by 20 terrace, and a ledge 3 wide running from z 10 to 40.
            var floors = new[] { Quad(-10, -10, 10, 10), Quad(-1.5f, 10, 1.5f, 40) };
            var ledge = Enumerable.Range(0, 10).Select(i => Node(0, 12.5f + 2.5f * i));
            var layout = Stage(floors, Grid(-7.5f, 7.5f, -7.5f, 7.5f).Concat(ledge));
            // One teleporter stands on the terrace centre and one on the ledge at z 30.
            layout.teleporters = new[] { Node(0, 0), Node(0, 30) };
            var graph = Build(layout, out var positions, out _);
            // Reads the graph's private node array to get at each node's flags.
            var nodes = (NodeGraph.Node[])typeof(NodeGraph).GetField("nodes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(graph);
            // Finds the node at x 0 and the given z by its settled height of 100.13.
            NodeFlags FlagsAt(float z) => nodes.Single(n => Vector3.Distance(n.position, new Vector3(0, 100.13f, z)) < .01f).flags;
            Assert.True(FlagsAt(0).HasFlag(NodeFlags.TeleporterOK));
            Assert.False(FlagsAt(30).HasFlag(NodeFlags.TeleporterOK));
        }
    }
}
