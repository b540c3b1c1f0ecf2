using System;
using System.Reflection;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace HoodwinkVoice.Tests {
    /// <summary>The plug-in as the loader starts it, inside the host stand-ins.</summary>
    public sealed class PluginTests : Host {
        /// <summary>
        /// A zero delay makes Emit play at once, so counts change before the 0.3 s run. The fresh
        /// object supplies a live source, without which Emit drops the cue.
        /// </summary>
        private void Speak(string cue) { VoiceRuntime.Emit(cue, Track(new GameObject()).transform, 0f); FrameDriver.Run(.3f); }

        [Fact]
        public void ShippedPackLoads() {
            StartPlugin();
            // Eight events match the eight cues in VoicePolicy.Rules.
            Assert.Contains("loaded 8 voice events and 8 clips", Log.ToString());
        }

        [Theory]
        [InlineData("\"en\"", "\"fr\"", true)]
        [InlineData("\"move\"", "\"jump\"", true)]
        [InlineData(".*\"move\".*\n", "", true)]
        [InlineData("voice_hw_move", "move", true)]
        [InlineData("voice_hw_move.wav", "voice_hw_eightbit.wav", true)]
        [InlineData("", "", false)]
        public void FaultyPackIsRefusedWholeAndTheGameGoesOnSilent(string fault, string replacement, bool windows) {
            // Byte 34 is the low byte of bits per sample, so this clip claims 8-bit. The fifth
            // case points the move event at it.
            byte[] eightBit = Wav(1, new short[] { 1, 2 }); eightBit[34] = 8;
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(Folder, "voice_hw_eightbit.wav"), eightBit);
            // Setting the field to null removes the Win32NT report that the Host constructor set.
            // In the last case the empty pattern leaves the map unchanged, so this is that case's
            // only fault.
            if (!windows) typeof(Environment).GetField("s_osVersion", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            StartPlugin(Regex.Replace(ShippedMap, fault, replacement));
            // A starting local body would say spawn. With the pack refused, no "plays" line may
            // reach the log.
            Body(Master(), true);
            FrameDriver.Run(.1f);
            Assert.Contains("[Error: Hoodwink Voice] Hoodwink voice pack refused", Log.ToString());
            Assert.DoesNotContain("plays", Log.ToString());
        }

        [Fact]
        public void HigherPriorityCutsAPlayingLineAndCooldownHoldsARepeat() {
            StartPlugin();
            // Attack plays first. Move has the same priority, 1, and finds attack playing, so it
            // is dropped. Levelup's priority 3 cuts attack, leaving levelup as the only active
            // event.
            VoiceRuntime.Emit("attack", Track(new GameObject()).transform, 0f);
            VoiceRuntime.Emit("move", Track(new GameObject()).transform, 0f);
            VoiceRuntime.Emit("levelup", Track(new GameObject()).transform, 0f);
            Assert.Equal(new[] { 1, 0, 1 }, new[] { Played("attack"), Played("move"), Played("levelup") });
            Assert.Equal(new[] { "levelup" }, Mixer.ActiveEventCounts.Keys);
            FrameDriver.Run(.3f);
            // This comes about 0.3 s after the first attack, far inside its 8 s cooldown, so the
            // repeat is held and the count stays 1.
            Speak("attack");
            Assert.Equal(1, Played("attack"));
            // One 8 s frame moves unscaled time past the attack cooldown in a single step, with no
            // wall-clock sleep.
            FrameDriver.Frame(8f);
            Speak("attack");
            Assert.Equal(2, Played("attack"));
        }

        [Fact]
        public void LocalBodysLifeSpeaksEveryCue() {
            StartPlugin();
            CharacterMaster master = Master();
            CharacterBody body = Body(master, true);
            FrameDriver.Run(.3f);
            // One second of grounded walking at speed 7, with input along x, covers the move cue.
            // Walk(body, 0) stops it before the next cue.
            Walk(body, 7f); FrameDriver.Run(1f); Walk(body, 0f);
            body.level = 2f; FrameDriver.Run(.3f);
            foreach (GenericSkill skill in new[] { body.skillLocator.primary, body.skillLocator.utility, body.skillLocator.special }) { body.ActivateSkill(skill); FrameDriver.Run(.3f); }
            // The body dies, is destroyed, and a new body of the same master follows. The expected
            // respawn, rather than a second spawn, rests on the death that VoiceHooks remembers
            // for that master.
            body.healthComponent.Kill(); FrameDriver.Run(.3f);
            UnityEngine.Object.Destroy(body.gameObject);
            Body(master, true); FrameDriver.Run(.3f);
            // The whole life spans about 3.1 s of unscaled time, under every cooldown of 4 s or
            // more. So exactly one play per cue also shows that none of those cues repeated.
            foreach (string cue in new[] { "spawn", "move", "levelup", "attack", "scurry", "r_charge", "death", "respawn" }) Assert.Equal(1, Played(cue));
        }

        [Fact]
        public void AnotherPlayersBodyIsSilent() {
            StartPlugin();
            // The body is player-controlled but lacks effective authority. VoiceHooks still gives
            // it a VoiceBody, as checked below, yet nothing plays because it is not a local body.
            CharacterBody body = Body(Master(), false);
            Walk(body, 7f); FrameDriver.Run(.5f);
            body.level = 2f; body.ActivateSkill(body.skillLocator.primary); body.healthComponent.Kill(); FrameDriver.Run(.1f);
            Assert.True(body.GetComponent<VoiceBody>());
            Assert.Empty(Mixer.PlayedEventCounts);
        }

        [Fact]
        public void RunEndForgetsDeathsAndStopsTheLines() {
            StartPlugin();
            // Destroying this Run raises onRunDestroyGlobal. VoiceHooks answers it by forgetting
            // deaths and stopping every line.
            GameObject run = Track(new GameObject()); run.AddComponent<Run>();
            CharacterMaster master = Master();
            CharacterBody body = Body(master, true);
            FrameDriver.Run(.3f);
            body.healthComponent.Kill();
            // FrameDriver's Destroy runs OnDestroy at once, so the death line is already stopped
            // with no frame in between.
            UnityEngine.Object.Destroy(run);
            Assert.Empty(Mixer.ActiveEventCounts);
            UnityEngine.Object.Destroy(body.gameObject);
            // A one-second frame gets past spawn's 1 s cooldown, so the next body's spawn is
            // counted instead of held.
            FrameDriver.Frame(1f);
            Body(master, true); FrameDriver.Run(.1f);
            // Two spawns and no respawn: the forgotten death turns the new body into a plain
            // spawn.
            Assert.Equal(new[] { 2, 1, 0 }, new[] { Played("spawn"), Played("death"), Played("respawn") });
        }

        [Fact]
        public void GameAndPluginVolumesScaleThePeak() {
            // TonePack points every event at a 0.1 s half-scale tone, so the peak is known in
            // advance.
            StartPlugin(TonePack());
            // The console values are percentages: 50 stands for the 0.5 in the product checked
            // below.
            Set("volume_master", "50"); Set("volume_sfx", "50"); VoicePlugin.Volume.Value = .5f; FrameDriver.Run(.2f);
            Speak("spawn");
            // A half-scale tone at 0.5 master, 0.5 sfx, the mixer's 0.4 and plug-in volume 0.5.
            Assert.Equal(.025f, Mixer.Peak, 4);
        }

        [Fact]
        public void GamePauseHoldsTheVoices() {
            StartPlugin();
            // While paused, the spawn line is held and is still one voice after 0.2 s. After
            // unpausing, 0.3 s of frames let it finish.
            PauseManager.isPaused = true; FrameDriver.Run(.1f);
            Speak("spawn"); FrameDriver.Run(.2f);
            Assert.Equal(1, Mixer.VoiceCount);
            PauseManager.isPaused = false; FrameDriver.Run(.3f);
            Assert.Equal(0, Mixer.VoiceCount);
        }

        [Fact]
        public void UnfocusedWindowOrDisabledPluginIsSilent() {
            StartPlugin(TonePack());
            // With audio_focused_only at 1 and the window unfocused, no buffer sent to the device
            // carries sound.
            Set("audio_focused_only", "1"); Application.isFocused = false; FrameDriver.Run(.2f);
            Speak("spawn");
            Assert.Equal(0, Mixer.SubmittedNonzeroBuffers);
            Application.isFocused = true; FrameDriver.Run(.2f);
            // Levelup is used, not spawn again. Only about 0.5 s has passed since spawn, so its 1
            // s cooldown would hold a repeat, and focus could not be told apart from cooldown.
            Speak("levelup");
            int heard = Mixer.SubmittedNonzeroBuffers;
            Assert.True(heard > 0);
            // The sounding-buffer count after levelup is the baseline. Playing death with the
            // plug-in disabled must not raise it.
            VoicePlugin.Enabled.Value = false; FrameDriver.Run(.2f);
            Speak("death");
            Assert.Equal(heard, Mixer.SubmittedNonzeroBuffers);
        }
    }
}
