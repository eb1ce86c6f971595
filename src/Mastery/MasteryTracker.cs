/*
 * Keeps a level and an XP count per form index, where a form counts as unlocked once it has an
 * entry, and levels the active form from time spent and from kills. On its first FixedUpdate with
 * a master, the tracker swaps its dictionary for the one on the master's MasteryStore, so progress
 * outlives the body. XP is added only on the instance with effective authority over the body. On
 * the server, each death credits the killer's tracker, or the owner's tracker for a minion, and
 * the credit is forwarded to clients when the host lacks authority over that body.
 */
using System;
using System.Collections.Generic;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SurvivorFramework.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Mastery;

// Per-form leveling. Only the base form (0) is unlocked until Unlock is called.
// XP is only added where the body has effective authority; kill credit is
// decided on the host.
[DisallowMultipleComponent]
public class MasteryTracker : MonoBehaviour
{
    public float xpBase = 150f;
    public float xpGrowth = 1.3f;

    public Func<float> xpPerSecond = () => 1f;
    public Func<float> xpPerKill = () => 4f;
    public Func<float> eliteKillMult = () => 2f;
    public Func<float> bossKillMult = () => 10f;

    public event Action<int, int> onLevelUp;
    public event Action<int> onFormUnlocked;

    // Optional curve. When set, replaces xpBase * xpGrowth ^ (level - 1).
    public Func<float> xpBaseProvider;
    public Func<float> xpGrowthProvider;

    /// <summary>
    /// The base form starts unlocked at level 1 until this local dictionary is replaced by the
    /// store's.
    /// </summary>
    private Dictionary<int, MasteryStore.FormProgress> forms = new() { [0] = new MasteryStore.FormProgress() };
    public int activeForm { get; private set; }
    public int totalMastery { get; private set; }

    private CharacterBody body;
    private bool boundToMaster;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        RecalcTotal();
    }

    // The component is destroyed with the body, so progress hangs off
    // MasteryStore on the master instead.
    private void BindToMaster()
    {
        // Retried every FixedUpdate until the body has a master; once bound, the tracker stays
        // bound.
        if (boundToMaster || !body || !body.master) return;
        var store = body.master.GetComponent<MasteryStore>();
        if (!store)
        {
            store = body.master.gameObject.AddComponent<MasteryStore>();
        }
        // Seed from whatever this tracker started with.
        if (store.forms.Count == 0)
            foreach (var kv in forms) store.forms[kv.Key] = kv.Value;
        // From here the dictionary is shared with the store, so later Unlock and AddXp calls write
        // straight into it.
        forms = store.forms;
        activeForm = store.activeForm;
        store.owner = this;
        boundToMaster = true;
        RecalcTotal();
    }

    private bool HasAuthority => body && body.hasEffectiveAuthority;

    public bool IsUnlocked(int form) => forms.ContainsKey(form);
    /// <summary>
    /// Locked forms report level 0.
    /// </summary>
    public int GetLevel(int form) => forms.TryGetValue(form, out var p) ? p.level : 0;
    public float GetXpFraction(int form)
    {
        if (!forms.TryGetValue(form, out var p)) return 0f;
        return p.xp / XpNeeded(p.level);
    }
    public float XpNeeded(int level)
    {
        var b = xpBaseProvider != null ? xpBaseProvider() : xpBase;
        var g = xpGrowthProvider != null ? xpGrowthProvider() : xpGrowth;
        // Example: a base of 150 and growth of 1.3 give 150 at level 1 and 150 × 1.69 = 253.5 at
        // level 3.
        return b * Mathf.Pow(g, level - 1);
    }

    public void Unlock(int form, int startLevel = 1)
    {
        if (forms.ContainsKey(form)) return;
        // A startLevel below 1 is raised to 1.
        forms[form] = new MasteryStore.FormProgress { level = Mathf.Max(1, startLevel) };
        RecalcTotal();
        onFormUnlocked?.Invoke(form);
    }

    public void SetActiveForm(int form)
    {
        if (!forms.ContainsKey(form)) return;
        activeForm = form;
        if (body && body.master)
        {
            var store = body.master.GetComponent<MasteryStore>();
            // Mirrored into the store so a tracker that binds later restores the same active form.
            if (store is not null) store.activeForm = form;
        }
    }

    public void AddXp(float amount)
    {
        if (!HasAuthority || amount <= 0f) return;
        var p = forms[activeForm];
        p.xp += amount;
        // Loops so one large gain can cross several levels and carry the remainder: at level 1
        // with base 150 and growth 1.3, 400 XP spends 150 and then 195, leaving 55 XP at level 3.
        while (p.xp >= XpNeeded(p.level))
        {
            p.xp -= XpNeeded(p.level);
            p.level++;
            RecalcTotal();
            onLevelUp?.Invoke(activeForm, p.level);
        }
    }

    private void RecalcTotal()
    {
        var t = 0;
        // The total is the sum of levels over unlocked forms; base at level 3 plus one other form
        // at level 1 gives 4.
        foreach (var kv in forms) t += kv.Value.level;
        totalMastery = t;
    }

    private void FixedUpdate()
    {
        if (!boundToMaster) BindToMaster();
        if (!HasAuthority) return;
        AddXp(xpPerSecond() * Time.fixedDeltaTime);
    }

    // -------- kill credit (host only) --------

    internal static void InstallHooks()
    {
        GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
    }

    private static void OnCharacterDeath(DamageReport report)
    {
        if (!NetworkServer.active || report == null || !report.attackerBody) return;

        var attacker = report.attackerBody;
        var tracker = attacker.GetComponent<MasteryTracker>();

        // Minions: credit the body of the master that owns them.
        if (!tracker && report.attackerMaster && report.attackerMaster.minionOwnership
            && report.attackerMaster.minionOwnership.ownerMaster)
        {
            var owner = report.attackerMaster.minionOwnership.ownerMaster.GetBody();
            if (owner && owner.GetComponent<MasteryTracker>())
            {
                attacker = owner;
                tracker = owner.GetComponent<MasteryTracker>();
            }
        }
        if (!tracker) return;

        var elite = report.victimBody && report.victimBody.isElite;
        var boss = report.victimBody && report.victimBody.isBoss;

        // AddXp ignores calls without authority, so when the host does not control the attacker it
        // forwards the kill to clients instead of applying it here.
        if (attacker.hasEffectiveAuthority)
            tracker.ReceiveKillCredit(elite, boss);
        else
            new KillCreditMessage(attacker.netId, elite, boss).Send(NetworkDestination.Clients);
    }

    internal void ReceiveKillCredit(bool elite, bool boss)
    {
        // Multipliers stack: with the defaults, an elite boss kill gives 4 × 2 × 10 = 80 XP.
        var xp = xpPerKill();
        if (elite) xp *= eliteKillMult();
        if (boss) xp *= bossKillMult();
        AddXp(xp);
    }
}
