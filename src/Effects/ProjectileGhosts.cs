using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using RoR2.Projectile;

namespace SurvivorFramework.Effects
{
    /// <summary>
    /// Gives a VANILLA projectile a new ghost. A projectile's ghost is what it LOOKS like in flight, and every
    /// projectile already flies and hits correctly - so replacing only the ghost reskins its art without touching
    /// its velocity, its hit, or its collision.
    /// </summary>
    /// <remarks>
    /// Vanilla may store the ghost as an Addressables reference (<c>ghostPrefabAddress</c> or
    /// <c>ghostPrefabReference</c>) instead of <c>ghostPrefab</c>. Setting <c>ghostPrefab</c> alone is not enough
    /// while such a reference resolves, so the reference is cleared before the new ghost is assigned.
    /// </remarks>
    public static class ProjectileGhosts
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Looked up by reflection, so a ProjectileController without these fields is simply
        /// skipped.
        /// </summary>
        static readonly string[] Fields = { "ghostPrefabAddress", "ghostPrefabReference" };

        /// <summary>The ghost vanilla uses for this projectile, whatever form it is stored in.</summary>
        public static GameObject Get(ProjectileController pc)
        {
            if (!pc) return null;
            if (pc.ghostPrefab) return pc.ghostPrefab;
            foreach (string f in Fields)
            {
                FieldInfo fi = typeof(ProjectileController).GetField(f, Any);
                AssetReference r = fi != null ? fi.GetValue(pc) as AssetReference : null;
                if (r != null && r.RuntimeKeyIsValid())
                    return Addressables.LoadAssetAsync<GameObject>(r.RuntimeKey).WaitForCompletion();
            }
            return null;
        }

        /// <summary>Replaces the projectile's ghost with the named one, leaving its behaviour untouched.</summary>
        public static void Set(ProjectileController pc, GameObject ghost)
        {
            if (!pc) return;
            // Clear the reference FIRST, or Start re-resolves to the original and the swap is lost.
            foreach (string f in Fields)
            {
                FieldInfo fi = typeof(ProjectileController).GetField(f, Any);
                // An empty AssetReference replaces the old one; the code doesn't set the field to
                // null.
                if (fi != null) fi.SetValue(pc, new AssetReferenceT<GameObject>(""));
            }
            // Assigned after the references are cleared, so the new ghost is what remains set.
            pc.ghostPrefab = ghost;
        }
    }
}
