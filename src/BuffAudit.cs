/*
 * Logs the buff containers the player holds: first their count, then one line per container
 * listing its buffs as id=amount, for example "Buff: injector [addSpeed=0.25]." A null container
 * is skipped but still counted in the first line. The "0.###" format keeps up to three decimals
 * and drops trailing zeros.
 */
using System.Text;

namespace BrisaVio
{
    // Logs the buffs the player holds (F9 and a few seconds into a run).
    internal static class BuffAudit
    {
        internal static void LogRunBuffs(ENT_Player player)
        {
            if (player == null)
            {
                WKLog.Info("Buffs: no player.");
                return;
            }
            WKLog.Info("Buffs: player holds " + player.buffs.Count + ".");
            foreach (BuffContainer c in player.buffs)
            {
                if (c == null) continue;
                StringBuilder keys = new StringBuilder();
                foreach (BuffContainer.Buff b in c.buffs)
                {
                    if (keys.Length > 0) keys.Append(", ");
                    keys.Append(b.id).Append('=').Append(b.amount.ToString("0.###"));
                }
                WKLog.Info("Buff: " + c.id + " [" + keys + "].");
            }
        }
    }
}
