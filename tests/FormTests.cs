/*
 * Tests FormController and StackingFormInput. The controller opens forms either in stacking or
 * exclusive mode, scales the body's speed and damage by form bonuses, charges health costs, locks
 * forms out after a close, and applies client requests on the server. The input component turns
 * key taps and holds into requests. Bonuses in these tests multiply a base move speed of 7 and
 * damage of 12. Def builds a form whose bonuses come from lambdas, and key is the shared flag that
 * Input's keyHeld reads.
 */
using System;
using System.Collections.Generic;
using RoR2;
using SurvivorFramework.Forms;
using UnityEngine.Networking;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class FormTests : Scene
    {
        bool key;

        static FormDef Def(float speed = 0f, float damage = 0f) => new() { buff = Buff("Form"), speed = () => speed, damage = () => damage };

        static FormController Forms(FormMode mode, params FormDef[] defs)
        {
            FormController f = null;
            Body(go => { f = go.AddComponent<FormController>(); f.mode = mode; f.forms.AddRange(defs); });
            return f;
        }

        StackingFormInput Input(float openHold = 0f)
        {
            var f = Forms(FormMode.Stacking, Def(), Def());
            var i = f.gameObject.AddComponent<StackingFormInput>();
            i.keyHeld = () => key;
            i.openHoldSeconds = openHold;
            return i;
        }

        /// <summary>
        /// Holds the key for the given time, then releases it and lets 0.04 s pass so the release
        /// is processed.
        /// </summary>
        void Press(float seconds) { key = true; Run(seconds); key = false; Run(0.04f); }

        [Fact]
        public void StackingFormsOpenInOrderAndAddUpTheirBonuses()
        {
            var f = Forms(FormMode.Stacking, Def(0.2f, 0.5f), Def(0.3f));
            var b = f.GetComponent<CharacterBody>();
            var seen = new List<(int, int)>();
            f.onFormChanged += (from, to) => seen.Add((from, to));
            // In stacking mode, a request for form 2 from base only opens form 1, giving 7 × 1.2 =
            // 8.4. The second request reaches form 2, where the bonuses add up: speed 7 × 1.5 =
            // 10.5 and damage 12 × 1.5 = 18.
            f.Request(2); Run(0.04f);
            Assert.Equal(1, f.ActiveForm);
            Assert.Equal(8.4f, b.moveSpeed, 3);
            f.Request(2); Run(0.04f);
            Assert.False(b.HasBuff(f.forms[1].buff));
            Assert.Equal(10.5f, b.moveSpeed, 3);
            Assert.Equal(18f, b.damage, 3);
            // Closing to 0 restores the base values. onFormChanged reports each step as a (from,
            // to) pair.
            f.Request(0); Run(0.04f);
            Assert.Equal(7f, b.moveSpeed, 3);
            Assert.Equal(12f, b.damage, 3);
            Assert.Equal(new[] { (0, 1), (1, 2), (2, 0) }, seen);
        }

        [Fact]
        public void ExclusiveFormsReplaceEachOtherAndIgnoreUnknownForms()
        {
            var f = Forms(FormMode.Exclusive, Def(0.2f, 0.5f), Def(0.3f));
            var b = f.GetComponent<CharacterBody>();
            // In exclusive mode, form 2 jumps straight in with only its own bonus: 7 × 1.3 = 9.1,
            // and damage stays at 12.
            f.Request(2); Run(0.04f);
            Assert.Equal(9.1f, b.moveSpeed, 3);
            Assert.Equal(12f, b.damage, 3);
            // Out-of-range requests (3 and -1) are ignored, so the valid request for form 1
            // stands.
            f.Request(1); f.Request(3); f.Request(-1); Run(0.04f);
            Assert.Equal(1, f.ActiveForm);
            Assert.False(b.HasBuff(f.forms[2].buff));
            Assert.Equal(8.4f, b.moveSpeed, 3);
        }

        [Fact]
        public void HealthCostsArePaidAndUnpaidCostsCloseTheForm()
        {
            var d = Def();
            d.healthOpenCost = () => 0.3f;
            d.healthDrainPerSecond = () => 0.1f;
            var f = Forms(FormMode.Exclusive, d);
            var h = f.GetComponent<HealthComponent>();
            Run(0.02f);
            f.Request(1);
            // The 0.3 opening cost takes 30 of 100 health. A drain of 0.1 per second over about
            // 1.1 s takes roughly 11 more.
            Assert.Equal(70f, h.health, 2);
            Run(1.1f);
            Assert.InRange(h.health, 58.9f, 61.1f);
            // A drain larger than the remaining 3 health closes the form and leaves health at 1,
            // not 0.
            h.health = 3f; Run(0.4f);
            Assert.Equal(0, f.ActiveForm);
            Assert.Equal(1f, h.health);
            // An opening cost that can't be paid from 20 health drops health to 1 and keeps the
            // form closed. With healthCostCanKill set, the same cost kills the body.
            h.health = 20f; f.Request(1);
            Assert.Equal(0, f.ActiveForm);
            Assert.Equal(1f, h.health);
            d.healthCostCanKill = true;
            h.health = 20f; f.Request(1);
            Assert.False(h.alive);
            Assert.Equal(0, f.ActiveForm);
        }

        [Fact]
        public void ClosingAFormLocksFormsOutForTheTimeItsPeakSets()
        {
            var f = Forms(FormMode.Stacking, Def(), Def());
            var b = f.GetComponent<CharacterBody>();
            float open = 0f;
            f.lockoutBuff = Buff("Lockout");
            // The lockout lasts as many seconds as the peak form reached, here 2. The open time
            // passed in is measured from the first opening to the close: 0.5 s.
            f.lockoutDuration = (peak, time) => { open = time; return peak; };
            f.Request(1); f.Request(2); Run(0.5f); f.Request(1); f.Request(0);
            Assert.Equal(0.5f, open, 3);
            // At 1.9 s the lockout still blocks opening; by 2.1 s it has ended and its buff is
            // gone.
            Run(1.9f); f.Request(1);
            Assert.Equal(0, f.ActiveForm);
            Run(0.2f); f.Request(1);
            Assert.Equal(1, f.ActiveForm);
            Assert.False(b.HasBuff(f.lockoutBuff));
        }

        [Fact]
        public void AClientsRequestIsAppliedByTheServer()
        {
            var f = Forms(FormMode.Exclusive, Def(0.5f));
            NetworkServer.active = false;
            // ApplyServer does nothing while no server is active. A Request made as a client is
            // applied on the next step once the server is active: 7 × 1.5 = 10.5.
            f.ApplyServer(1);
            Assert.Equal(0, f.ActiveForm);
            f.Request(1);
            NetworkServer.active = true;
            Run(0.04f);
            Assert.Equal(1, f.ActiveForm);
            Assert.Equal(10.5f, f.GetComponent<CharacterBody>().moveSpeed, 3);
        }

        [Fact]
        public void ATapOpensTheNextFormAndAHoldClosesToBase()
        {
            var f = Input().GetComponent<FormController>();
            // A 0.1 s tap opens the next form, and a 0.4 s hold closes back to base.
            Press(0.1f);
            Assert.Equal(1, f.ActiveForm);
            Press(0.1f);
            Assert.Equal(2, f.ActiveForm);
            Press(0.4f);
            Assert.Equal(0, f.ActiveForm);
        }

        [Fact]
        public void WithOpenHoldAHoldChargesThenOpensAndADoubleTapCloses()
        {
            var i = Input(0.5f);
            var f = i.GetComponent<FormController>();
            // With openHoldSeconds at 0.5, holding for 0.3 s only charges. Holding for 0.6 s and
            // releasing opens form 1. A single short press then does nothing, and a second one
            // closes, as a double tap.
            key = true; Run(0.3f);
            Assert.True(i.IsCharging);
            Assert.Equal(0, f.ActiveForm);
            Run(0.3f); key = false; Run(0.04f);
            Assert.Equal(1, f.ActiveForm);
            Press(0.06f);
            Assert.Equal(1, f.ActiveForm);
            Press(0.06f);
            Assert.Equal(0, f.ActiveForm);
        }

        [Fact]
        public void OpeningIsDeniedWhenLockedOutOrNotUnlocked()
        {
            var i = Input();
            var f = i.GetComponent<FormController>();
            var denied = new List<int>();
            i.onDenied += denied.Add;
            i.isUnlocked = n => n < 2;
            // Form 2 is not unlocked, so the second tap is denied with 2. After the hold closes to
            // base, the lockout of 0.5 denies the next tap with 1. Later, an unlock check that
            // throws also counts as a denial.
            Press(0.1f); Press(0.1f);
            Assert.Equal(1, f.ActiveForm);
            f.lockoutBuff = Buff("Lockout");
            f.lockoutDuration = (peak, time) => 0.5f;
            Press(0.4f); Press(0.1f); Run(0.5f);
            i.isUnlocked = n => throw new InvalidOperationException();
            Press(0.1f);
            Assert.Equal(0, f.ActiveForm);
            Assert.Equal(new[] { 2, 1, 1 }, denied);
        }
    }
}
