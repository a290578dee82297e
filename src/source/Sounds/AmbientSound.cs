using UnityEngine;
using System;
using FMODUnity;

// Sounds allocated in the Audio Manager used in a scene which can be played at any point.
// Users drag corresponding event from FMOD into the corresponding field for a sound.

[Serializable]
public abstract class Sound
{
    // Uses an EventReference instead of a string, which is safer when selecting sounds in the editor.
	[field: SerializeField] public EventReference soundReference { get; private set; }
}

/// <summary>
/// FindSound matches type against the requested index; only the first entry with a given type is
/// ever played.
/// </summary>
[Serializable]
public class SFX : Sound
{
	[field: SerializeField] public Enums.SFXType type { get; private set; }
}

[Serializable]
public class OST : Sound
{
	[field: SerializeField] public Enums.OSTType type { get; private set; }
}

[Serializable]
public class Ambience : Sound
{
	[field: SerializeField] public Enums.AmbienceType type { get; private set; }
}
