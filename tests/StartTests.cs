/*
 * Boots the game once for the whole class through BootedGame, then feeds console commands through
 * Host.Enter and captures what they print. Other tests run the example as a separate process to
 * check the plug-in's registration messages and how the config affects the stage progression.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;

namespace SeraphicAscent.Tests
{
    // The game booted once in this process by the example's own host code, as `dotnet run --project example` does.
    public sealed class BootedGame : IDisposable
    {
        /// <summary>
        /// Reset runs before Host.Start, and xUnit creates this fixture once for all StartTests.
        /// </summary>
        public BootedGame() { TestHost.Reset(); Host.Start(); }
        public void Dispose()
        {
            // Destroys each object left in the DontDestroyOnLoad scene so that later test classes
            // start without the booted game. The truthiness check skips objects that are already
            // destroyed.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go && go.scene.name == "DontDestroyOnLoad") UnityEngine.Object.Destroy(go);
        }
    }

    public class StartTests : IClassFixture<BootedGame>
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter around a single command. The finally block restores
        /// the old writer even if Enter throws.
        /// </summary>
        static string Enter(string line)
        {
            var previous = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { Host.Enter(line); } finally { System.Console.SetOut(previous); }
            return output.ToString();
        }

        [Fact]
        public void ThePlugInRegistersAndTheBootedGameOffersItAfterTheFirstStage()
        {
            // With empty input, the example reads end-of-input at once.
            var (output, exit, _) = TestHost.RunExample("");
            Assert.Equal(0, exit);
            int registered = output.IndexOf("[Info   :Seraphic Ascent] Seraphic Ascent registered as an alternate second stage.");
            int ready = output.IndexOf("SERAPH progression: alternate second stage ready; updated exit pools=1");
            // The registration line must be present and come before the ready line. If the ready
            // line is missing, ready is -1 and the range fails.
            Assert.InRange(registered, 0, ready);
            Assert.Contains("[Info   :R2API.Stages] Registered seraphicascent to the normal stage progression with weight 1", output);
        }

        [Fact]
        public void TurningNaturalSelectionOffInTheConfigLeavesTheProgressionAlone()
        {
            // The config text is written to config/local.seraphicascent.cfg in the example's
            // folder.
            var (output, _, _) = TestHost.RunExample("", "[Stage]\nNaturalStageSelection = false\n");
            Assert.Contains("Seraphic Ascent registered as an alternate second stage.", output);
            Assert.DoesNotContain("SERAPH progression", output);
            Assert.DoesNotContain("normal stage progression", output);
        }

        [Fact]
        public void SeraphGoNeedsARunThenBuildsTheStageWithItsNewtAltar()
        {
            // Before pregame_start_run, seraph_go refuses and prints this hint. After it, the
            // stage builds with exactly one component.
            Assert.Contains("Start a run first, then use seraph_go.", Enter("seraph_go"));
            Enter("pregame_start_run");
            Assert.Matches(@"Built Seraphic Ascent: \d+ ground nodes, \d+ links, 1 components\.", Enter("seraph_go"));
            Assert.Equal("seraphicascent", Stage.instance.sceneDef.cachedName);
            var altar = UnityEngine.Object.FindObjectOfType<UnlockableGranter>();
            var shrine = UnityEngine.Object.FindObjectOfType<StageWorld>().layout.shrine;
            // The altar stands exactly on the layout's shrine point and grants Plugin.NewtLog.
            Assert.Equal(new Vector3(shrine[0], shrine[1], shrine[2]), altar.transform.position);
            Assert.Same(Plugin.NewtLog, altar.unlockableDef);
        }

        [Fact]
        public void TheLogbookShowsTheMiniatureWithoutSkylineLightsOrColliders()
        {
            // Requires at least one mesh, no lights, no colliders and a scale of 0.024.
            Assert.Matches(@"Logbook .*: [1-9]\d* meshes, 0 lights, 0 colliders, scale 0\.024", Enter("logbook"));
            // No mesh in any diorama may carry Skyline in its name.
            foreach (var view in UnityEngine.Object.FindObjectsOfType<DioramaView>())
                foreach (var mesh in view.GetComponentsInChildren<MeshFilter>())
                    Assert.DoesNotContain("Skyline", mesh.sharedMesh.name);
        }
    }
}
