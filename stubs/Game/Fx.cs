// Stand-in for the game (its Assembly-CSharp): sound and screen effects, plain (nothing is played or drawn; the last values are kept).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class AudioManager
{
    // The sounds played, newest last, as "name volume".
    public static readonly List<string> Played = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PlaySound(string sound, Vector3 position, float volume, float pitch, float spatialBlend,
        float minDistance, float maxDistance, Transform parent, bool loop)
    {
        Record(sound, volume);
    }

    internal static void Record(string sound, float volume)
    {
        Played.Add(sound + " " + volume.ToString("0.##"));
        if (Played.Count > 20) Played.RemoveAt(0);
    }
}

// An object's own sounds (the player's eating, injecting ...).
public partial class UT_AudioClipHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySound(string sound, float volume) { AudioManager.Record(sound, volume); }
}

// The camera's CRT filter; ProcessEffect hands its values to the screen each frame.
public partial class BaseCRTEffect : MonoBehaviour
{
    public float blurSize = 0.02f;
    public float blurStrength = 1f;
    public float shownBlurSize;
    public float shownBlurStrength;

    void LateUpdate() { ProcessEffect(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessEffect()
    {
        shownBlurSize = blurSize;
        shownBlurStrength = blurStrength;
    }
}

public static partial class FXManager
{
    public class FXData
    {
        public float screenRadialBlur;
    }

    public static FXData fxData = new FXData();
    public static float shownRadialBlur;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FXRender() { shownRadialBlur = fxData.screenRadialBlur; }
}
