/*
 * Runs the example host through TestHost.RunExample with -seraph-test and -nographics, then checks
 * its console output, its exit code and the files it leaves in the run's folder. The first two
 * runs do the geometry check: once on the shipped layout, and once on a copy with the second entry
 * of floorQuads removed, which must fail with a navigation error and write disconnected-nodes.csv.
 * The third run adds -seraph-gameplay and expects the encounter to finish with exit code 0.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SeraphicAscent.Tests
{
    public class CheckModeTests
    {
        [Fact]
        public void TheGeometryCheckWritesASuccessfulValidationAndQuits()
        {
            var (output, exit, folder) = TestHost.RunExample("", null, null, "-seraph-test", "-nographics");
            Assert.Equal(0, exit);
            Assert.Contains("SERAPH TEST completed geometry load", output);
            Assert.True((bool)JObject.Parse(File.ReadAllText(Path.Combine(folder, "physical-validation.json")))["success"]);
            Assert.True(File.Exists(Path.Combine(folder, "ground-nodes.csv")));
        }

        [Fact]
        public void TheGeometryCheckReportsNodesCutOffFromTheArrival()
        {
            var layout = JObject.Parse(File.ReadAllText(Path.Combine(TestHost.Shipped, "layout.json")));
            ((JArray)layout["floorQuads"])[1].Remove();
            var (output, _, folder) = TestHost.RunExample("", null, layout.ToString(), "-seraph-test", "-nographics");
            Assert.Contains("Seraphic Ascent construction failed: System.Exception: Navigation disconnected from arrival", output);
            Assert.True(File.Exists(Path.Combine(folder, "disconnected-nodes.csv")));
        }

        [Fact]
        public void TheGameplayCheckRunsToTheEndOfTheEncounter()
        {
            var (output, exit, _) = TestHost.RunExample("", null, null, "-seraph-test", "-seraph-gameplay", "-nographics");
            Assert.Equal(0, exit);
            Assert.Contains("SERAPH TEST encounter complete", output);
        }
    }
}
