// Stand-in for the game's held items (global namespace): a shovel and a knife that a player holds.
// Their hit methods, which the mod patches, do nothing of their own here.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;

public class GrabbableObject : NetworkBehaviour
{
    public PlayerControllerB playerHeldBy;
}

public class Shovel : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitShovel(bool cancel = false)
    {
    }
}

public class KnifeItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitKnife(bool cancel = false)
    {
    }
}
