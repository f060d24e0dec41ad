// Stand-in for the game's Assembly-CSharp.dll: the two methods that the mod patches. They only log
// what happens in the game, and are never inlined, so Harmony can patch them.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SirenHeadHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void jumpscare_player() { Debug.Log("[game] " + name + " jumpscares the player"); }
}

public class InteractableHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void interact() { Debug.Log("[game] " + name + " is used"); }
}
