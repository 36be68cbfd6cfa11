// The start: plays BepInEx's and the game's part for the Seraphic Ascent plug-in, on the stand-ins in stubs/.
// BepInEx creates the plug-in on a lasting GameObject; the game boots, then takes console lines from standard input.
using System;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        Start();
        string line;
        while (!EngineLoop.quitRequested && (line = Console.ReadLine()) != null) Enter(line);
        // After input stops, running coroutines such as a test sequence still get up to 600
        // seconds of frames.
        EngineLoop.RunFor(600f);
    }

    public static void Start()
    {
        var loader = new GameObject("BepInEx_Manager");
        // Marks the loader as lasting, so the plug-in survives the game's scene loads as it does
        // under BepInEx.
        UnityEngine.Object.DontDestroyOnLoad(loader);
        // AddComponent runs the plug-in's Awake at once, so its content provider and onLoad
        // handlers are subscribed before Boot below.
        loader.AddComponent<SeraphicAscent.Plugin>();
        RoR2.RoR2Application.Boot();
        EngineLoop.RunFor(1f);
    }

    // A console line, or `logbook`, then a few seconds of frames.
    public static void Enter(string line)
    {
        if (line.Trim() == "logbook") ShowLogbook();
        else if (line.Trim().Length > 0) RoR2.Console.instance.SubmitCmd(null, line);
        EngineLoop.RunFor(5f);
    }

    // As the game's logbook page: the stage entry's diorama, instantiated, shown and closed again.
    static void ShowLogbook()
    {
        var entry = UnityEngine.Object.Instantiate(RoR2.SceneCatalog.FindSceneDef("seraphicascent").dioramaPrefab);
        entry.SetActive(true);
        // Takes the first StageWorld found under the entry as the miniature; its x scale is
        // reported as the diorama scale.
        var miniature = entry.GetComponentsInChildren<SeraphicAscent.StageWorld>()[0].transform;
        Console.WriteLine("Logbook " + entry.name + ": " + entry.GetComponentsInChildren<MeshFilter>().Length + " meshes, " +
            entry.GetComponentsInChildren<Light>().Length + " lights, " + entry.GetComponentsInChildren<Collider>().Length +
            " colliders, scale " + miniature.localScale.x);
        UnityEngine.Object.Destroy(entry);
    }
}
