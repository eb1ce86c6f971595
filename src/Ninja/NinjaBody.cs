using System;
using EntityStates;
using UnityEngine;
using RoR2;
using SurvivorFramework.Mastery;
using SurvivorFramework.Net;
using SurvivorFramework.Resources;

namespace SurvivorFramework.Ninja
{
    /// <summary>All the ninja-body locomotion tuning, so bodies differ ONLY by values here.
    /// Every multiplier and every animation is an instance field.</summary>
    public class NinjaSettings
    {
        public Func<EntityState, bool> primarySlowActive;
        public string empty = "BufferEmpty";
        public string layer = "FullBody, Override";        // layer token for SetAnim
        public string chargePose = "JumpCharge", leapPose = "JumpLeap", fallPose = "FallIdle";
        public string wallFlip = "JumpFlip"; public float leapClipSeconds = 0.5f, wallFlipSeconds = 0.6f;
        public string airJump;
        public GameObject spawnSmoke;

        // Movement animation smoothing
        public Func<float> walkSmoothing = () => 0.023f;

        // Jump charge / leap / landing
        public Func<float> tapThreshold = () => 0.15f, chargedMax = () => 1.2f,
            chargeMoveMult = () => 0.0f;

        // Speed-redirect parameters
        public Func<float> leapSpeedMin = () => 28f, leapSpeedMax = () => 58f, leapSpeedPerMastery = () => 1f,
            leapSpeedCap = () => 95f, leapSprintMult = () => 1.3f, leapMinPitch = () => 25f,
            leapGravity = () => 1f, leapDrag = () => 0.6f, leapAirControl = () => 6f,
            leapMaxTime = () => 4f;

        // Primary move damper
        public Func<float> primaryMoveMult = () => 0.35f;

        public Func<EntityState, bool> isPrimaryAttack = _ => false;
        public Func<EntityState, bool> ownsFullBody = _ => false;
    }

    // Generic ninja body component.
    [DisallowMultipleComponent]
    public class NinjaBody : MonoBehaviour
    {
        public NinjaSettings settings = new NinjaSettings();
        // Host-provided total mastery.
        public Func<int> totalMastery;

        // Set BY the hosted body components (behavior lives where the state types live).
        [NonSerialized] public bool fallPoseRequested;
    }

    // Chakra resource for the ninja body. Holding the charge key refills the pool faster,
    // slows movement and blocks skills. A host sets the providers below.
    [RequireComponent(typeof(ResourcePool), typeof(SurvivorFramework.Mastery.MasteryTracker))]
    public class NinjaChakra : MonoBehaviour
    {
        public static readonly Color ChakraBlue = new Color(0.3f, 0.6f, 1f);

        public Func<KeyCode> hintKey;                      // bar hover text (host owns its binding)
        // Overrides the mastery tier used for max/regen scaling.
        // Null = the MasteryTracker's total mastery.
        public Func<int> poolMastery;

        // Fires when charging starts (true) or stops (false).
        public event Action<bool> onChargeChanged;

        // Skill pipeline lock (host mods). While above 0, charging and skills are blocked.
        [NonSerialized] public int skillLock;

        public Func<bool> chargeKeyHeld = () => false;
        public Func<float> chargeRate = () => 20f;
        public Func<float> chargeMoveMult = () => 0.65f;
        public Func<float> poolBase = () => 100f;
        public Func<float> poolPerMastery = () => 15f;
        public Func<float> regenBase = () => 3f;
        public Func<float> regenPerMastery = () => 0.5f;

        public ResourcePool chakra { get; private set; }
        public MasteryTracker mastery { get; private set; }
        public bool isCharging { get; private set; }

        // The animation layer/state played while charging. Empty layer -> nothing is played.
        public string chargeLayer = "FullBody, Override";
        public string chargeState = "ChakraCharge";
        public string emptyState = "BufferEmpty";

        private CharacterBody body;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            chakra = GetComponent<ResourcePool>();
            mastery = GetComponent<MasteryTracker>();

            chakra.displayName = "Chakra";
            chakra.barColor = ChakraBlue;
            chakra.glowProvider = () => isCharging;
            // Tier 1 gives poolBase; tier 3 with the defaults gives 100 + 15 * 2 = 130.
            chakra.maxProvider = () => poolBase() + poolPerMastery() * (poolTier() - 1);
            // Tier 3 with the defaults gives 3 + 0.5 * 2 = 4 per second.
            chakra.regenProvider = () => regenBase() + regenPerMastery() * (poolTier() - 1);
        }

        private int poolTier()
        {
            // Never below 1, so the (tier - 1) terms above stay non-negative even when mastery
            // reports 0.
            return Mathf.Max(1, poolMastery != null ? poolMastery() : mastery ? mastery.totalMastery : 1);
        }

        // Reads local input and toggles state on transitions only (no per-frame SetAnim).
        private void Update()
        {
            // Input is read only on the authority side, which is also the only side whose pool
            // ticks.
            if (!body || !body.hasEffectiveAuthority) return;
            bool wanted = false;
            // A throwing host provider counts as not wanting to charge, so an active charge stops
            // instead of sticking.
            try
            {
                wanted = skillLock <= 0
                    && body.healthComponent && body.healthComponent.alive
                    && UiFree()
                    && chargeKeyHeld();
            }
            catch (Exception e) { Debug.LogError("[SurvivorFramework] NinjaChakra key: " + e); }
            // Acting only on a change keeps stats, animation and the event from being reapplied
            // every frame.
            if (wanted == isCharging) return;
            isCharging = wanted;
            // Needed so the move-speed hook below re-reads isCharging.
            body.MarkAllStatsDirty();
            if (!string.IsNullOrEmpty(chargeLayer))
                AnimSync.Play(body, chargeLayer, isCharging ? chargeState : emptyState, 0.15f);
            onChargeChanged?.Invoke(isCharging);
        }

        private bool UiFree()
        {
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null || user.isUIFocused
                || (user.cachedBody && user.cachedBody != body)) return false;
            return !PauseManager.isPaused;
        }

        // Regen must tick in FixedUpdate (time-coupled, not frame-coupled).
        private void FixedUpdate()
        {
            if (isCharging)
                chakra.pendingRateThisTick += chargeRate();
        }

        internal static void InstallHooks()
        {
            // While charging, the body's move speed is reduced.
            R2API.RecalculateStatsAPI.GetStatCoefficients += (sender, args) =>
            {
                var nc = sender ? sender.GetComponent<NinjaChakra>() : null;
                if (nc && nc.isCharging)
                {
                    // Clamped to at least 0.05, so the added reduction is at most 1/0.05 - 1 = 19.
                    float m = Mathf.Clamp(nc.chargeMoveMult(), 0.05f, 1f);
                    // Adding 1/m - 1 makes this alone scale speed by m. For example, 0.65 adds
                    // about 0.54, which gives roughly 65% speed.
                    args.moveSpeedReductionMultAdd += 1f / m - 1f;
                }
            };
            // Charging or a held skill lock blocks every skill.
            On.RoR2.GenericSkill.CanExecute += (orig, self) =>
            {
                if (self.characterBody)
                {
                    var chakra = self.characterBody.GetComponent<NinjaChakra>();
                    // Checked before orig, so the lock also blocks skills that would otherwise be
                    // ready.
                    if (chakra && (chakra.isCharging || chakra.skillLock > 0))
                        return false;
                }
                return orig(self);
            };
        }
    }
}
