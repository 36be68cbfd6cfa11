/*
 * Builds the shipped stage through StageWorld.Create from a copy of the stage files. It checks a
 * single connected component, ground nodes near every teleporter and landmark, and a successful
 * physical-validation.json. It also checks that broken geometry and a deleted art bundle each
 * throw a named exception.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SeraphicAscent.Tests
{
    public class StageTests
    {
        static Vector3 V(float[] p) => new Vector3(p[0], p[1], p[2]);

        [Fact]
        public void TheShippedStageBuildsConnectedWithNodesAtEveryDestinationAndPassesValidation()
        {
            // Each test works on its own copied folder, so writing or deleting files never touches
            // the shipped ones.
            var folder = TestHost.StageFolder();
            StageWorld.Create(SceneManager.GetActiveScene());
            var world = UnityEngine.Object.FindObjectOfType<StageWorld>();
            Assert.True(world.Ready);
            Assert.Equal(1, world.components);
            foreach (var teleporter in world.layout.teleporters)
                Assert.Contains(world.groundPositions, g => Vector3.Distance(g, V(teleporter.p)) < 4.5f);
            foreach (var landmark in world.layout.landmarks)
                Assert.Contains(world.groundPositions, g => Vector3.Distance(g, V(landmark.p)) < 7f);
            world.WriteValidation();
            // The report is read from the copied folder, which is where Plugin.Folder points.
            var report = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(folder, "physical-validation.json")));
            Assert.True((bool)report["success"]);
        }

        [Fact]
        public void BadGeometryAndAMissingArtBundleAreNamed()
        {
            var folder = TestHost.StageFolder();
            // Overwrites the geometry file with text it cannot accept.
            File.WriteAllText(Path.Combine(folder, "seraph.meshbin"), "OBJ1 not a stage");
            Assert.Equal("Invalid city geometry", Assert.Throws<Exception>(() => StageWorld.Create(SceneManager.GetActiveScene())).Message);

            folder = TestHost.StageFolder();
            File.Delete(Path.Combine(folder, "seraphicascent.art"));
            // Clears the static art field so that a bundle held from an earlier Create in this
            // process cannot hide the deleted file.
            typeof(StageArt).GetField("art", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, null);
            Assert.Equal("Original art bundle missing", Assert.Throws<Exception>(() => StageWorld.Create(SceneManager.GetActiveScene())).Message);
        }
    }
}
