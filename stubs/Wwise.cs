// Stand-in for the Wwise sound engine's C# binding: there is no audio here, so the engine is never initialized.
public static class AkSoundEngine
{
    public static bool IsInitialized() => false;
}
