// Stand-in for the BepInEx loader's BepInEx.dll: the plug-in base class and attribute that the mod
// uses. The loader's own part, adding the plug-in to a GameObject, is played by the host example.
using System;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { } }
}
