// Stand-in for R2API's language and stage modules: tokens are kept, stage registrations are recorded (applying
// them to the game's progression is not rebuilt), and the bazaar seer material shows the given texture.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class LanguageAPI
    {
        public static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { tokens[key] = value; }
    }

    public static class StageRegistration
    {
        static readonly BepInEx.Logging.ManualLogSource log = new BepInEx.Logging.ManualLogSource("R2API.Stages");
        public static readonly List<(SceneDef sceneDef, float weight)> registeredSceneDefs = new List<(SceneDef, float)>();

        public static void RegisterSceneDefToNormalProgression(SceneDef sceneDef, float weight)
        {
            registeredSceneDefs.Add((sceneDef, weight));
            log.LogInfo("Registered " + sceneDef.cachedName + " to the normal stage progression with weight " + weight);
        }

        public static Material MakeBazaarSeerMaterial(Texture2D texture)
        {
            var shader = (Shader)Activator.CreateInstance(typeof(Shader), true);
            shader.name = "Bazaar Seer";
            return new Material(shader) { name = "matBazaarSeer", mainTexture = texture };
        }
    }
}
