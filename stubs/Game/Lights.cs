// Stand-in for the game (its Assembly-CSharp): how bright it is where the player stands, from the lights in the scene, plain.
using UnityEngine;

public static partial class GameHost
{
    // Each enabled light adds its intensity, fading to nothing at its range.
    public static float LightAt(Vector3 position)
    {
        float sum = 0f;
        foreach (Light l in Object.FindObjectsOfType<Light>())
        {
            if (!l.enabled || l.range <= 0f) continue;
            sum += l.intensity * Mathf.Max(0f, 1f - Vector3.Distance(l.transform.position, position) / l.range);
        }
        return sum;
    }
}
