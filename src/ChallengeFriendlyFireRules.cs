/*
 * Scales damage from a pierced shot by pierceScaling, indexed by the count of health holders hit
 * minus one and held at the last entry.
 */
namespace EtgMultiplayer
{
  internal static class ChallengeFriendlyFireRules
  {
    internal static float PlayerHitDamage(float modifiedDamage,bool hasPierced,int healthHaversHit,float[] pierceScaling)
    {
      if (!hasPierced || healthHaversHit<=0) return modifiedDamage;
      // With 5 hits and 3 entries, index 4 is clamped to 2.
      int index=healthHaversHit-1; if (index>=pierceScaling.Length) index=pierceScaling.Length-1;
      return modifiedDamage*pierceScaling[index];
    }
  }
}
