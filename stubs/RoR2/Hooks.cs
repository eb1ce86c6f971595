// Stand-in for MonoMod HookGen's On.RoR2 hook events: each event keeps its hooks in a list and the
// game type calls its original through all of them. Hooks wrap in subscription order, so the last one
// added runs first and each gets the next as orig; the innermost orig is the real method.
using System;
using System.Collections.Generic;

namespace On.RoR2
{
    static class HookChain
    {
        internal static T Wrap<H, T>(List<H> hooks, T orig, Func<H, T, T> wrap)
        {
            foreach (var h in hooks.ToArray()) orig = wrap(h, orig);
            return orig;
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }

        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage orig) =>
            HookChain.Wrap(takeDamage, orig, (h, next) => (s, d) => h(next, s, d))(self, damageInfo);
    }

    public static class GenericSkill
    {
        public delegate bool orig_CanExecute(global::RoR2.GenericSkill self);
        public delegate bool hook_CanExecute(orig_CanExecute orig, global::RoR2.GenericSkill self);

        static readonly List<hook_CanExecute> canExecute = new List<hook_CanExecute>();
        public static event hook_CanExecute CanExecute { add => canExecute.Add(value); remove => canExecute.Remove(value); }

        internal static bool CallCanExecute(global::RoR2.GenericSkill self, orig_CanExecute orig) =>
            HookChain.Wrap(canExecute, orig, (h, next) => s => h(next, s))(self);
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);

        static readonly List<hook_PreMove> preMove = new List<hook_PreMove>();
        public static event hook_PreMove PreMove { add => preMove.Add(value); remove => preMove.Remove(value); }

        internal static void CallPreMove(global::RoR2.CharacterMotor self, float deltaTime, orig_PreMove orig) =>
            HookChain.Wrap(preMove, orig, (h, next) => (s, dt) => h(next, s, dt))(self, deltaTime);
    }
}
