/*
 * Tests the WAV clip loader and the PCM mixer on their own, with no plug-in. Clip loads bytes
 * built by Host.Wav, and the output tests play short tones. A started output finishes voices while
 * WaitFor sleeps. An output that is never started keeps its voices, so the eviction test can count
 * them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HoodwinkSurvivor.Audio;
using Xunit;

namespace HoodwinkVoice.Tests {
    /// <summary>The clip loader, and the mixer on the device stand-in.</summary>
    public sealed class MixerTests {
        private static NativeAudioClip Clip(byte[] wav) {
            string path = Path.GetTempFileName();
            // The temp file is deleted in finally, whether Load returns or throws, so refused
            // clips leave no file behind.
            try { File.WriteAllBytes(path, wav); return NativeAudioClip.Load(path); } finally { File.Delete(path); }
        }
        /// <summary>
        /// 400 samples at Host.Wav's 8 kHz make a 0.05 s mono tone at half scale, 16384 of 32768.
        /// </summary>
        private static NativeAudioClip Tone() { return Clip(Host.Wav(1, Enumerable.Repeat((short)16384, 400).ToArray())); }
        /// <summary>
        /// Polls every 10 ms for at most 300 tries, about 3 s. On timeout it returns quietly, so
        /// the assertions after it report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> done) { for (int wait = 0; wait < 300 && !done(); wait++) Thread.Sleep(10); }

        [Fact]
        public void ClipLoadsMonoAndStereoAndSkipsAPadByte() {
            // Each 16-bit sample is divided by 32768, so 16384 gives .5 and -32768 gives -1. Rate
            // echoes the 8000 that Host.Wav writes.
            NativeAudioClip mono = Clip(Host.Wav(1, new short[] { 0, 16384, -32768 }));
            Assert.Equal((3, 1, 8000), (mono.Frames, mono.Channels, mono.Rate));
            Assert.Equal(new[] { 0f, .5f, -1f }, mono.Samples);
            // Four interleaved stereo samples make two frames, while Samples keeps all four
            // values.
            NativeAudioClip stereo = Clip(Host.Wav(2, new short[] { 1, 2, 3, 4 }));
            Assert.Equal((2, 2, 4), (stereo.Frames, stereo.Channels, stereo.Samples.Length));
            // A one-byte chunk and its pad byte ahead of fmt.
            NativeAudioClip padded = Clip(Host.Wav(1, new short[] { 16384 }, new byte[] { (byte)'j', (byte)'u', (byte)'n', (byte)'k', 1, 0, 0, 0, 9, 0 }));
            // The lone sample reads back as .5 only if all ten bytes ahead of fmt (id, size, one
            // data byte and one pad byte) were stepped over exactly.
            Assert.Equal(new[] { .5f }, padded.Samples);
        }

        [Theory]
        [InlineData(4, 1)] // a RIFF size one past the file
        [InlineData(40, 2)] // a data chunk longer than what is left
        [InlineData(34, -8)] // 8-bit
        [InlineData(22, 2)] // three channels
        [InlineData(25, -1)] // 7744 Hz
        [InlineData(36, 1)] // "eata": no data chunk
        public void ClipFaultsAreRefused(int offset, int change) {
            // With no bytes before fmt, each field sits at a fixed offset: RIFF size at 4,
            // channels at 22, rate at 24, bits per sample at 34, the data tag at 36 and its size
            // at 40. Each case bends one small low byte, so nothing carries into the next byte.
            byte[] wav = Host.Wav(1, new short[] { 1, 2, 3, 4 });
            wav[offset] = (byte)(wav[offset] + change);
            Assert.Throws<InvalidDataException>(() => Clip(wav));
        }

        [Fact]
        public void VoicePlaysToItsEndOnTheDevice() {
            using (NativePcmOutput output = new NativePcmOutput()) {
                output.Start();
                // The last two arguments are off, so the voice neither loops nor is protected, and
                // it ends on its own.
                int handle = output.Play("tone", Tone(), 1f, 1f, 1f, 1f, false, false);
                // Waits until the voice is over and more than eight buffers have come back, so the
                // counters below have something to show.
                WaitFor(() => !output.IsPlaying(handle) && output.CompletedBuffers > 8);
                Assert.False(output.IsPlaying(handle));
                // Submitted never trails completed, and at least one submitted buffer held sound.
                Assert.True(output.SubmittedBuffers >= output.CompletedBuffers && output.CompletedBuffers > 8 && output.SubmittedNonzeroBuffers > 0);
            }
        }

        [Fact]
        public void StopFadesOneVoiceAndStopAllEndsEvery() {
            using (NativePcmOutput output = new NativePcmOutput()) {
                output.Start();
                NativeAudioClip tone = Tone();
                int looping = output.Play("tone", tone, 1f, 1f, 1f, 1f, true, false);
                // A looping voice never ends by itself, so leaving IsPlaying within the wait shows
                // that the 0.1 s stop finished.
                output.Stop(looping, .1f);
                WaitFor(() => !output.IsPlaying(looping));
                Assert.False(output.IsPlaying(looping));
                output.Play("tone", tone, 1f, 1f, 1f, 1f, true, false); output.Play("tone", tone, 1f, 1f, 1f, 1f, true, true);
                // StopAll ends both loops, the protected one too, and VoiceCount is checked right
                // after the call with no wait.
                output.StopAll();
                Assert.Equal(0, output.VoiceCount);
            }
        }

        [Fact]
        public void PastFortyVoicesTheOldestUnprotectedIsEvicted() {
            NativeAudioClip tone = Tone();
            // Not started, so voices stay until evicted.
            using (NativePcmOutput output = new NativePcmOutput()) {
                // MaxVoices + 1 plays with only the first protected. The extra play pushes out
                // handles[1], the oldest unprotected voice, while the protected handles[0] and the
                // newest handles[40] stay.
                int[] handles = Enumerable.Range(0, NativePcmOutput.MaxVoices + 1).Select(i => output.Play("tone", tone, 1f, 1f, 1f, 1f, false, i == 0)).ToArray();
                Assert.Equal(NativePcmOutput.MaxVoices, output.VoiceCount);
                Assert.True(output.IsPlaying(handles[0]) && !output.IsPlaying(handles[1]) && output.IsPlaying(handles[40]));
            }
            using (NativePcmOutput output = new NativePcmOutput()) {
                for (int i = 0; i < NativePcmOutput.MaxVoices; i++) output.Play("tone", tone, 1f, 1f, 1f, 1f, false, true);
                // With every slot held by a protected voice, nothing can be evicted, so an
                // unprotected play is refused with handle 0. That is the value VoiceRuntime.Play
                // checks for.
                Assert.Equal(0, output.Play("tone", tone, 1f, 1f, 1f, 1f, false, false));
            }
        }
    }
}
