/*
 * Checks the engine-facing behaviour of StageWorld, plus the asset lookup it relies on. Each world
 * is built on a fresh scene from the shipped layout.json. The test calls only the private set-up
 * step it is checking, by reflection, then steps EngineLoop frames and reads back lights, quality
 * settings and camera values. The asset test checks that Assets.Load resolves an address by its
 * file name and names a missing one.
 */
using System;
using System.Reflection;
using RoR2;
using UnityEngine;
using Xunit;

namespace SeraphicAscent.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Reset runs first so Plugin.Folder points at the shipped files before layout.json is read
        /// from it. The world gets only a layout, and each test then invokes the single private
        /// step it exercises.
        /// </summary>
        static StageWorld World()
        {
            TestHost.Reset();
            var world = new GameObject("Seraphic Ascent | district").AddComponent<StageWorld>();
            world.layout = Newtonsoft.Json.JsonConvert.DeserializeObject<Layout>(System.IO.File.ReadAllText(System.IO.Path.Combine(Plugin.Folder, "layout.json")));
            return world;
        }

        /// <summary>
        /// Invokes a parameterless non-public instance method by name. If the method is renamed,
        /// GetMethod returns null and the call fails with a NullReferenceException rather than an
        /// assertion.
        /// </summary>
        static void Call(StageWorld world, string method) =>
            typeof(StageWorld).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(world, null);

        [Fact]
        public void AssetsLoadFindsAnAddressByItsFileNameAndNamesAMissingOne()
        {
            TestHost.Reset();
            var swamp = Assets.Load<SceneDef>("RoR2/Base/foggyswamp/foggyswamp.asset");
            Assert.Equal("foggyswamp", swamp.cachedName);
            // The second address shares only the file name with the first, yet Load returns the
            // very same object, so a lookup can match on file name alone.
            Assert.Same(swamp, Assets.Load<SceneDef>("RoR2/Old/foggyswamp.asset"));
            var missing = Assert.Throws<Exception>(() => Assets.Load<SceneDef>("RoR2/Base/nowhere/nowhere.asset"));
            Assert.Equal("Missing native asset RoR2/Base/nowhere/nowhere.asset", missing.Message);
        }

        [Fact]
        public void TheStormStrikesItsFirstLightningAboutSixSecondsInAndTheFlashFades()
        {
            var world = World();
            Call(world, "StormWeather");
            // The first Light under the world is taken to be the lightning flash, so this depends
            // on StormWeather creating it first.
            var flash = world.GetComponentsInChildren<Light>()[0];
            float start = Time.unscaledTime, struck = -1f, peak = 0f;
            // Steps frames for eight unscaled seconds, and struck records the first time the
            // intensity rises above zero. On every frame more than one second after that, the
            // intensity must read exactly zero, so each flash has to fade within a second.
            while (Time.unscaledTime < start + 8f)
            {
                EngineLoop.Frame();
                if (struck < 0 && flash.intensity > 0) struck = Time.unscaledTime - start;
                peak = Mathf.Max(peak, flash.intensity);
                if (struck > 0 && Time.unscaledTime - start > struck + 1f) Assert.Equal(0f, flash.intensity);
            }
            // The first strike must land between 6.2 and 6.4 seconds, and the flash must peak
            // above 1.5.
            Assert.InRange(struck, 6.2f, 6.4f);
            Assert.True(peak > 1.5f);
        }

        [Fact]
        public void TheRadiancePulsesWithTimeUnlessACapturePhaseHoldsIt()
        {
            var world = World();
            Call(world, "CelestialRadiance");
            var living = world.GetComponentsInChildren<Light>()[0];
            EngineLoop.Frame();
            // The expected value is 2.15 × (0.96 + 0.08 × sin(0.38 t)), so the living light swings
            // between 1.892 and 2.236, compared to four decimals.
            Assert.Equal(2.15f * (.96f + .08f * Mathf.Sin(Time.time * .38f)), living.intensity, 4);
            // With the phase held at 12, three seconds of frames must leave the pulse frozen. The
            // value is sin(4.56) ≈ -0.988, giving 2.15 × 0.881 ≈ 1.894.
            world.SetRadianceCapturePhase(12f);
            EngineLoop.RunFor(3f);
            Assert.Equal(2.15f * (.96f + .08f * Mathf.Sin(12f * .38f)), living.intensity, 4);
        }

        [Fact]
        public void DestroyingTheStagePutsBackTheQualityAndCameraSettingsItChanged()
        {
            var world = World();
            var camera = new GameObject("Player camera").AddComponent<Camera>();
            camera.farClipPlane = 500f;
            QualitySettings.shadowDistance = 70f;
            Call(world, "Atmosphere");
            // Ready is set by hand because only Atmosphere has run; the changed values show after
            // the following frame.
            world.Ready = true;
            EngineLoop.Frame();
            Assert.Equal(300f, QualitySettings.shadowDistance);
            Assert.Equal(1800f, camera.farClipPlane);
            // The old values are checked straight after Destroy with no frame between, so the
            // restore must happen during the Destroy call itself.
            UnityEngine.Object.Destroy(world.gameObject);
            Assert.Equal(70f, QualitySettings.shadowDistance);
            Assert.Equal(500f, camera.farClipPlane);
        }
    }
}
