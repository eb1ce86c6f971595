/*
 * Builds smoke-burst prefabs in code: each root gets an EffectComponent, VFXAttributes and a 2 s
 * DestroyOnTimer, and holds two one-shot particle systems, larger slow Puffs and smaller faster
 * Wisps. PS creates each system with shared defaults, Build then tunes it, Fade supplies the alpha
 * envelopes and Burst makes all particles emit at once. Every root is parented under one inactive,
 * scene-persistent holder, so these built objects never run themselves. ReplayOnEnable clears and
 * replays the systems whenever a copy becomes enabled.
 */
using UnityEngine;
using RoR2;

namespace SurvivorFramework.Ninja
{
    // smoke burst effect built from particle systems in code, kept as an inactive prefab
    public static class NinjaSmoke
    {
        static GameObject holder;

        public static GameObject Build(Material dot, string name)
        {
            // Without a material nothing is built, and no holder is created.
            if (!dot) return null;
            // The holder is shared by every call; Unity's bool check also recreates it if it has
            // been destroyed.
            if (!holder)
            {
                holder = new GameObject("SurvivorFrameworkPrefabs");
                // Because the parent is inactive, the built roots are inactive in the hierarchy,
                // so their particles, sound and timer do not run here.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }

            var root = new GameObject(name);
            root.transform.SetParent(holder.transform, false);

            var effect = root.AddComponent<EffectComponent>();
            // Together with Hierarchy scaling set in PS, this lets EffectData.scale resize the
            // particles as well as the transform.
            effect.applyScale = true;
            effect.soundName = "Play_bandit2_shift_exit";
            var attrs = root.AddComponent<VFXAttributes>();
            attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            attrs.vfxIntensity = VFXAttributes.VFXIntensity.Low;
            // Two seconds outlasts the longest particle lifetime, 1.0 s for puffs.
            root.AddComponent<DestroyOnTimer>().duration = 2f;

            // puffs: white pops that linger as mist, growing while fading
            var puffs = PS(root.transform, "Puffs", dot, 40);
            var main = puffs.main;
            main.loop = false;
            // Loop is off and the duration is short, so the system plays once and the burst at
            // time 0 supplies every particle.
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 3f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.95f, 0.95f, 0.97f), new Color(0.78f, 0.8f, 0.85f));
            // 6.28 is roughly 2π radians, so each puff starts at a random full-turn angle.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var puffShape = puffs.shape;
            puffShape.enabled = true;
            puffShape.shapeType = ParticleSystemShapeType.Sphere;
            puffShape.radius = 0.5f;
            var puffLimit = puffs.limitVelocityOverLifetime;
            puffLimit.enabled = true;
            puffLimit.dampen = 0.35f;
            puffLimit.limit = 0.3f;          // barely drifts before dying
            var puffColor = puffs.colorOverLifetime;
            puffColor.enabled = true;
            // Alpha goes 0, then 0.95 by 4% of the lifetime, then 0.665 at 45%, then 0 at the end,
            // while the colour shifts from white to a pale grey-blue.
            puffColor.color = Fade(Color.white, new Color(0.85f, 0.86f, 0.9f), 0.95f, 0.04f, 0.45f);
            var puffSize = puffs.sizeOverLifetime;
            puffSize.enabled = true;         // grows as it fades
            // Size multiplier eases from 0.6 to 1.5, so a puff starting at size 1.2 goes from 0.72
            // to 1.8.
            puffSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.5f));
            var puffSpin = puffs.rotationOverLifetime;
            puffSpin.enabled = true;
            puffSpin.z = new ParticleSystem.MinMaxCurve(-1f, 1f);  // up to 1 rad/s, random direction
            // 26 particles, within the 40-particle cap set in PS.
            Burst(puffs, 26);

            // wisps: smaller, faster particles that fade out quickly
            var wisps = PS(root.transform, "Wisps", dot, 30);
            var wispMain = wisps.main;
            wispMain.loop = false;
            wispMain.duration = 0.1f;
            wispMain.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            wispMain.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            wispMain.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
            wispMain.startColor = new Color(0.9f, 0.9f, 0.93f);
            var wispShape = wisps.shape;
            wispShape.enabled = true;
            wispShape.shapeType = ParticleSystemShapeType.Sphere;
            wispShape.radius = 0.3f;
            var wispLimit = wisps.limitVelocityOverLifetime;
            wispLimit.enabled = true;
            wispLimit.dampen = 0.4f;
            wispLimit.limit = 0.5f;
            var wispColor = wisps.colorOverLifetime;
            wispColor.enabled = true;
            // Peak alpha 0.85 falls to 0.595 at 40% of the lifetime.
            wispColor.color = Fade(Color.white, Color.white, 0.85f, 0.04f, 0.4f);
            // 16 particles, within the 30 cap.
            Burst(wisps, 16);

            // fresh restart on every pool activation (OnEnable)
            root.AddComponent<ReplayOnEnable>();

            return root;
        }

        static ParticleSystem PS(Transform parent, string name, Material mat, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Unity rejects a change to duration while a system plays, so it is stopped before
            // Build sets main.duration.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = max;
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;  // the effect's applyScale sizes the FX
            var em = ps.emission;
            // The time rate is zero, so only bursts emit.
            em.rateOverTime = 0f;

            var shape = ps.shape;
            // Shape is off by default; Build turns on a sphere shape for each system.
            shape.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Alpha envelope with four keys: 0 at the start, peak at inAt, 0.7 × peak at outFrom, and
        /// 0 at the end. Colour blends from a to b over the lifetime.
        /// </summary>
        static Gradient Fade(Color a, Color b, float peak, float inAt, float outFrom)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) },
                new[] {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peak, inAt),
                    new GradientAlphaKey(peak * 0.7f, outFrom), new GradientAlphaKey(0f, 1f)
                });
            return g;
        }

        static void Burst(ParticleSystem ps, int n)
        {
            var em = ps.emission;
            // A single burst at time 0 replaces any existing bursts.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)n) });
        }

        // restarts emission on every pool activation so each spawn plays a fresh burst
        public class ReplayOnEnable : MonoBehaviour
        {
            void OnEnable()
            {
                // Passing true also reaches systems on inactive children.
                foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Clearing first removes leftover particles from an earlier use before the
                    // fresh burst.
                    ps.Clear(true);
                    ps.Play(true);
                }
            }
        }
    }
}
