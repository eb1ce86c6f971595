// The host's part: loads the plug-in as BepInEx's loader would, sets up one ninja body as a kit would,
// runs a few seconds of frames with scripted input and prints what the framework did.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using EntityStates;
using R2API.Networking;
using RoR2;
using RoR2.Navigation;
using RoR2.Skills;
using SurvivorFramework;
using SurvivorFramework.Defense;
using SurvivorFramework.Forms;
using SurvivorFramework.Mastery;
using SurvivorFramework.Movement;
using SurvivorFramework.Ninja;
using SurvivorFramework.Resources;
using SurvivorFramework.Skills;
using UnityEngine;
using UnityEngine.Networking;

Debug.echo = false;
// With both flags on, this process is server and client at once, so NetworkingAPI.Send and
// SurfaceWalker.Sync go through instead of returning early.
NetworkServer.active = NetworkClient.active = true; // a listen host
new GameObject("NetworkManager").AddComponent<NetworkManager>();
// Each plug-in is added as a component of an active manager object, so its Awake runs inside this
// call, before the stage or the body exists.
foreach (var p in Chainloader.LoadPlugins(typeof(FrameworkPlugin).Assembly)) Say($"loaded plug-in {p.GetType().Name}");
// Registrations are listed in order, so a type registered twice appears twice.
Say($"message types registered: {string.Join(", ", NetworkingAPI.registeredMessages.Select(t => t.Name))}");

// The stage: a floor, a wall ahead (front face at z = 7.5, 8 m tall), ground nodes for the substitution.
Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
Box("Wall", new Vector3(0f, 4f, 8f), new Vector3(20f, 8f, 1f));
var scene = new GameObject("SceneInfo").AddComponent<SceneInfo>();
scene.groundNodes = ScriptableObject.CreateInstance<NodeGraph>();
// These are 24 nodes, 0.26 rad apart (6.24 rad, just short of a full turn), on a 12 m circle
// centred at (0, 0, −4). Node 0 sits at (12, 0, −4). All lie at y = 0, the floor box's top face.
scene.groundNodes.nodes = Enumerable.Range(0, 24)
    .Select(i => new NodeGraph.Node { position = new Vector3(Mathf.Cos(i * 0.26f) * 12f, 0f, Mathf.Sin(i * 0.26f) * 12f - 4f) }).ToArray();
var dot = new Material(Shader.Find("FX/Additive")) { name = "matDot" };
var smoke = NinjaSmoke.Build(dot, "NinjaSmokeEffect");
// Anything that asks LegacyResourcesAPI for this path gets the same prefab that is handed to
// ninja.settings.spawnSmoke below.
LegacyResourcesAPI.Register("Prefabs/Effects/SmokescreenEffect", smoke);

// The body, built as a kit does: components first, then the object wakes.
var go = new GameObject("NinjaBody");
// AddComponent on an inactive object postpones each Awake. Components that look up siblings in
// Awake, such as SurfaceWalker fetching its CharacterBody, therefore see every component added
// below.
go.SetActive(false);
go.AddComponent<CapsuleCollider>().height = 1.8f;
var body = go.AddComponent<CharacterBody>();
go.AddComponent<HealthComponent>();
var motor = go.AddComponent<CharacterMotor>();
go.AddComponent<CharacterDirection>();
var input = go.AddComponent<InputBankTest>();
var model = new GameObject("Model");
model.transform.SetParent(go.transform, false);
var animator = model.AddComponent<Animator>();
animator.SetLayers("Base Layer", "FullBody, Override");
var cm = model.AddComponent<CharacterModel>();
go.AddComponent<ModelLocator>().modelTransform = model.transform;
var chakra = go.AddComponent<NinjaChakra>(); // brings its ResourcePool and MasteryTracker
var pool = go.GetComponent<ResourcePool>();
var mastery = go.GetComponent<MasteryTracker>();
// These are plain locals captured by the delegates below. Each delegate returns whatever value the
// script has set when it is called.
bool chargeKey = false, formKey = false;
chakra.chargeKeyHeld = () => chargeKey;
chakra.hintKey = () => KeyCode.C;
var skills = go.AddComponent<SkillLocator>();
skills.primary = go.AddComponent<GenericSkill>();
// Kunai costs 15 of a resource and recharges in 0.4 s. Substitution recharges in 6 s and becomes
// the SubstitutionController's cooldownSkill.
skills.primary.AssignSkill(Def<ResourceSkillDef>("Kunai", 0.4f, d => d.resourceCost = 15f));
skills.utility = go.AddComponent<GenericSkill>();
skills.utility.AssignSkill(Def<SkillDef>("Substitution", 6f, null));
var focus = Buff("Focus");
var overdrive = Buff("Overdrive");
var forms = go.AddComponent<FormController>();
forms.mode = FormMode.Stacking;
forms.forms.Add(new FormDef { id = "focus", displayName = "Focus", buff = focus, speed = () => 0.3f, damage = () => 0.25f });
forms.forms.Add(new FormDef { id = "overdrive", displayName = "Overdrive", buff = overdrive, speed = () => 0.3f, healthDrainPerSecond = () => 0.02f });
forms.abilityStatus = () => $"Form: {forms.Active?.displayName ?? "Base"}";
var formInput = go.AddComponent<StackingFormInput>();
formInput.keyHeld = () => formKey;
// Unlocks are asked of the mastery tracker by index. The first form tap comes before any
// mastery.Unlock call.
formInput.isUnlocked = i => mastery.IsUnlocked(i);
var sub = go.AddComponent<SubstitutionController>();
sub.cooldownSkill = skills.utility;
var ninja = go.AddComponent<NinjaBody>();
ninja.settings.spawnSmoke = smoke;
ninja.totalMastery = () => mastery.totalMastery;
var walker = go.AddComponent<SurfaceWalker>();
var machine = go.AddComponent<EntityStateMachine>();
machine.customName = "Body";
machine.initialStateType = new SerializableEntityStateType(typeof(NinjaSpawnSmoke));
machine.mainStateType = new SerializableEntityStateType(typeof(NinjaMain));
// DamageReport reads attackerBody.master, which needs masterObject set. Without this, the kill
// near the end would carry no attackerMaster.
var master = new GameObject("NinjaMaster").AddComponent<CharacterMaster>();
body.masterObject = master.gameObject;
// ResourceHud and NinjaKeyHints draw only when the first local user's cachedBody is this body.
LocalUserManager.AddUser(new LocalUser { cachedBody = body });
// A capsule 1.8 m tall with its centre at zero puts the feet 0.9 m below the origin, at y = 0,
// which is the floor's top face.
go.transform.position = new Vector3(0f, 0.9f, 0f);
go.SetActive(true);

Run(0.1f);
Say($"spawn: {machine.state.GetType().Name}, smoke spawned {EffectManager.spawned.Count}x, invisible {cm.invisibilityCount > 0}");
Run(0.6f);
Say($"spawn done: {machine.state.GetType().Name}, visible {cm.invisibilityCount == 0}, grounded {motor.isGrounded}");
Hud();

Say("-- throwing kunai (15 chakra each)");
// The action runs every frame, so skill1.down stays set for the whole 1.2 s. It is cleared right
// after.
Run(1.2f, () => input.skill1.down = true);
input.skill1.down = false;
Hud();

Say("-- charging chakra");
chargeKey = true;
Run(0.1f);
Say($"charging {chakra.isCharging}, move speed {body.moveSpeed:0.00}, pose {animator.GetCurrentStateName(1)}, primary usable {skills.primary.CanExecute()}");
for (int i = 0; i < 2; i++) { Run(0.5f); Hud(); }
chargeKey = false;
Run(0.1f);
Say($"charging {chakra.isCharging}, move speed {body.moveSpeed:0.00}, pose {animator.GetCurrentStateName(1)}");

Say("-- forms");
// A tap is the key held for 0.1 s, then released for 0.1 s before the result is read. The hold
// further down keeps the key down for 0.5 s.
formKey = true; Run(0.1f); formKey = false; Run(0.1f);
Say($"tap while locked: form {forms.ActiveForm}");
mastery.Unlock(1);
mastery.Unlock(2);
formKey = true; Run(0.1f); formKey = false; Run(0.1f);
Say($"tap: form {forms.ActiveForm} ({forms.Active.displayName}), move speed {body.moveSpeed:0.00}");
formKey = true; Run(0.1f); formKey = false; Run(0.1f);
Say($"tap: form {forms.ActiveForm} ({forms.Active.displayName}), move speed {body.moveSpeed:0.00}, health {body.healthComponent.health:0.0}");
Hud();
formKey = true; Run(0.5f); formKey = false; Run(0.1f);
Say($"hold: form {forms.ActiveForm}, move speed {body.moveSpeed:0.00}, health {body.healthComponent.health:0.0}");

Say("-- charged leap at the wall");
// (0, 0.4, 1) normalised is about (0, 0.371, 0.928): upward and toward the wall at +z.
input.aimDirection = new Vector3(0f, 0.4f, 1f).normalized;
input.jump.down = true;
Run(0.6f);
Say($"holding jump: pose {animator.GetCurrentStateName(1)}, still grounded {motor.isGrounded}");
input.jump.down = false;
Run(0.1f);
Say($"released: pose {animator.GetCurrentStateName(1)}, velocity {motor.velocity}");
// This runs steps of 0.02 s for at most 2 s, stopping at the first step where SurfaceWalker has
// clung.
for (int i = 0; i < 100 && !walker.onWall; i++) Run(0.02f);
Say($"clinging {walker.onWall}, normal {walker.surfaceNormal}, at {go.transform.position}");

Say("-- walking up the wall");
float y0 = go.transform.position.y;
// Forward points into the wall. With the wall's normal at −z, AlongSurface finds into = +z and
// climb = 1, so all of the input becomes motion straight up the wall at moveSpeed.
input.moveVector = Vector3.forward;
Run(0.5f);
input.moveVector = Vector3.zero;
Say($"climbed {go.transform.position.y - y0:0.00} m, still clinging {walker.onWall}");
// With no input, Tick sets velocity to zero, and SurfaceWalker's PreMove hook skips the motor
// while clinging.
Run(0.5f);
Say($"no input: still at {go.transform.position} (no gravity on the wall)");

Say("-- tap jump on the wall");
// This is a short press of 0.04 s, unlike the 0.6 s hold that charged the leap.
input.jump.down = true; Run(0.04f); input.jump.down = false; Run(0.04f);
Say($"wall flip: clinging {walker.onWall}, pose {animator.GetCurrentStateName(1)}, velocity {motor.velocity}");
// This allows at most 200 steps of 0.02 s (4 s) to land.
for (int i = 0; i < 200 && !motor.isGrounded; i++) Run(0.02f);
Say($"landed {motor.isGrounded} at {go.transform.position}");

Say("-- substitution");
// The enemy is 6 m behind the start on −z, 2 m from the node circle's centre, so inside it.
var enemy = Enemy("Lemurian", new Vector3(0f, 0.9f, -6f));
sub.Arm();
var from = body.footPosition;
float hp = body.healthComponent.health;
// This hit passes through HealthComponent.TakeDamage. In this host, that drops any hit while the
// body has HiddenInvincibility or the DamageInfo is rejected.
body.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, damage = 30f, position = body.footPosition });
Say($"hit rejected: health {hp:0.0} -> {body.healthComponent.health:0.0}, invincible {body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)}");
Say($"swapped from {from} to {body.footPosition} ({Vector3.Distance(from, body.footPosition):0.0} m), {Vector3.Distance(enemy.transform.position, body.footPosition):0.0} m from the attacker");
// This counts spawned effects whose instance name starts with NinjaSmoke, the prefab built above
// as NinjaSmokeEffect, and checks for any live object named LogCollider.
Say($"smoke bursts {EffectManager.spawned.Count(e => e.instance && e.instance.name.StartsWith("NinjaSmoke"))}, log tossed {Engine.allObjects.Any(o => o && o.name == "LogCollider")}");
body.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, damage = 30f, position = body.footPosition });
Run(0.6f);
body.healthComponent.TakeDamage(new DamageInfo { attacker = enemy.gameObject, damage = 10f, position = body.footPosition });
Say($"next hits: health {body.healthComponent.health:0.0} (invincible briefly, then hit)");

Say("-- kill credit");
// The value is read before the kill so the change can be printed.
float xp = mastery.GetXpFraction(mastery.activeForm);
enemy.isElite = true;
// 1000 damage takes the enemy's 100 health to 0, so TakeDamage raises the death event with go as
// attacker, whose body resolves to the master set up above.
enemy.healthComponent.TakeDamage(new DamageInfo { attacker = go, damage = 1000f, position = enemy.transform.position });
Say($"elite killed: alive {enemy.healthComponent.alive}, form {mastery.activeForm} xp {xp:P1} -> {mastery.GetXpFraction(mastery.activeForm):P1}, level {mastery.GetLevel(mastery.activeForm)}");

// The first bar spans x 20 to 300 and y Screen.height − 90 to − 72, so (30, Screen.height − 85)
// lies inside it.
Event.current.mousePosition = new Vector2(30f, Screen.height - 85f);
Run(0.02f);
Hud();
LocalUserManager.ClearUsers();
// With another body as local user, IsLocalBody is false for the ninja, so its bars and key hint
// stop drawing. This new body has no pool, so the start hook gives it no HUD.
LocalUserManager.AddUser(new LocalUser { cachedBody = Enemy("Commando", new Vector3(5f, 0.9f, 0f)) });
Run(0.02f);
Say($"local player on a body without a pool: {GUI.drawn.Count} HUD elements");
Say($"frames run {Time.frameCount}, engine errors {Engine.errors.Count}");

static void Say(string s) => Console.WriteLine($"[{Time.time,5:0.00}s] {s}");

static void Run(float seconds, Action perFrame = null) => Engine.Run(seconds, perFrame);

// Only Label entries are printed. The bars drawn as textures and the glow box are left out.
static void Hud() => Say("HUD: " + string.Join(" | ", GUI.drawn.Where(e => e.kind == "Label").Select(e => e.text)));

static void Box(string name, Vector3 center, Vector3 size)
{
    // SurfaceWalker's raycasts use LayerIndex.world.mask, so boxes made here are surfaces it can
    // find.
    var b = new GameObject(name) { layer = LayerIndex.world.intVal };
    b.transform.position = center;
    b.AddComponent<BoxCollider>().size = size;
}

static BuffDef Buff(string name)
{
    var b = ScriptableObject.CreateInstance<BuffDef>();
    b.name = name;
    return b;
}

static T Def<T>(string name, float recharge, Action<T> setup) where T : SkillDef, new()
{
    var d = ScriptableObject.CreateInstance<T>();
    d.skillName = name;
    d.baseRechargeInterval = recharge;
    // setup may be null, as it is for Substitution.
    setup?.Invoke(d);
    return d;
}

static CharacterBody Enemy(string name, Vector3 at)
{
    // This gives a collider and health but no master, motor or input, so a damage report with this
    // attacker has no attackerMaster.
    var e = new GameObject(name);
    e.transform.position = at;
    e.AddComponent<CapsuleCollider>().height = 1.8f;
    var b = e.AddComponent<CharacterBody>();
    e.AddComponent<HealthComponent>();
    return b;
}
