/*
 * Checks Assets.Set, which writes a value into a field found by name: the SceneCollection field
 * "_sceneEntries" is written and read back through sceneEntries, and asking for a field the type
 * lacks throws MissingFieldException naming both the type and the field.
 */
using System;
using RoR2;
using Xunit;

namespace SeraphicAscent.Tests
{
    public class AssetsTests
    {
        [Fact]
        public void SetWritesAPrivateFieldByNameAndNamesTheMissingOne()
        {
            var group = UnityEngine.ScriptableObject.CreateInstance<SceneCollection>();
            var entries = new[] { new SceneCollection.SceneEntry { weight = 2f } };
            Assets.Set(group, "_sceneEntries", entries);
            Assert.Equal(entries, group.sceneEntries);
            var missing = Assert.Throws<MissingFieldException>(() => Assets.Set(group, "entries", entries));
            Assert.Contains("SceneCollection", missing.Message);
            Assert.Contains("entries", missing.Message);
        }
    }
}
