/*
 * Turns a single key into form requests for a FormController, running only on the instance with
 * effective authority over a living body. Each Update samples keyHeld and either uses the
 * tap-and-hold scheme or, when openHoldSeconds is positive, hands off to HoldMode. Both schemes
 * open forms through TryOpenNext and close them through Request(0). IsCharging and ChargeProgress
 * expose the charge for display, and onRequested and onDenied report each open attempt.
 */
using System;
using RoR2;
using UnityEngine;

namespace SurvivorFramework.Forms;

// Without openHoldSeconds: holding past holdSeconds closes to base, a shorter
// press opens the next form. With openHoldSeconds: holding charges and then
// opens the next form, a double tap closes to base.
[RequireComponent(typeof(FormController))]
public class StackingFormInput : MonoBehaviour
{
    public Func<bool> keyHeld = () => false;
    public Func<int, bool> isUnlocked = i => true;
    public float holdSeconds = 0.35f;
    public float doubleTapWindow = 0.3f;
    public float tapMaxSeconds = 0.25f;
    public float openHoldSeconds;

    public event Action<int> onDenied;
    public event Action<int> onRequested;

    public bool IsCharging { get; private set; }
    public float ChargeProgress { get; private set; }
    private float lastTapUp = -10f;
    private bool openedThisPress;

    private CharacterBody body;
    private FormController forms;
    private bool wasHeld;
    private bool closedThisPress;
    private float downAt;

    private void Awake()
    {
        body = GetComponent<CharacterBody>();
        forms = GetComponent<FormController>();
    }

    private void Update()
    {
        if (!body || !forms || !body.hasEffectiveAuthority
            || !body.healthComponent || !body.healthComponent.alive)
        {
            // Resetting wasHeld means a key that is still down when control returns counts as a
            // fresh press.
            wasHeld = false;
            IsCharging = false;
            ChargeProgress = 0f;
            return;
        }

        bool held;
        try { held = keyHeld != null && keyHeld(); }
        catch (Exception e) { Debug.LogError("[SurvivorFramework] StackingFormInput key: " + e); held = false; }

        if (openHoldSeconds > 0f)
        {
            HoldMode(held);
            wasHeld = held;
            return;
        }

        if (held && !wasHeld)
        {
            downAt = Time.unscaledTime;
            closedThisPress = false;
        }

        // Example: with holdSeconds at 0.35, a press held for 0.4 s closes once; closedThisPress
        // then stops the release from also opening, even when the body is already at base.
        if (held && !closedThisPress && Time.unscaledTime - downAt >= holdSeconds)
        {
            closedThisPress = true;
            if (forms.ActiveForm > 0) forms.Request(0);
        }

        if (!held && wasHeld && !closedThisPress) TryOpenNext();

        wasHeld = held;
    }

    private void HoldMode(bool held)
    {
        var now = Time.unscaledTime;
        if (held && !wasHeld)
        {
            downAt = now;
            openedThisPress = false;
            closedThisPress = false;
            // Double-tap while open: close to base.
            if (now - lastTapUp <= doubleTapWindow && forms.ActiveForm > 0)
            {
                closedThisPress = true;
                lastTapUp = -10f;
                forms.Request(0);
            }
        }

        var charging = held && !closedThisPress && !openedThisPress && CanOpenNext();
        IsCharging = charging;
        // Example: with openHoldSeconds at 1, holding for 0.4 s gives a progress of 0.4.
        ChargeProgress = charging ? Mathf.Clamp01((now - downAt) / openHoldSeconds) : 0f;

        if (charging && now - downAt >= openHoldSeconds)
        {
            openedThisPress = true;
            IsCharging = false;
            ChargeProgress = 0f;
            TryOpenNext();
        }

        // Only a release within tapMaxSeconds counts as the first half of a double tap.
        if (!held && wasHeld && !openedThisPress && !closedThisPress
            && now - downAt <= tapMaxSeconds)
            lastTapUp = now;
    }

    /// <summary>
    /// Silent version of TryOpenNext's checks, used to decide whether a charge may build; an
    /// isUnlocked that throws counts as locked.
    /// </summary>
    private bool CanOpenNext()
    {
        var next = forms.ActiveForm + 1;
        if (next >= forms.forms.Count || forms.forms[next] == null || forms.IsLockedOut) return false;
        try { return isUnlocked == null || isUnlocked(next); }
        catch { return false; }
    }

    public void TryOpenNext()
    {
        var next = forms.ActiveForm + 1;
        var ok = next < forms.forms.Count && forms.forms[next] != null && !forms.IsLockedOut;
        if (ok)
        {
            try { ok = isUnlocked == null || isUnlocked(next); }
            catch (Exception e) { ok = false; Debug.LogError("[SurvivorFramework] StackingFormInput unlock: " + e); }
        }
        if (!ok)
        {
            // Reports the denial with the index that was tried, which may be past the last form.
            onDenied?.Invoke(next);
            return;
        }
        onRequested?.Invoke(next);
        forms.Request(next);
    }
}
