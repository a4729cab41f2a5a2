// Stand-in for the game (its Assembly-CSharp): the player's jump (Move calls it when Space is pressed), plain.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ENT_Player
{
    // Off the ground at the speed that reaches the jump height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (!grounded || dead) return;
        velocity.y = Mathf.Sqrt(2f * EffectiveGravity * EffectiveJump);
        grounded = false;
    }
}
