// Stand-in for the game the mod is loaded into: RoR2 (bodies, health and damage, input, skills and
// their state machines, models and skins, the camera, local users, sounds, resources), RoR2.UI
// (the HUD and its health bar), RoR2.Audio and RoR2.CameraModes, and EntityStates. Only what the
// mod and the example host call; the game's stats, physics, rendering and netcode are not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using R2API;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public string baseNameToken;
        // The stand-in's bodies stand with their origin at their feet.
        public Vector3 footPosition => transform.position;
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }

    /// <summary>Grounded as the host says; root motion moves the body on the next fixed update.</summary>
    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        public Vector3 rootMotion;

        void FixedUpdate()
        {
            // Adds the root motion straight to the position, with no collision or ground check.
            // The game's motor moves the body through its collision handling instead.
            transform.position += rootMotion;
            rootMotion = Vector3.zero;
        }
    }

    public class DamageInfo
    {
        public float damage;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public float damageDealt;
    }

    public interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public class HealthComponent : MonoBehaviour
    {
        // The game's stats give each body its health; every stand-in body starts with 100.
        public float fullHealth = 100f, health = 100f;
        public bool alive => health > 0f;

        public void TakeDamage(DamageInfo damageInfo)
        {
            // Takes the damage exactly as given, with no armor, shield or barrier in between. In
            // the game, these change what reaches health.
            health = Mathf.Max(0f, health - damageInfo.damage);
            var report = new DamageReport { damageInfo = damageInfo, victim = this, damageDealt = damageInfo.damage };
            foreach (var receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
        }

        public ButtonState skill1, skill2, skill3, skill4, jump;
        public Vector3 moveVector, aimDirection = Vector3.forward;
        /// <summary>
        /// The ray starts at the object's own position, where the game starts it at the input
        /// bank's aim origin.
        /// </summary>
        public Ray GetAimRay() => new Ray(transform.position, aimDirection);
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily _skillFamily;
        /// <summary>
        /// Always the family's first variant here, whatever variant a loadout would choose in the
        /// game.
        /// </summary>
        public SkillDef skillDef => _skillFamily.variants[0].skillDef;

        /// <summary>Puts the skill's state on its state machine when the one running there lets it in.</summary>
        public bool ExecuteIfReady()
        {
            var machine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            // No stock or cooldown is checked or spent here, unlike the game, where a skill that
            // is not ready does not execute.
            return machine && machine.SetInterruptState(EntityStateCatalog.InstantiateState(skillDef.activationState), skillDef.interruptPriority);
        }
    }

    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(SerializableEntityStateType type) => (EntityState)Activator.CreateInstance(type.stateType);
    }

    /// <summary>
    /// Runs one state at a time. A state asked for with SetNextState takes over at the machine's
    /// next update; the old one exits first.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) => gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType));

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (state != null && interruptPriority < state.GetMinimumInterruptPriority()) return false;
            SetNextState(newNextState);
            return true;
        }

        void Start() => SetState(EntityStateCatalog.InstantiateState(initialStateType));

        void Update()
        {
            if (nextState != null) SetState(nextState);
            state.Update();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state.FixedUpdate();
        }

        void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        void OnDestroy() => state?.OnExit();
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ChildLocator : MonoBehaviour
    {
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        public NameTransformPair[] transformPairs = new NameTransformPair[0];
        public Transform FindChild(string childName) => transformPairs.FirstOrDefault(p => p.name == childName).transform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }

    public class UnlockableDef : ScriptableObject { }

    /// <summary>
    /// What a skin names under its root object is found at the same path under the model it is
    /// applied to, so one skin serves the prefab's model, its copies and the display model.
    /// </summary>
    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement { }
        public struct MinionSkinReplacement { }
        public struct ProjectileGhostReplacement { }

        public SkinDef[] baseSkins;
        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        public void Apply(GameObject modelObject)
        {
            foreach (var activation in gameObjectActivations) Find(modelObject, activation.gameObject.transform)?.gameObject.SetActive(activation.shouldActivate);
            var characterModel = modelObject.GetComponent<CharacterModel>();
            if (characterModel) characterModel.baseRendererInfos = rendererInfos.Select(info => { info.renderer = Find(modelObject, info.renderer.transform)?.GetComponent<Renderer>(); return info; }).ToArray();
        }

        Transform Find(GameObject modelObject, Transform target)
        {
            var names = new List<string>();
            for (var t = target; t && t != rootObject.transform; t = t.parent) names.Insert(0, t.name);
            return names.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", names));
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken;
    }

    public class CharacterCameraParams : ScriptableObject { }

    public class CameraTargetParams : MonoBehaviour
    {
        public CharacterCameraParams cameraParams;
    }

    public class LocalUser
    {
        public bool isUIFocused;
    }

    public static class LocalUserManager
    {
        /// <summary>Stand-in only: the one player at this machine; a test empties it as a dedicated server has it.</summary>
        public static readonly List<LocalUser> localUsersList = new List<LocalUser> { new LocalUser() };
        public static readonly IReadOnlyList<LocalUser> readOnlyLocalUsersList = localUsersList.AsReadOnly();
    }

    public static class Util
    {
        /// <summary>Stand-in only: the sounds played, in order.</summary>
        public static readonly List<string> playedSounds = new List<string>();

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            // Nothing is played: the name is only recorded, and the count of recorded sounds comes
            // back where the game returns the sound engine's playing id.
            playedSounds.Add(soundString);
            Debug.Log("[Sound] " + soundString + " on " + gameObject.name);
            return (uint)playedSounds.Count;
        }

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkIdentity.live.TryGetValue(networkInstanceId.Value, out var found) ? found : null;
    }

    public struct LayerIndex
    {
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public int intVal;
        public LayerMask mask => 1 << intVal;
    }

    /// <summary>The game's resources: each shader path gives a shader of that name, and nothing else is there.</summary>
    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => typeof(T) == typeof(Shader) ? (T)(UnityEngine.Object)new Shader { name = path } : null;
    }

    public static class Language
    {
        public static string GetString(string token) => LanguageAPI.tokens.TryGetValue(token, out var text) ? text : token;
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority;
        public int baseMaxStock, rechargeStock, requiredStock, stockToConsume;
        public float baseRechargeInterval;
        public bool resetCooldownTimerOnUse, mustKeyPress, isCombatSkill, cancelSprintingOnActivation, fullRestockOnAssign, beginSkillCooldownOnSkillEnd, canceledFromSprinting, forceSprintDuringState;
        public string[] keywordTokens;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = new Variant[0];
    }
}

namespace RoR2.UI
{
    using TMPro;
    using UnityEngine.UI;

    public class HUD : MonoBehaviour
    {
        public static event Action<HUD> onHudTargetChangedGlobal;
        public HealthBar healthBar;
        public GameObject targetBodyObject;
        GameObject shownBodyObject;

        void Update()
        {
            if (targetBodyObject == shownBodyObject) return;
            shownBodyObject = targetBodyObject;
            onHudTargetChangedGlobal?.Invoke(this);
        }
    }

    public class HealthBarStyle : ScriptableObject
    {
        public struct BarStyle
        {
            public Sprite sprite;
        }

        public BarStyle trailingOverHealthBarStyle;
    }

    public class HealthBar : MonoBehaviour
    {
        public RectTransform barContainer;
        public TextMeshProUGUI currentHealthText, fullHealthText;
        public HealthBarStyle style;
#pragma warning disable 0169 // set in the HUD's prefab; the host sets them as that prefab has them
        Image criticallyHurtImage, deadImage;
        RectTransform eliteBackdropRectTransform;
#pragma warning restore 0169
    }

    public class SpriteAsNumberManager : MonoBehaviour
    {
        public int currentValue, maxValue;

        public void SetHitPointValues(int currentHp, int maxHp)
        {
            currentValue = currentHp;
            maxValue = maxHp;
        }
    }
}

namespace RoR2.Audio
{
    /// <summary>Nothing of it is called: SettGoldAura.cs imports the namespace.</summary>
    public class LoopSoundDef : ScriptableObject { }
}

namespace RoR2.CameraModes
{
    /// <summary>Nothing of it is called: Taunt.cs imports the namespace.</summary>
    public abstract class CameraModeBase { }
}

namespace EntityStates
{
    using RoR2;

    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age, fixedAge;

        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected bool isAuthority => GetComponent<NetworkIdentity>().hasAuthority;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();
        protected ModelLocator modelLocator => GetComponent<ModelLocator>();
        protected CameraTargetParams cameraTargetParams => GetComponent<CameraTargetParams>();
        protected T GetComponent<T>() => outer.GetComponent<T>();
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() => age += Time.deltaTime;
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator() => GetModelTransform() ? GetModelTransform().GetComponent<Animator>() : null;
        protected ChildLocator GetModelChildLocator() => GetModelTransform() ? GetModelTransform().GetComponent<ChildLocator>() : null;
        protected Transform FindModelChild(string childName) => GetModelChildLocator() ? GetModelChildLocator().FindChild(childName) : null;
        /// <summary>
        /// Reads the input bank with no null check, so a body without one throws here; the game's
        /// state falls back to a ray along the body's forward.
        /// </summary>
        protected Ray GetAimRay() => inputBank.GetAimRay();

        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var animator = GetModelAnimator();
            if (animator) animator.Play(animationStateName, animator.GetLayerIndex(layerName));
        }
    }

    public class BaseState : EntityState { }

    public class Idle : EntityState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    /// <summary>The main state of a player's body: on authority, a held skill button executes its skill.</summary>
    public class GenericCharacterMain : BaseState
    {
        /// <summary>
        /// Only skill buttons are handled; the game's main state also moves, jumps and sprints the
        /// body.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !skillLocator) return;
            HandleSkill(skillLocator.primary, inputBank.skill1);
            HandleSkill(skillLocator.secondary, inputBank.skill2);
            HandleSkill(skillLocator.utility, inputBank.skill3);
            HandleSkill(skillLocator.special, inputBank.skill4);
        }

        static void HandleSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (skill && button.down) skill.ExecuteIfReady();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
