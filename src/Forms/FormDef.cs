using System;
using RoR2;
using UnityEngine;

namespace SurvivorFramework.Forms;

// One swappable playstyle.
public class FormDef
{
    public string id;
    public string displayName;
    /// <summary>
    /// A null buff means the form can never be detected as active.
    /// </summary>
    public BuffDef buff;              // marks the form as active
    public Color color = Color.white;
    public Func<float> drainPerSecond = () => 0f;

    /// <summary>
    /// Bonuses are read on every stat recalculation and added into the stat coefficient adds.
    /// </summary>
    public Func<float> damage = () => 0f;
    public Func<float> speed = () => 0f;
    public Func<float> attackSpeed = () => 0f;
    public Func<float> armor = () => 0f;
    public Func<float> regen = () => 0f;

    // Health costs as fractions of max HP: per second while active, and once on opening.
    public Func<float> healthDrainPerSecond = () => 0f;
    public Func<float> healthOpenCost = () => 0f;
    /// <summary>
    /// When false, costs stop at 1 HP and the form closes instead.
    /// </summary>
    public bool healthCostCanKill;    // health costs may kill the character
}
