// Stand-in for the game (its Assembly-CSharp): radios and their stations, plain (nothing is heard; what plays is recorded).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ENV_RadioStation : ScriptableObject
{
    // The stations loaded with the game's assets.
    public static List<ENV_RadioStation> GetLocalRadioStations() { return new List<ENV_RadioStation>(Resources.FindObjectsOfTypeAll<ENV_RadioStation>()); }
}

// A radio in a level plays its station from the start.
public partial class ENV_Radio : MonoBehaviour
{
    public bool useRadioStation = true;
    public ENV_RadioStation radioStation;

    void Start() { if (useRadioStation) SetStation(radioStation); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStation(ENV_RadioStation station)
    {
        radioStation = station;
        AudioManager.PlaySound("radio:" + (station == null ? "static" : station.name), transform.position, 1f, 1f, 1f, 1f, 20f, transform, true);
    }
}

public static partial class CL_AssetManager
{
    // A radio in a level, on its own station; the catalogue's other stations are loaded beside it.
    static void Radio(GameObject level, Vector3 local, string station, params string[] others)
    {
        foreach (string name in others) ScriptableObject.CreateInstance<ENV_RadioStation>().name = name;
        ENV_RadioStation s = ScriptableObject.CreateInstance<ENV_RadioStation>();
        s.name = station;
        Child(level, "Radio", local).AddComponent<ENV_Radio>().radioStation = s;
    }
}
