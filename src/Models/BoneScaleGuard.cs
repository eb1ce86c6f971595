/*
 * Keeps skeletal bone scales near their starting values. Awake records the rest scale of each
 * distinct bone under every child skinned mesh renderer, inactive ones included, and LateUpdate
 * snaps back any bone with an axis outside the Min–Max ratio.
 */
using UnityEngine;

namespace SurvivorFramework.Models;

public class BoneScaleGuard : MonoBehaviour
{
    public float Max = 3f;
    public float Min = 0.3f;

    private Transform[] bones;
    private Vector3[] rest;

    private void Awake()
    {
        var set = new System.Collections.Generic.HashSet<Transform>();
        foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            foreach (var b in smr.bones)
            {
                if (b) set.Add(b);
            }
        }
        bones = new Transform[set.Count];
        set.CopyTo(bones);
        rest = new Vector3[bones.Length];
        for (var i = 0; i < bones.Length; i++) rest[i] = bones[i].localScale;
    }

    private bool Bad(float v, float r)
    {
        // An axis whose rest scale is near zero uses a ratio of 1 and never resets; with Max at 3,
        // a rest of 1 scaled to 3.5 does reset.
        var ratio = Mathf.Abs(r) > 0.0001f ? v / r : 1f;
        return ratio > Max || ratio < Min;
    }

    private void LateUpdate()
    {
        for (var i = 0; i < bones.Length; i++)
        {
            var b = bones[i];
            if (!b) continue;
            var s = b.localScale;
            var r = rest[i];
            if (Bad(s.x, r.x) || Bad(s.y, r.y) || Bad(s.z, r.z))
                b.localScale = r;
        }
    }
}
