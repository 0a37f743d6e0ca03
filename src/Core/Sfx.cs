namespace ALLELIN.Core;

/// <summary>
/// Kept only for call-site compatibility. New UI has no sound.
/// <see cref="Enabled"/> is off so nothing plays or loads.
/// </summary>
public static class Sfx
{
    /// <summary>
    /// Always false, so callers that check it never reach Play.
    /// </summary>
    public static bool Enabled => false;

    /// <summary>
    /// Intentionally empty; calls remain valid and do nothing.
    /// </summary>
    public static void Play(string name)
    {
    }
}
