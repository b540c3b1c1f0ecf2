using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace HoodwinkVoice {
    /// <summary>
    /// Holds the loaded voice pack and decides by VoicePolicy which emitted cue plays. Without a
    /// pack every cue is ignored, so a refused pack leaves the game running with no voice.
    /// </summary>
    internal static class VoiceRuntime {
        private sealed class Pending { internal string cue; internal Transform source; internal float due; }
        private static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>(StringComparer.Ordinal);
        private static readonly List<Pending> pending = new List<Pending>();
        private static VoiceAudio audio;
        private static ManualLogSource log;
        private static int current;
        private static string currentCue;
        internal static void Start(string folder, ManualLogSource logger) {
            log = logger;
            try {
                audio = new VoiceAudio(folder, logger);
                log.LogInfo("Hoodwink voice loaded " + audio.EventCount + " voice events and " + audio.ClipCount + " clips.");
            } catch (Exception error) {
                // VoiceAudio refuses the whole pack; the plug-in stays loaded and silent.
                log.LogError("Hoodwink voice pack refused: " + error.GetType().Name + ": " + error.Message);
            }
        }
        internal static void Emit(string cue, Transform source, float delay) {
            if (audio == null || !audio.HasEvent(cue) || !source) return;
            if (delay > 0f) pending.Add(new Pending { cue = cue, source = source, due = Time.unscaledTime + delay });
            else Play(cue);
        }
        private static void Play(string cue) {
            VoicePolicy.Rule rule = VoicePolicy.Rules[cue];
            float last;
            // Unscaled time, so a paused or slowed game does not stretch a cooldown.
            if (lastPlayed.TryGetValue(cue, out last) && Time.unscaledTime - last < rule.Cooldown) return;
            if (current != 0 && audio.IsPlaying(current)) {
                if (rule.Priority <= VoicePolicy.Rules[currentCue].Priority) return;
                audio.Stop(current);
            }
            int handle = audio.Play(cue);
            if (handle == 0) return;
            current = handle; currentCue = cue; lastPlayed[cue] = Time.unscaledTime;
            log.LogDebug("Hoodwink voice plays " + cue);
        }
        internal static void Update() {
            if (audio == null) return;
            // A held cue whose source is gone by its time is dropped.
            for (int i = 0; i < pending.Count;) {
                Pending cue = pending[i];
                if (Time.unscaledTime < cue.due) { i++; continue; }
                pending.RemoveAt(i);
                if (cue.source) Play(cue.cue);
            }
            audio.Update();
        }
        internal static void StopAll() { pending.Clear(); if (audio != null) audio.StopAll(); }
        internal static void Dispose() {
            if (audio != null) audio.Dispose();
            audio = null; current = 0; pending.Clear(); lastPlayed.Clear();
        }
    }
}
