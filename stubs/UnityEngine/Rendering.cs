// Stand-in for the Unity engine's rendering settings enum that the self-test sets.
namespace UnityEngine.Rendering;

public enum AmbientMode { Flat = 3 }
