using System.Collections.Generic;
using UnityEngine;

namespace SurvivorFramework.Mastery;

// Master-owned mastery data. Lives on the CharacterMaster so it survives
// the body being destroyed. MasteryTracker rebinds to it when the body respawns.
public class MasteryStore : MonoBehaviour
{
    public class FormProgress
    {
        /// <summary>
        /// Levels start at 1; RecalcTotal sums them.
        /// </summary>
        public int level = 1;
        public float xp;
    }

    // form id -> progress.
    public readonly Dictionary<int, FormProgress> forms = new();
    public int activeForm;

    /// <summary>
    /// Not saved by Unity serialization; holds the last tracker that bound.
    /// </summary>
    [System.NonSerialized] public MasteryTracker owner;
}
