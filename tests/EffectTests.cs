/*
 * Tests the visual helpers. BuffAura fades flames and a light in and out with a buff.
 * EffectRecolor builds a colour ramp and tints particles, materials and lights. ProjectileGhosts
 * reads and sets a projectile's ghost prefab. VanillaEffects finds and spawns stock effects by
 * resource path. Aura registers a buff together with its materials and colours, and Rate reads the
 * flame emission from the aura object the body gains.
 */
using System;
using RoR2;
using RoR2.Projectile;
using SurvivorFramework.Effects;
using SurvivorFramework.Ninja;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
namespace SurvivorFramework.Tests
{
    public class EffectTests : Scene
    {
        static readonly Color Green = new Color(0f, 1f, 0f), Blue = new Color(0f, 0f, 1f);
        /// <summary>
        /// A material with no shader, used here only to hold properties.
        /// </summary>
        static Material Mat() => new Material((Shader)null);
        /// <summary>
        /// The last colour passed, Blue, becomes the aura light's colour. Passing flame = false
        /// leaves out the flame material, and the second test expects such an aura to be refused.
        /// </summary>
        static BuffDef Aura(string n, bool flame = true)
        {
            var b = Buff(n);
            BuffAura.Register(n, b, flame ? Mat() : null, Mat(), null, Color.white, Color.white, Color.white, Blue);
            return b;
        }
        static Transform Root(CharacterBody b, string n) => b.transform.Find("BuffAura_" + n);
        /// <summary>
        /// Returns -1 when the body has no aura object, so "never created" can be told apart from
        /// "created but at zero rate".
        /// </summary>
        static float Rate(CharacterBody b, string n) => Root(b, n) ? Root(b, n).Find("Flames").GetComponent<ParticleSystem>().emission.rateOverTimeMultiplier : -1f;
        [Fact]
        public void BuffAuraFadesInWithTheBuffAndBurnsOutAfterIt()
        {
            var buff = Aura("Rage");
            var b = Body();
            Run(0.1f);
            Assert.Equal(-1f, Rate(b, "Rage"));
            b.AddBuff(buff);
            Run(0.1f);
            // Emission ramps up over about half a second to 130. After the buff is removed it
            // ramps down to 0, but the aura object stays and only its light is switched off.
            Assert.InRange(Rate(b, "Rage"), 1f, 129f);
            Run(0.3f);
            Assert.Equal(130f, Rate(b, "Rage"));
            var lamp = Root(b, "Rage").GetComponentInChildren<Light>();
            Assert.True(lamp.enabled);
            Assert.Equal(Blue, lamp.color);
            b.RemoveBuff(buff);
            Run(0.2f);
            Assert.InRange(Rate(b, "Rage"), 1f, 129f);
            Run(0.3f);
            Assert.Equal(0f, Rate(b, "Rage"));
            Assert.False(lamp.enabled);
        }
        [Fact]
        public void BuffAuraIsOffWhileInvisibleDeadOrUnderAChakraAuraAndNeedsItsMaterials()
        {
            var buff = Aura("Fury");
            bool chakra = false;
            // The chakra aura's passive check reads the captured bool, so flipping chakra switches
            // that aura on and off.
            var b = Body(go => { var a = go.AddComponent<NinjaChakraAura>(); a.flameMat = a.glowMat = Mat(); a.passive = () => chakra; });
            var model = b.modelLocator.modelTransform.GetComponent<CharacterModel>();
            b.AddBuff(buff);
            Run(0.5f);
            Assert.Equal(130f, Rate(b, "Fury"));
            // Turns one suppressing condition on and expects the flames at 0 within 0.5 s. Then it
            // turns the condition off and expects the full 130 again within 0.8 s.
            void Off(Action on, Action off)
            {
                on(); Run(0.5f);
                Assert.Equal(0f, Rate(b, "Fury"));
                off(); Run(0.8f);
                Assert.Equal(130f, Rate(b, "Fury"));
            }
            Off(() => model.invisibilityCount = 1, () => model.invisibilityCount = 0);
            Off(() => b.healthComponent.health = 0f, () => b.healthComponent.health = 100f);
            Off(() => chakra = true, () => chakra = false);
            // Without a flame material, the aura never appears on the body, and a warning names
            // the buff.
            var bad = Aura("Bare", false);
            var c = Body();
            c.AddBuff(bad);
            Run(0.5f);
            Assert.Null(Root(c, "Bare"));
            Assert.Contains(Debug.lines, l => l.StartsWith("Warning:") && l.Contains("'Bare'"));
        }
        [Fact]
        public void RampRunsFromClearThroughDarkAndMainToHighlightOnEveryRow()
        {
            Color dark = new Color(0.3f, 0f, 0f), main = new Color(0f, 0.6f, 0f), hi = new Color(1f, 1f, 1f);
            var r = EffectRecolor.MakeRamp(dark, main, hi);
            // The ramp is 256 by 8 with clamped wrapping. The pixel checks put its colour stops at
            // 0, 0.3, 0.6 and 1 of the width. For example, pixel 51 is 2/3 of the way to dark at
            // 76.5, and pixel 204 lies halfway between main at 153 and highlight at 255.
            Assert.Equal((256, 8, TextureWrapMode.Clamp), (r.width, r.height, r.wrapMode));
            Assert.Equal(Color.clear, r.GetPixel(0, 0));
            Assert.Equal(Color.Lerp(Color.clear, dark, 2f / 3f), r.GetPixel(51, 0));
            Assert.Equal(Color.Lerp(dark, main, 1f / 3f), r.GetPixel(102, 0));
            Assert.Equal(main, r.GetPixel(153, 0));
            Assert.Equal(Color.Lerp(main, hi, 0.5f), r.GetPixel(204, 0));
            Assert.Equal(hi, r.GetPixel(255, 0));
            // Every row repeats row 0.
            for (int y = 1; y < 8; y++) Assert.Equal(r.GetPixel(204, 0), r.GetPixel(204, y));
        }
        [Fact]
        public void TintRecoloursParticlesMaterialsAndLightsButNotTheSharedMaterial()
        {
            var fx = new GameObject("Fx");
            ParticleSystem Ps(bool active)
            {
                var g = new GameObject("Ps");
                g.transform.SetParent(fx.transform);
                g.SetActive(active);
                return g.AddComponent<ParticleSystem>();
            }
            // a is active and has a colour-over-lifetime module enabled; b is inactive, with a
            // gradient start colour and that module left disabled.
            ParticleSystem a = Ps(true), b = Ps(false);
            var am = a.main; am.startColor = new Color(1f, 0f, 0f, 0.5f);
            var ac = a.colorOverLifetime; ac.enabled = true;
            var bm = b.main; bm.startColor = new Gradient();
            var old = new Gradient();
            var bc = b.colorOverLifetime; bc.color = old;
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            var mat = Mat();
            mat.SetTexture("_RemapTex", tex);
            foreach (var p in new[] { "_TintColor", "_Color", "_EmColor" }) mat.SetColor(p, Color.black);
            var plain = Mat();
            var rend = fx.AddComponent<MeshRenderer>();
            rend.sharedMaterials = new[] { mat, plain };
            var light = fx.AddComponent<Light>();
            var ramp = EffectRecolor.MakeRamp(Color.black, Green, Color.white);
            EffectRecolor.Tint(fx, Green, Blue, ramp);
            // a takes the main colour Green and keeps its alpha of 0.5, while b takes the second
            // colour, Blue.
            Assert.Equal(new Color(0f, 1f, 0f, 0.5f), a.main.startColor.color);
            Assert.Equal(Blue, b.main.startColor.color);
            var band = a.colorOverLifetime.color.gradient;
            // The enabled lifetime module of a gets a new gradient that is white at mid-life and
            // fades to zero alpha at the end. b's disabled module keeps the very same gradient
            // object.
            Assert.Equal(Color.white, band.Evaluate(0.5f));
            Assert.Equal(0f, band.Evaluate(1f).a);
            Assert.False(b.colorOverLifetime.enabled);
            Assert.Same(old, b.colorOverLifetime.color.gradient);
            var m = rend.sharedMaterials;
            // The renderer gets copies of both materials, so the shared originals keep their
            // texture and black colours. The copy with a remap texture gets the ramp and green
            // scaled to 0.85 for _TintColor and to 0.6 for _Color, while _EmColor takes Blue.
            Assert.NotSame(mat, m[0]);
            Assert.NotSame(plain, m[1]);
            Assert.Same(ramp, m[0].GetTexture("_RemapTex"));
            Assert.Equal(new Color(0f, 0.85f, 0f), m[0].GetColor("_TintColor"));
            Assert.Equal(new Color(0f, 0.6f, 0f), m[0].GetColor("_Color"));
            Assert.Equal(Blue, m[0].GetColor("_EmColor"));
            // The copy of the material that had no remap texture is not given one.
            Assert.False(m[1].HasProperty("_RemapTex"));
            Assert.Same(tex, mat.GetTexture("_RemapTex"));
            Assert.Equal(Color.black, mat.GetColor("_TintColor"));
            Assert.Equal(Green, light.color);
        }
        [Fact]
        public void GhostIsReadFromThePrefabOrTheReferenceAndSetClearsTheReference()
        {
            var pc = new GameObject("Bolt").AddComponent<ProjectileController>();
            GameObject vanilla = new GameObject("VanillaGhost"), own = new GameObject("OwnGhost"), mine = new GameObject("NewGhost");
            Addressables.Register("test/VanillaGhost", vanilla);
            // With neither a prefab nor a reference set, Get returns null. A set reference is
            // resolved through Addressables, and a directly assigned ghostPrefab takes precedence
            // over it.
            Assert.Null(ProjectileGhosts.Get(pc));
            pc.ghostPrefabReference = new AssetReference("test/VanillaGhost");
            Assert.Same(vanilla, ProjectileGhosts.Get(pc));
            pc.ghostPrefab = own;
            Assert.Same(own, ProjectileGhosts.Get(pc));
            ProjectileGhosts.Set(pc, mine);
            Assert.Same(mine, ProjectileGhosts.Get(pc));
            // Set leaves the reference without a valid runtime key, so later reads go only by the
            // assigned prefab.
            Assert.False(pc.ghostPrefabReference.RuntimeKeyIsValid());
        }
        [Fact]
        public void VanillaEffectIsFoundAtTheFirstExistingPathAndSpawnedWhereAsked()
        {
            GameObject a = new GameObject("FxA"), b = new GameObject("FxB");
            LegacyResourcesAPI.Register("Test/Fx/A", a);
            LegacyResourcesAPI.Register("Test/Fx/B", b);
            // Find tries the paths in order and returns the first that is registered, skipping
            // missing ones. If none exist it returns null and logs a warning that carries the
            // label.
            Assert.Same(a, VanillaEffects.Find("fx", "Test/Fx/None", "Test/Fx/A", "Test/Fx/B"));
            Assert.Null(VanillaEffects.Find("lost", "Test/Fx/None"));
            Assert.Contains("Warning: [SurvivorFramework] lost: no placeholder effect found", Debug.lines);
            // Spawning with a null prefab produces no effect, so only the second call shows up in
            // EffectManager.spawned.
            VanillaEffects.Spawn(null, Vector3.zero, 1f, false);
            VanillaEffects.Spawn(a, new Vector3(1f, 2f, 3f), 2f, true);
            var (fx, data, transmit) = Assert.Single(EffectManager.spawned);
            Assert.Equal("FxA(Clone)", fx.name);
            Assert.Equal(new Vector3(1f, 2f, 3f), fx.transform.position);
            Assert.Equal(2f, data.scale);
            Assert.True(transmit);
        }
    }
}
