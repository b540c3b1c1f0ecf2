// Stand-in for the game's API (namespace RoR2): the body and the game state that the plug-in
// reads, and the game's events. Raising them is the host's part: a body's Start (run by the
// FrameDriver), ActivateSkill, HealthComponent.Kill and destroying the Run.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2 {
    public class CharacterBody : MonoBehaviour {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public event Action<GenericSkill> onSkillActivatedAuthority;
        public float level = 1f;
        public CharacterMaster master { get; set; }
        public bool isPlayerControlled { get; set; }
        public bool hasEffectiveAuthority { get; set; }
        public HealthComponent healthComponent { get { return GetComponent<HealthComponent>(); } }
        public CharacterMotor characterMotor { get { return GetComponent<CharacterMotor>(); } }
        public InputBankTest inputBank { get { return GetComponent<InputBankTest>(); } }
        public SkillLocator skillLocator { get { return GetComponent<SkillLocator>(); } }
        private void Start() { onBodyStartGlobal?.Invoke(this); }
        public void ActivateSkill(GenericSkill skill) { onSkillActivatedAuthority?.Invoke(skill); }
    }
    public class CharacterMaster : MonoBehaviour { }
    public class HealthComponent : MonoBehaviour {
        public bool alive { get; private set; } = true;
        /// <summary>
        /// Kill here only clears alive and at once raises the death event with a report naming just
        /// the victim body; the game's reports carry many more fields, such as the attacker and
        /// damage.
        /// </summary>
        public void Kill() { alive = false; GlobalEventManager.OnCharacterDeath(new DamageReport { victimBody = GetComponent<CharacterBody>() }); }
    }
    public class CharacterMotor : MonoBehaviour { public Vector3 velocity; public bool isGrounded; }
    public class InputBankTest : MonoBehaviour { public Vector3 moveVector; }
    public class SkillLocator : MonoBehaviour { public GenericSkill primary, utility, special; }
    public class GenericSkill : MonoBehaviour { }
    public sealed class DamageReport { public CharacterBody victimBody; }
    public static class GlobalEventManager {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        internal static void OnCharacterDeath(DamageReport report) { onCharacterDeathGlobal?.Invoke(report); }
    }
    public sealed class Run : MonoBehaviour {
        public static event Action<Run> onRunDestroyGlobal;
        private void OnDestroy() { onRunDestroyGlobal?.Invoke(this); }
    }
    public static class PauseManager { public static bool isPaused { get; set; } }
    public sealed class Console : MonoBehaviour {
        internal static readonly Dictionary<string, ConVar.BaseConVar> conVars = new Dictionary<string, ConVar.BaseConVar>();
        public static Console instance { get; private set; }
        private void Awake() { instance = this; }
        public ConVar.BaseConVar FindConVar(string name) { ConVar.BaseConVar found; conVars.TryGetValue(name, out found); return found; }
    }
}

namespace RoR2.ConVar {
    /// <summary>A console variable, registered with the console under its name when made.</summary>
    public class BaseConVar {
        private string value;
        public BaseConVar(string name, string defaultValue) { value = defaultValue; Console.conVars[name] = this; }
        public string GetString() { return value; }
        public void SetString(string newValue) { value = newValue; }
    }
}
