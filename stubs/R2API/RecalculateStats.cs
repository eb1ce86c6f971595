// Stand-in for R2API's RecalculateStatsAPI: mods add to the stat coefficients of a body each time
// CharacterBody.RecalculateStats runs, and the body applies the summed args to its base stats.
using System;
using RoR2;

namespace R2API
{
    public static class RecalculateStatsAPI
    {
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public class StatHookEventArgs : EventArgs
        {
            public float damageMultAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd, attackSpeedMultAdd, armorAdd, baseRegenAdd;
        }

        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Raise(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }
}
