using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using SurvivorFramework.Movement;
using SurvivorFramework.Ninja;
using SurvivorFramework.Resources;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurvivorFramework.Tests
{
    // Each test starts from an empty scene on a listen host with a floor at y = 0; the plug-in is loaded
    // once, as BepInEx loads it, so every hook is the one the framework installed.
    public abstract class Scene
    {
        protected static readonly List<BaseUnityPlugin> Plugins = Chainloader.LoadPlugins(typeof(FrameworkPlugin).Assembly);

        protected Scene()
        {
            _ = Plugins; // loads the plug-in before the first test, whichever runs first
            Engine.Reset();
            NetworkServer.active = NetworkClient.active = true;
            LocalUserManager.ClearUsers();
            PauseManager.isPaused = false;
            EffectManager.spawned.Clear();
            Debug.echo = false;
            Debug.lines.Clear();
            Event.current.mousePosition = new Vector2(-1f, -1f);
            Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
        }

        protected static GameObject Box(string name, Vector3 center, Vector3 size)
        {
            var b = new GameObject(name) { layer = LayerIndex.world.intVal };
            b.transform.position = center;
            b.AddComponent<BoxCollider>().size = size;
            return b;
        }

        protected static void Run(float seconds, Action perFrame = null) => Engine.Run(seconds, perFrame);

        protected static BuffDef Buff(string name)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            return b;
        }

        // A body with the game's parts (a 2 m capsule, feet on the floor), built inactive so that the
        // kit's components are added before anything wakes, as a body prefab is.
        protected static CharacterBody Body(Action<GameObject> kit = null, Vector3? at = null, string name = "Body")
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.position = at ?? new Vector3(0f, 1f, 0f);
            go.AddComponent<CapsuleCollider>();
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            var model = new GameObject("Model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<Animator>().SetLayers("Base Layer", "FullBody, Override");
            model.AddComponent<CharacterModel>();
            go.AddComponent<ModelLocator>().modelTransform = model.transform;
            go.AddComponent<SkillLocator>();
            kit?.Invoke(go);
            go.SetActive(true);
            return body;
        }

        // The ninja kit: chakra (with its pool and mastery), the ninja settings, the wall walker and
        // NinjaMain as the body's main state.
        protected static CharacterBody Ninja(Action<GameObject> kit = null, Vector3? at = null) => Body(go =>
        {
            go.AddComponent<NinjaChakra>();
            go.AddComponent<NinjaBody>();
            go.AddComponent<SurfaceWalker>();
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = "Body";
            machine.mainStateType = new SerializableEntityStateType(typeof(NinjaMain));
            kit?.Invoke(go);
        }, at, "Ninja");

        protected static Animator Animator(CharacterBody body) => body.modelLocator.modelTransform.GetComponent<Animator>();
        protected static string Pose(CharacterBody body) => Animator(body).GetCurrentStateName(1);
        protected static ResourcePool Pool(CharacterBody body) => body.GetComponent<ResourcePool>();
    }
}
