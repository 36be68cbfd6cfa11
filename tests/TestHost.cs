// Shared set-up for the tests: a fresh scene for the plug-in's parts, a folder of stage files, and the example run as a process.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeraphicAscent.Tests
{
    static class TestHost
    {
        /// <summary>
        /// The stage files ship next to the plug-in assembly.
        /// </summary>
        public static readonly string Shipped = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        // An empty scene, and the plug-in's statics as Plugin.Awake leaves them.
        public static void Reset()
        {
            SceneManager.LoadScene("test");
            // The log source is created only when missing, so repeated resets keep a single one.
            if (Plugin.Log == null) Plugin.Log = new BepInEx.Logging.ManualLogSource("Seraphic Ascent");
            Plugin.Folder = Shipped;
        }

        // A copy of the shipped stage files in a folder of its own, the layout replaced when one is given.
        public static string StageFolder(string layoutJson = null)
        {
            // A unique temp folder per call keeps runs from sharing files.
            var folder = Directory.CreateTempSubdirectory("seraph-").FullName;
            foreach (var file in Directory.GetFiles(Shipped)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            if (layoutJson != null) File.WriteAllText(Path.Combine(folder, "layout.json"), layoutJson);
            Reset();
            // Reset points Folder at the shipped files, so the copy has to be set after it.
            Plugin.Folder = folder;
            return folder;
        }

        // The example in a copy of the build output: what it prints and its exit code.
        public static (string output, int exit, string folder) RunExample(string input, string config = null, string layoutJson = null, params string[] args)
        {
            var folder = StageFolder(layoutJson);
            if (config != null) { Directory.CreateDirectory(Path.Combine(folder, "config")); File.WriteAllText(Path.Combine(folder, "config", "local.seraphicascent.cfg"), config); }
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = folder };
            start.ArgumentList.Add(Path.Combine(folder, "example.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            // Closing stdin after writing lets the example see the end of its input.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Output is read asynchronously before waiting, so a full pipe cannot stall the child
            // until the timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            // 300,000 ms is a five-minute limit on the whole example run.
            Assert.True(process.WaitForExit(300_000), "the example did not end");
            return (output.Result, process.ExitCode, folder);
        }
    }
}
