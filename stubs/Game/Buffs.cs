// Stand-in for the game (its Assembly-CSharp): where the game reads buffs (climbing, time scale, the Mass, bites), plain.
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class BuffContainer
{
    public BuffContainer Copy()
    {
        BuffContainer c = new BuffContainer { id = id, lifetime = lifetime };
        foreach (Buff b in buffs) c.buffs.Add(new Buff { id = b.id, amount = b.amount });
        return c;
    }
}

public partial class Denizen
{
    public BuffContainer biteBuff; // an infection its bite passes on
}

public partial class DEN_DeathFloor
{
    public float EffectiveRiseSpeed { get { return riseSpeed * (1f + GetBuff("massSpeedMult")); } }
}

public partial class ENT_Player
{
    public float climbSpeed = 2.5f;

    // Hand-over-hand climbing speed on a hold.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetClimbSpeed() { return climbSpeed; }

    // slowTime slows the game's time (negative speeds it up); a paused game stays paused.
    void ApplyTimeBuff()
    {
        if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
        Time.timeScale = Mathf.Max(0f, 1f - GetBuff("slowTime"));
    }
}

public static partial class GameHost
{
    static void DescribeMasses(StringBuilder sb)
    {
        foreach (DEN_DeathFloor m in Object.FindObjectsOfType<DEN_DeathFloor>())
        {
            sb.AppendLine("mass: " + m.name + "  speed " + F(m.EffectiveRiseSpeed) + "  buffs: " + m.DescribeBuffs());
        }
    }
}
