using System;
using System.Collections.Generic;

namespace HoodwinkVoice {
    internal static class VoicePolicy {
        internal sealed class Rule {
            /// <summary>
            /// A playing line is cut only by a cue of higher Priority. Cooldown is in seconds of
            /// unscaled time between two plays of the same cue.
            /// </summary>
            internal readonly int Priority; internal readonly float Cooldown;
            internal Rule(int priority, float cooldown) { Priority = priority; Cooldown = cooldown; }
        }
        /// <summary>
        /// One rule per cue VoiceBody emits; VoiceAudio requires exactly one event per id. Death and
        /// respawn outrank all; the frequent move and attack rank lowest and wait longest.
        /// </summary>
        internal static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>(StringComparer.Ordinal) {
            { "death", new Rule(5, 1f) }, { "respawn", new Rule(5, 1f) }, { "spawn", new Rule(4, 1f) }, { "levelup", new Rule(3, 2f) },
            { "r_charge", new Rule(2, 4f) }, { "scurry", new Rule(2, 4f) }, { "attack", new Rule(1, 8f) }, { "move", new Rule(1, 12f) },
        };
    }
}
