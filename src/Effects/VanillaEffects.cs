using System.Linq;
using UnityEngine;
using RoR2;

namespace SurvivorFramework.Effects
{
    /// <summary>
    /// Placeholder effects made from VANILLA particle prefabs, for the kits that have no art
    /// yet. The first path in the list that exists wins, so nothing is a custom asset the
    /// game could lose.
    /// </summary>
    public static class VanillaEffects
    {
        /// <summary>First path in the list that resolves to a prefab, else null.</summary>
        public static GameObject Find(string label, params string[] paths)
        {
            foreach (string p in paths)
            {
                GameObject go = null;
                // LegacyResourcesAPI.Load can THROW, rather than return null, for a path
                // that is not there. The whole point of this list is to be TOLERANT, so a
                // failing path is simply skipped.
                try { go = LegacyResourcesAPI.Load<GameObject>(p); } catch { }
                // Logs which fallback path won, so a missing first choice shows up in the log.
                if (go) { Debug.Log("[SurvivorFramework] " + label + ": using " + p); return go; }
            }
            Debug.LogWarning("[SurvivorFramework] " + label + ": no placeholder effect found");
            return null;
        }

        /// <summary>Plays a copy at a position, scaled.</summary>
        public static void Spawn(GameObject effect, Vector3 position, float scale, bool transmit)
        {
            if (!effect) return;
            // Scale is passed through EffectData; transmit is forwarded unchanged to
            // EffectManager.
            EffectManager.SpawnEffect(effect, new EffectData { origin = position, scale = scale }, transmit);
        }
    }
}
