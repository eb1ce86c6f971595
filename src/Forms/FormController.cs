/*
 * Switches a character body between numbered forms, where the form in effect is read from which
 * form buff the body carries, so every client sees the same index through ordinary buff
 * replication. Request goes straight to ApplyServer on the server; on a client it travels as a
 * FormRequestMessage whose OnReceived calls ApplyServer on the host, which checks the index,
 * lockout and stacking order again. While a form is open, FixedUpdate charges its health drain. A
 * cost that cannot be paid closes back to base and may start a lockout. A stat hook adds each
 * form's bonuses when stats are recalculated.
 */
using System;
using System.Collections.Generic;
using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using SurvivorFramework.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace SurvivorFramework.Forms;

// Forms are indexed into `forms`, 0 = base.
// Server-authoritative: clients send a request, server owns which form is applied.
// Buffs replicate via normal networking. If a health cost can't be paid the
// controller closes back to base.
[DisallowMultipleComponent]
public class FormController : MonoBehaviour
{
    public FormMode mode;

    // Optional status line for the HUD.
    public Func<string> abilityStatus;

    // Duration of the post-close lockout, based on the departing peak
    // and seconds spent open. Return 0f for no lockout. Server evaluates this.
    public Func<int, float, float> lockoutDuration = (peak, time) => 0f;
    public BuffDef lockoutBuff;
    public readonly List<FormDef> forms = new() { null }; // slot 0 is base (no def)

    private CharacterBody body;
    private int lastSeen;
    /// <summary>
    /// Highest form index reached since leaving base; reset on every open from base and on every
    /// close.
    /// </summary>
    private int peak;
    private float activeSince;

    public event Action<int, int> onFormChanged; // (previousActiveForm, activeForm)

    private const float DrainTick = 0.2f;
    private const float MinHealth = 1f;
    /// <summary>
    /// Drain as a fraction of max health, accumulated between ticks and paid in one lump roughly
    /// every DrainTick seconds.
    /// </summary>
    private float drainOwed;
    private float drainTimer;

    private void Awake() => body = GetComponent<CharacterBody>();

    public int ActiveForm
    {
        get
        {
            if (!body) return 0;
            // Scans from the top, so if more than one form buff were present the highest index
            // wins; a form without a buff can never be reported as active.
            for (var i = forms.Count - 1; i >= 1; i--)
                if (forms[i] != null && forms[i].buff && body.HasBuff(forms[i].buff))
                    return i;
            return 0;
        }
    }

    public FormDef Active => forms.Count > ActiveForm ? forms[ActiveForm] : null;

    public bool IsLockedOut => body && lockoutBuff && body.HasBuff(lockoutBuff);

    // All clients detect transitions from the replicated buff.
    private void Update()
    {
        var now = ActiveForm;
        // lastSeen starts at 0, so a body that is already in a form fires onFormChanged(0, form)
        // on its first Update.
        if (now == lastSeen) return;
        var prev = lastSeen;
        lastSeen = now;
        onFormChanged?.Invoke(prev, now);
    }

    // -------- server side --------

    private void FixedUpdate()
    {
        if (!NetworkServer.active || !body) return;
        var form = ActiveForm;
        // Returning to base clears both accumulators, so a later open starts a fresh tick.
        if (form <= 0) { drainOwed = 0f; drainTimer = 0f; return; }
        var def = forms[form];
        if (def == null) return;

        drainOwed += Mathf.Max(0f, def.healthDrainPerSecond()) * Time.fixedDeltaTime;
        drainTimer += Time.fixedDeltaTime;
        // Example: 0.05 of max per second over about 0.2 s owes about 0.01 of max, paid at once;
        // with 200 max health that is about 2 health.
        if (drainTimer < DrainTick) return;
        drainTimer = 0f;
        var amount = drainOwed;
        drainOwed = 0f;
        if (amount > 0f && !PayHealth(amount, def.healthCostCanKill))
            ApplyServer(0);
    }

    public void Request(int form)
    {
        if (!body) return;
        // Only the lockout is checked here; the server repeats it together with the index checks
        // in ApplyServer.
        if (form > 0 && IsLockedOut) return;
        if (NetworkServer.active) ApplyServer(form);
        else new FormRequestMessage(body.netId, form).Send(NetworkDestination.Server);
    }

    public void ApplyServer(int form)
    {
        if (!NetworkServer.active || !body) return;
        var current = ActiveForm;
        if (form < 0 || form >= forms.Count || form > 0 && forms[form] == null) return;
        if (form > 0 && IsLockedOut) return;
        // Example: at form 1, a request for form 3 becomes form 2.
        if (mode == FormMode.Stacking && form > current + 1) form = current + 1; // never skip a form

        if (form == current) return;

        // Clears every other form buff so only the target's buff remains and ActiveForm resolves
        // to it.
        for (var i = 1; i < forms.Count; i++)
            if (forms[i] != null && forms[i].buff && i != form && body.HasBuff(forms[i].buff))
                body.SetBuffCount(forms[i].buff.buffIndex, 0);
        if (form > 0 && forms[form].buff && !body.HasBuff(forms[form].buff))
            body.SetBuffCount(forms[form].buff.buffIndex, 1);

        if (form > 0)
        {
            // Peak and open time reset only when coming from base, so stepping from 1 to 2 keeps
            // the time counted from the first open.
            if (current == 0) { peak = 0; activeSince = Time.time; }
            if (form > peak) peak = form;
            // Opening a form costs health.
            var cost = Mathf.Max(0f, forms[form].healthOpenCost());
            if (cost > 0f && !PayHealth(cost, forms[form].healthCostCanKill))
            {
                // The target buff is already set, so this nested call sees the form as current,
                // clears it and applies any lockout for the peak.
                ApplyServer(0);
                return;
            }
        }
        else if (current > 0)
        {
            var duration = lockoutBuff ? lockoutDuration(peak, Time.time - activeSince) : 0f;
            if (duration > 0f) body.AddTimedBuff(lockoutBuff, duration);
            peak = 0;
        }
    }

    // Returns false once the cost leaves the character at the health floor or kills it.
    private bool PayHealth(float fractionOfMax, bool canKill)
    {
        var health = body.healthComponent;
        if (!health || !health.alive) return false;
        // Example: 200 max health and a 0.1 fraction cost 20 health.
        var amount = health.fullHealth * fractionOfMax;

        if (canKill)
        {
            if (health.health - amount <= 0f) { health.Suicide(); return false; }
            health.Networkhealth = health.health - amount;
            return true;
        }

        // Without canKill, health never drops below MinHealth; with 15 health and a cost of 20 it
        // lands at 1 and returns false, which closes the form.
        var next = Mathf.Max(MinHealth, health.health - amount);
        health.Networkhealth = next;
        return next > MinHealth;
    }

    internal static void InstallHooks()
    {
        RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
        {
            var ctrl = sender ? sender.GetComponent<FormController>() : null;
            if (!ctrl) return;
            var form = ctrl.ActiveForm;
            if (form <= 0) return;
            // In Stacking mode every form from 1 up to the active one contributes, so at form 3
            // the bonuses of forms 1, 2 and 3 are summed; otherwise only the active form counts.
            var from = ctrl.mode == FormMode.Stacking ? 1 : form;
            for (var i = from; i <= form && i < ctrl.forms.Count; i++)
            {
                var def = ctrl.forms[i];
                if (def == null) continue;
                args.damageMultAdd += def.damage();
                args.moveSpeedMultAdd += def.speed();
                args.attackSpeedMultAdd += def.attackSpeed();
                args.armorAdd += def.armor();
                args.baseRegenAdd += def.regen();
            }
        };
    }
}

public class FormRequestMessage : INetMessage
{
    private NetworkInstanceId bodyId;
    private int form;

    public FormRequestMessage() { }
    public FormRequestMessage(NetworkInstanceId bodyId, int form)
    {
        this.bodyId = bodyId;
        this.form = form;
    }

    /// <summary>
    /// Write order must match Deserialize: network id first, then the form index.
    /// </summary>
    public void Serialize(NetworkWriter w) { w.Write(bodyId); w.Write(form); }
    public void Deserialize(NetworkReader r) { bodyId = r.ReadNetworkId(); form = r.ReadInt32(); }

    public void OnReceived()
    {
        if (!NetworkServer.active) return;
        // ApplyServer still validates the index, so an out-of-range value sent by a client is
        // dropped.
        var go = Net.Util.FindNetworkObject(bodyId);
        go?.GetComponent<FormController>()?.ApplyServer(form);
    }
}
