// Stand-in for the game's bodies (RoR2): CharacterBody (base and computed stats through R2API's stat
// hook, buffs and timed buffs, foot position), HealthComponent (damage through the On.RoR2 TakeDamage
// hook chain, death events), damage records, masters with minion ownership, and the buff catalog.
using System;
using System.Collections.Generic;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    // Creating a BuffDef registers it in BuffCatalog under the next index.
    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex;
        public bool canStack;

        /// <summary>
        /// This stub gives a BuffDef its index as soon as it is created. In the game, BuffCatalog
        /// assigns indices when it is initialised from the registered buff definitions.
        /// </summary>
        public BuffDef() { buffIndex = BuffCatalog.Register(this); }
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;

        internal static BuffIndex Register(BuffDef def)
        {
            defs.Add(def);
            return (BuffIndex)(defs.Count - 1);
        }

        public static BuffIndex FindBuffIndex(string buffName)
        {
            foreach (var d in defs) if (d.name == buffName) return d.buffIndex;
            return BuffIndex.None;
        }
    }

    public class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = new BuffDef { name = "HiddenInvincibility" };
        }
    }

    public class CharacterBody : NetworkBehaviour
    {
        public float baseMoveSpeed = 7f, baseDamage = 12f, baseAttackSpeed = 1f, baseArmor, baseRegen = 1f, baseMaxHealth = 100f;
        public float jumpPower = 15f, acceleration = 80f;
        public int maxJumpCount = 1;
        public GameObject masterObject;

        public float moveSpeed { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float armor { get; private set; }
        public float regen { get; private set; }
        // No stat hook touches health, so it is always the base value.
        public float maxHealth => baseMaxHealth;

        /// <summary>
        /// Both flags default to true here and can be set directly. In the game they follow from
        /// network authority and from the body's master.
        /// </summary>
        public bool hasEffectiveAuthority { get; set; } = true;
        public bool isPlayerControlled { get; set; } = true;
        public bool isElite { get; set; }
        public bool isBoss { get; set; }
        public bool isSprinting { get; set; }

        public static event Action<CharacterBody> onBodyStartGlobal;

        class TimedBuff { public BuffIndex index; public float timer; }
        Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        List<TimedBuff> timedBuffs = new List<TimedBuff>();
        bool statsDirty;

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;

        public Vector3 footPosition
        {
            get
            {
                var c = GetComponent<CapsuleCollider>();
                // Along the body's own up, so a body turned to stand on a wall has its feet on the wall.
                return transform.position - transform.up * (c ? (c.height * 0.5f - c.center.y) * transform.lossyScale.y : 0f);
            }
        }

        public float radius
        {
            get
            {
                var c = GetComponent<CapsuleCollider>();
                return c ? c.radius : 1f;
            }
        }

        public void MarkAllStatsDirty() => statsDirty = true;

        /// <summary>
        /// Only base values and the R2API hook count here. The game also scales these stats by
        /// level and items.
        /// </summary>
        public void RecalculateStats()
        {
            statsDirty = false;
            var a = RecalculateStatsAPI.Raise(this);
            moveSpeed = baseMoveSpeed * (1f + a.moveSpeedMultAdd) / (1f + a.moveSpeedReductionMultAdd);
            damage = baseDamage * (1f + a.damageMultAdd);
            attackSpeed = baseAttackSpeed * (1f + a.attackSpeedMultAdd);
            armor = baseArmor + a.armorAdd;
            regen = baseRegen + a.baseRegenAdd;
        }

        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;
        int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out var n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType == BuffIndex.None) return;
            buffs[buffType] = Mathf.Max(0, newCount);
            MarkAllStatsDirty();
        }

        public void AddBuff(BuffDef buffDef)
        {
            if (buffDef && (buffDef.canStack || !HasBuff(buffDef))) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);
        }

        // Adds a stack that goes when its time runs out; a non-stacking buff already timed only refreshes.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            var timed = buffDef.canStack ? null : timedBuffs.Find(t => t.index == buffDef.buffIndex);
            if (timed != null)
            {
                timed.timer = Mathf.Max(timed.timer, duration);
                return;
            }
            AddBuff(buffDef);
            timedBuffs.Add(new TimedBuff { index = buffDef.buffIndex, timer = duration });
        }

        void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var t = timedBuffs[i];
                if ((t.timer -= Time.fixedDeltaTime) > 0f) continue;
                timedBuffs.RemoveAt(i);
                SetBuffCount(t.index, GetBuffCount(t.index) - 1);
            }
            if (statsDirty) RecalculateStats();
        }

        protected internal override void OnCloned()
        {
            buffs = new Dictionary<BuffIndex, int>(buffs);
            timedBuffs = timedBuffs.ConvertAll(t => new TimedBuff { index = t.index, timer = t.timer });
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        public CharacterBody body;
        public float health;

        public float fullHealth => body ? body.maxHealth : 100f;
        public bool alive => health > 0f;
        public float Networkhealth { get => health; set => health = value; }

        void Awake() => body = GetComponent<CharacterBody>();

        void Start()
        {
            if (health == 0f) health = fullHealth;
        }

        public void TakeDamage(DamageInfo damageInfo) =>
            On.RoR2.HealthComponent.CallTakeDamage(this, damageInfo, (self, info) => self.TakeDamageOrig(info));

        void TakeDamageOrig(DamageInfo damageInfo)
        {
            // Damage is taken in full here, with no reduction from armor as in the game. Nothing
            // in this stub regenerates health from regen either.
            if (damageInfo.rejected || body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            bool wasAlive = alive;
            health = Mathf.Max(0f, health - damageInfo.damage);
            if (wasAlive && !alive) GlobalEventManager.OnCharacterDeath(new DamageReport(damageInfo, this, damageInfo.damage));
        }

        public void Suicide()
        {
            if (!alive) return;
            float dealt = health;
            health = 0f;
            GlobalEventManager.OnCharacterDeath(new DamageReport(new DamageInfo { damage = dealt, position = transform.position }, this, dealt));
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage;
        public Vector3 position;
        public bool rejected;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public GameObject attacker;
        public CharacterBody attackerBody;
        public CharacterMaster attackerMaster;
        public HealthComponent victim;
        public CharacterBody victimBody;
        public DamageInfo damageInfo;
        public float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            victimBody = victim ? victim.body : null;
        }
    }

    public class DotController : NetworkBehaviour
    {
        public enum DotIndex { None = -1, Bleed, Burn }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void OnCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        GameObject bodyInstance;

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public CharacterBody GetBody() => bodyInstance ? bodyInstance.GetComponent<CharacterBody>() : null;

        // The copy is activated after its master is set, so a prefab kept inactive spawns live.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            bodyInstance = Instantiate(bodyPrefab);
            bodyInstance.transform.SetPositionAndRotation(position, rotation);
            var body = bodyInstance.GetComponent<CharacterBody>();
            if (body) body.masterObject = gameObject;
            bodyInstance.SetActive(true);
            return body;
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public void SetOwner(CharacterMaster newOwnerMaster) => ownerMaster = newOwnerMaster;
    }
}
