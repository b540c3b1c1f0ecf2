using RoR2;
using UnityEngine;

namespace HoodwinkVoice {
    internal static class VoiceOwnership {
        /// <summary>
        /// Only a body that a player on this game instance controls.
        /// </summary>
        internal static bool IsLocalBody(CharacterBody body) { return body && body.isPlayerControlled && body.hasEffectiveAuthority; }
        /// <summary>
        /// The master's transform outlives the dying body, so the death line is not cut with it.
        /// </summary>
        internal static Transform DeathContext(CharacterBody body) { return body.master ? body.master.transform : body.transform; }
    }
}
