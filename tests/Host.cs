using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HoodwinkSurvivor.Audio;
using RoR2;
using UnityEngine;

// The plug-in's state is static, as in the game, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace HoodwinkVoice.Tests {
    /// <summary>
    /// The host's part for a test: Windows, the game's console and settings, the plug-in as the
    /// loader starts it from its folder, and player bodies. Disposing ends all and restores the pack.
    /// </summary>
    public abstract class Host : IDisposable {
        internal static readonly string Folder = Path.GetDirectoryName(typeof(VoicePlugin).Assembly.Location);
        internal static readonly string ShippedMap = File.ReadAllText(Path.Combine(Folder, "voice_events.json"));
        protected readonly StringWriter Log = new StringWriter();
        private readonly List<GameObject> objects = new List<GameObject>();
        static Host() { new GameObject().AddComponent<RoR2.Console>(); }
        protected Host() {
            WindowsStandIn.ReportWin32NT();
            System.Console.SetOut(Log);
            new RoR2.ConVar.BaseConVar("volume_master", "100"); new RoR2.ConVar.BaseConVar("volume_sfx", "100"); new RoR2.ConVar.BaseConVar("audio_focused_only", "0");
            PauseManager.isPaused = false; Application.isFocused = true;
        }
        protected static void Set(string name, string value) { RoR2.Console.instance.FindConVar(name).SetString(value); }
        protected GameObject Track(GameObject gameObject) { objects.Add(gameObject); return gameObject; }
        /// <summary>Starts the plug-in, with the given voice_events.json beside it in place of the shipped one.</summary>
        protected void StartPlugin(string map = null) {
            if (map != null) File.WriteAllText(Path.Combine(Folder, "voice_events.json"), map);
            Track(new GameObject()).AddComponent<VoicePlugin>();
        }
        /// <summary>Every event plays voice_hw_tone.wav, a 0.1 s tone held at half scale.</summary>
        protected static string TonePack() {
            File.WriteAllBytes(Path.Combine(Folder, "voice_hw_tone.wav"), Wav(1, Enumerable.Repeat((short)16384, 800).ToArray()));
            return Regex.Replace(ShippedMap, @"voice_hw_\w+\.wav", "voice_hw_tone.wav");
        }
        internal static NativePcmOutput Mixer {
            get {
                object audio = typeof(VoiceRuntime).GetField("audio", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                return (NativePcmOutput)typeof(VoiceAudio).GetField("output", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(audio);
            }
        }
        protected static int Played(string cue) { int count; Mixer.PlayedEventCounts.TryGetValue(cue, out count); return count; }
        protected CharacterMaster Master() { return Track(new GameObject()).AddComponent<CharacterMaster>(); }
        /// <summary>A body of the master's, this player's own when local; it starts on the next frame.</summary>
        protected CharacterBody Body(CharacterMaster master, bool local) {
            GameObject gameObject = Track(new GameObject());
            CharacterBody body = gameObject.AddComponent<CharacterBody>();
            body.master = master; body.isPlayerControlled = true; body.hasEffectiveAuthority = local;
            gameObject.AddComponent<HealthComponent>(); gameObject.AddComponent<CharacterMotor>(); gameObject.AddComponent<InputBankTest>();
            SkillLocator skills = gameObject.AddComponent<SkillLocator>();
            skills.primary = gameObject.AddComponent<GenericSkill>(); skills.utility = gameObject.AddComponent<GenericSkill>(); skills.special = gameObject.AddComponent<GenericSkill>();
            return body;
        }
        protected static void Walk(CharacterBody body, float speed) {
            body.characterMotor.isGrounded = true;
            body.characterMotor.velocity = new Vector3(speed, 0f, 0f); body.inputBank.moveVector = new Vector3(Math.Sign(speed), 0f, 0f);
        }
        /// <summary>A 16-bit PCM WAV at 8 kHz; before is written ahead of the fmt chunk.</summary>
        internal static byte[] Wav(int channels, short[] samples, byte[] before = null) {
            MemoryStream stream = new MemoryStream(); BinaryWriter writer = new BinaryWriter(stream);
            writer.Write("RIFF"u8); writer.Write(0); writer.Write("WAVE"u8); writer.Write(before ?? new byte[0]);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)channels); writer.Write(8000); writer.Write(16000 * channels); writer.Write((short)(2 * channels)); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(samples.Length * 2); foreach (short sample in samples) writer.Write(sample);
            writer.Seek(4, SeekOrigin.Begin); writer.Write((int)stream.Length - 8);
            return stream.ToArray();
        }
        public void Dispose() {
            foreach (GameObject gameObject in objects) UnityEngine.Object.Destroy(gameObject);
            File.WriteAllText(Path.Combine(Folder, "voice_events.json"), ShippedMap);
            WindowsStandIn.ReportWin32NT();
        }
    }
}
