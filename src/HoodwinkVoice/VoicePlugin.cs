using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace HoodwinkVoice {
    /// <summary>
    /// What the BepInEx loader starts. The voice pack is read from the plug-in's own folder.
    /// </summary>
    [BepInPlugin("hoodwink.voice", "Hoodwink Voice", "1.0.0")]
    public sealed class VoicePlugin : BaseUnityPlugin {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Volume;
        private void Awake() {
            // Bound before the runtime starts, because VoiceAudio reads both while it loads.
            Enabled = Config.Bind("Voice", "Enabled", true, "Plays the voice lines; false mutes them.");
            Volume = Config.Bind("Voice", "Volume", 1f, "Voice volume, on top of the game's master and SFX volumes.");
            VoiceRuntime.Start(Path.GetDirectoryName(typeof(VoicePlugin).Assembly.Location), Logger);
            VoiceHooks.Install();
        }
        private void Update() { VoiceRuntime.Update(); }
        private void OnDestroy() { VoiceHooks.Remove(); VoiceRuntime.Dispose(); }
    }
}
