using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CraftFromStorage;

// Inputs sent to a smelter someone else owns show up in its queue and fuel
// fields only after the owner applies them; until then they are counted here
// so the next scan doesn't send them again.
internal static class SmelterInFlight
{
    // Long enough to outlast the trip to the owner.
    private const float Expiry = 3f;

    private sealed class Channel
    {
        private int m_pending;
        private float m_expires;
        /// <summary>
        /// NaN marks no reading yet, so the first observation settles nothing.
        /// </summary>
        private float m_lastSeen = float.NaN;

        // The field as it will read once what's on its way has landed.
        public float Effective(float observed)
        {
            Catch(observed);
            return observed + m_pending;
        }

        // One input sent towards the smelter.
        public void Sent(float observed)
        {
            Catch(observed);
            m_pending++;
            m_expires = Time.time + Expiry;
        }

        // A rise in the field settles that many of the pending inputs.
        private void Catch(float observed)
        {
            if (!float.IsNaN(m_lastSeen))
            {
                // A rise of at least half a unit counts as landed inputs; the queue size and fuel
                // move in whole steps, so 2 becomes two settled inputs.
                float dropped = observed - m_lastSeen;
                if (dropped >= 0.5f)
                {
                    // Clamped at zero: rises from other sources, such as another player adding,
                    // can exceed what we sent.
                    m_pending = Mathf.Max(0, m_pending - Mathf.RoundToInt(dropped));
                }
            }

            // Changes are measured against the previous reading, so a drop from smelting never
            // settles anything.
            m_lastSeen = observed;

            // Not landed in time: the owner refused them or never got them.
            if (m_pending > 0 && Time.time > m_expires)
            {
                m_pending = 0;
            }
        }
    }

    /// <summary>
    /// Keyed by the Unity object; destroyed smelters stay as keys until Prune removes them.
    /// </summary>
    private static readonly Dictionary<Smelter, (Channel ore, Channel fuel)> s_channels = new();

    private static (Channel ore, Channel fuel) For(Smelter smelter)
    {
        if (!s_channels.TryGetValue(smelter, out (Channel ore, Channel fuel) value))
        {
            s_channels[smelter] = value = (new Channel(), new Channel());
        }

        return value;
    }

    /// <summary>
    /// Reading also feeds the channel, so each call settles pending inputs against the current
    /// field.
    /// </summary>
    public static int Queue(Smelter smelter) => Mathf.RoundToInt(For(smelter).ore.Effective(smelter.GetQueueSize()));
    public static float Fuel(Smelter smelter) => For(smelter).fuel.Effective(smelter.GetFuel());

    // Only while we don't own the smelter: as owner the field changes at once.
    public static void OreSent(Smelter smelter)
    {
        if (!smelter.m_nview.IsOwner())
        {
            For(smelter).ore.Sent(smelter.GetQueueSize());
        }
    }

    public static void FuelSent(Smelter smelter)
    {
        if (!smelter.m_nview.IsOwner())
        {
            For(smelter).fuel.Sent(smelter.GetFuel());
        }
    }

    public static void Prune()
    {
        // Unity's bool operator is false for destroyed objects; the ToList copy lets keys be
        // removed while iterating.
        foreach (Smelter smelter in s_channels.Keys.Where(s => !s).ToList())
        {
            s_channels.Remove(smelter);
        }
    }
}
