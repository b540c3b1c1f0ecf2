/*
 * Loads a JSON map of voice events and their WAV clips from one directory, checks each event
 * against VoicePolicy.Rules, and plays a randomly chosen variant of an event through a
 * NativePcmOutput. Construction throws on non-Windows platforms or on any invalid map entry or
 * clip, and it starts the output thread only when a graphics device exists. Update is meant to be
 * called regularly. It rereads the game's console volume settings at most every 0.1 s of unscaled
 * time, mirrors the game's pause and window focus into the output's pause and mute controls, and
 * logs each new output error once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HoodwinkSurvivor.Audio;
using BepInEx.Logging;
using RoR2;
using UnityEngine;

namespace HoodwinkVoice {
    internal sealed class VoiceAudio : IDisposable {
        /// <summary>
        /// JsonUtility fills this structure, so its fields stay public and serializable.
        /// </summary>
        [Serializable] private sealed class EventFile { public string language = ""; public EventDef[] events = Array.Empty<EventDef>(); }
        /// <summary>
        /// loaded and lastVariant are runtime state excluded from JSON, and a lastVariant of -1
        /// means no variant has played yet.
        /// </summary>
        [Serializable] internal sealed class EventDef { public string id = ""; public string[] clips = Array.Empty<string>(); public float volume = 1f, pitchMin = 1f, pitchMax = 1f; [NonSerialized] internal NativeAudioClip[] loaded; [NonSerialized] internal int lastVariant = -1; }
        private readonly NativePcmOutput output;
        private readonly ManualLogSource log;
        private readonly Dictionary<string, EventDef> events = new Dictionary<string, EventDef>(StringComparer.Ordinal);
        private readonly System.Random random = new System.Random();
        private float nextSettingsRead;
        private string reportedError = "";
        internal int ClipCount { get; }
        internal int EventCount { get { return events.Count; } }
        internal bool IsPlaying(int handle) { return output.IsPlaying(handle); }
        internal bool HasEvent(string cue) { return cue != null && events.ContainsKey(cue); }
        /// <summary>
        /// Fractions in [0, 1] taken from console settings; each keeps its previous value when its
        /// setting cannot be read.
        /// </summary>
        private float master = 1f, sfx = 1f;
        private bool focusedOnly;
        internal VoiceAudio(string directory, ManualLogSource logger) {
            log = logger;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Hoodwink voice output requires Windows.");
            EventFile file = JsonUtility.FromJson<EventFile>(File.ReadAllText(Path.Combine(directory, "voice_events.json")));
            // The map must declare language "en" and hold 1 to 64 events.
            if (file == null || file.events == null || file.language != "en" || file.events.Length < 1 || file.events.Length > 64) throw new InvalidDataException("Invalid English voice event map.");
            Dictionary<string, NativeAudioClip> loadedClips = new Dictionary<string, NativeAudioClip>(StringComparer.Ordinal);
            foreach (EventDef event_ in file.events) {
                // Each event needs a nonempty id that is unique and present in VoicePolicy.Rules,
                // 1 to 32 clips, a finite volume from 0 to 4, and finite pitch bounds within 0.1
                // to 4 with min no greater than max.
                if (string.IsNullOrEmpty(event_.id) || events.ContainsKey(event_.id) || event_.clips == null || event_.clips.Length < 1 || event_.clips.Length > 32 || !VoicePolicy.Rules.ContainsKey(event_.id) || !Finite(event_.volume) || event_.volume < 0f || event_.volume > 4f || !Finite(event_.pitchMin) || !Finite(event_.pitchMax) || event_.pitchMin < .1f || event_.pitchMax > 4f || event_.pitchMin > event_.pitchMax)
                    throw new InvalidDataException("Invalid voice descriptor: " + event_.id);
                event_.loaded = new NativeAudioClip[event_.clips.Length];
                for (int i = 0; i < event_.clips.Length; i++) {
                    string filename = event_.clips[i];
                    // A clip name must be a bare filename with no directory part, starting with
                    // voice_hw_ and ending in .wav.
                    if (filename != Path.GetFileName(filename) || !filename.StartsWith("voice_hw_", StringComparison.Ordinal) || !filename.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid voice filename.");
                    NativeAudioClip clip;
                    // A clip listed by several events is decoded only once.
                    if (!loadedClips.TryGetValue(filename, out clip)) { clip = NativeAudioClip.Load(Path.Combine(directory, filename)); loadedClips.Add(filename, clip); }
                    event_.loaded[i] = clip;
                }
                events.Add(event_.id, event_);
            }
            // Ids are unique and each one is in Rules, so equal counts mean every rule has an
            // event.
            if (events.Count != VoicePolicy.Rules.Count) throw new InvalidDataException("Missing expected voice response group.");
            ClipCount = loadedClips.Count;
            output = new NativePcmOutput();
            // With a null graphics device the output is created but never started, so played
            // voices are queued without ever being mixed.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null) output.Start();
            Update();
        }
        internal int Play(string cue) {
            EventDef event_;
            if (!events.TryGetValue(cue, out event_)) return 0;
            int index = 0;
            if (event_.loaded.Length > 1) {
                // Avoids repeating the previous variant. With 3 clips and last variant 1, Next(2)
                // yields 0 or 1, and 1 is shifted to 2, so the result is 0 or 2.
                index = random.Next(event_.loaded.Length - (event_.lastVariant >= 0 ? 1 : 0));
                if (event_.lastVariant >= 0 && index >= event_.lastVariant) index++;
            }
            float pitch = event_.pitchMin + (event_.pitchMax - event_.pitchMin) * (float)random.NextDouble();
            // Plays centred, non-looping and unprotected, so when the output is full this voice
            // can be evicted.
            int handle = output.Play(cue, event_.loaded[index], pitch, event_.volume, 1f, 1f, false, false);
            // lastVariant changes only when playback actually started.
            if (handle != 0) event_.lastVariant = index;
            return handle;
        }
        internal void Stop(int handle) { output.Stop(handle, 0f); }
        internal void StopAll() { output.StopAll(); }
        internal void Update() {
            if (Time.unscaledTime >= nextSettingsRead) {
                // The console stores percentages, so a setting of 50 becomes 0.5.
                master = Mathf.Clamp01(Setting("volume_master", master * 100f) / 100f);
                sfx = Mathf.Clamp01(Setting("volume_sfx", sfx * 100f) / 100f);
                focusedOnly = Setting("audio_focused_only", focusedOnly ? 1f : 0f) != 0f;
                nextSettingsRead = Time.unscaledTime + .1f;
            }
            // A near-zero time scale counts as a pause as well as the game's own pause flag.
            bool vanillaPause = PauseManager.isPaused || Time.timeScale <= .0001f;
            bool mute = !VoicePlugin.Enabled.Value || focusedOnly && !Application.isFocused;
            // SetControls clamps this combined volume to [0, 1].
            output.SetControls(master * sfx * .4f * VoicePlugin.Volume.Value, vanillaPause, mute);
            string error = output.LastError;
            if (error.Length > 0 && error != reportedError) { reportedError = error; log.LogWarning("Hoodwink voice output: " + error); }
        }
        private static float Setting(string name, float previous) {
            RoR2.Console console = RoR2.Console.instance;
            RoR2.ConVar.BaseConVar value = console ? console.FindConVar(name) : null;
            float parsed;
            // Falls back to the previous value when the console or setting is missing, or when the
            // text is not a finite invariant-culture number.
            return value != null && float.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) && Finite(parsed) ? parsed : previous;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public void Dispose() { output.Dispose(); }
    }
}
