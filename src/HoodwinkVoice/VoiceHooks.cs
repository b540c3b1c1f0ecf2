using System.Collections.Generic;
using RoR2;

namespace HoodwinkVoice {
    /// <summary>
    /// Puts a VoiceBody on every player's body and remembers whose master died, so that master's
    /// next body says respawn. A run's end forgets the deaths.
    /// </summary>
    internal static class VoiceHooks {
        private static readonly HashSet<CharacterMaster> deadMasters = new HashSet<CharacterMaster>();
        internal static void Install() {
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
            Run.onRunDestroyGlobal += OnRunDestroy;
        }
        internal static void Remove() {
            CharacterBody.onBodyStartGlobal -= OnBodyStart;
            GlobalEventManager.onCharacterDeathGlobal -= OnCharacterDeath;
            Run.onRunDestroyGlobal -= OnRunDestroy;
            deadMasters.Clear();
        }
        /// <summary>
        /// True once after the body's master died.
        /// </summary>
        internal static bool BeginLocalBody(CharacterBody body) { return body.master && deadMasters.Remove(body.master); }
        internal static void RememberDeath(CharacterBody body) { if (body.master) deadMasters.Add(body.master); }
        // VoiceBody keeps to the local body itself.
        private static void OnBodyStart(CharacterBody body) { if (body.isPlayerControlled) body.gameObject.AddComponent<VoiceBody>(); }
        private static void OnCharacterDeath(DamageReport report) {
            VoiceBody voice = report.victimBody ? report.victimBody.GetComponent<VoiceBody>() : null;
            if (voice) voice.ReportDeath();
        }
        private static void OnRunDestroy(Run run) { deadMasters.Clear(); VoiceRuntime.StopAll(); }
    }
}
