/*
 * Decodes 16-bit PCM WAV files into float samples and plays them through the Windows waveOut API
 * on a background worker thread. Caller threads add, change and stop voices under one shared lock.
 * The worker loops over four native buffers and refills each one that is unsubmitted or that the
 * device has marked done with a freshly mixed block of 480 stereo frames at 48 kHz. Start must be
 * called before any sound is produced, since Play only queues voices and wakes the worker. Pause,
 * mute and StopAll reach the worker as flags and a serial number that it compares on every pass,
 * and Dispose asks it to stop so it can release the device and native memory itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace HoodwinkSurvivor.Audio {
    /// <summary>
    /// A decoded clip holds interleaved samples in [-1, 1), and Frames is the sample count divided
    /// by the channel count, so 960 stereo samples give 480 frames.
    /// </summary>
    internal sealed class NativeAudioClip {
        internal readonly float[] Samples;
        internal readonly int Rate;
        internal readonly int Channels;
        internal readonly int Frames;
        private NativeAudioClip(float[] samples, int rate, int channels) {
            Samples = samples; Rate = rate; Channels = channels; Frames = samples.Length / channels;
        }
        /// <summary>
        /// Walks the RIFF chunks, taking format fields from "fmt " and the payload from "data" and
        /// skipping every other chunk, then converts the payload to floats. It throws
        /// InvalidDataException unless the file is nonempty 16-bit integer PCM, mono or stereo, at
        /// 8 to 192 kHz.
        /// </summary>
        internal static NativeAudioClip Load(string path) {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path))) {
                Stream s = r.BaseStream;
                // The 44-byte minimum rules out files too small to hold the expected header, and
                // the 64 MiB cap bounds the memory used for one file.
                if (s.Length < 44 || s.Length > 67108864 || new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Invalid PCM RIFF header.");
                // The RIFF size field counts everything after the first 8 bytes, so it must equal
                // the file length minus 8. The addition is done as ulong so it cannot overflow.
                if ((long)(r.ReadUInt32() + 8UL) != s.Length || new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Invalid PCM WAVE size.");
                int channels = 0, rate = 0, bits = 0, format = 0, block = 0; byte[] raw = null;
                while (s.Position + 8 <= s.Length) {
                    // checked makes an oversized chunk offset throw OverflowException instead of
                    // wrapping to a small position.
                    string id = new string(r.ReadChars(4)); uint size = r.ReadUInt32(); long next = checked(s.Position + size);
                    if (next > s.Length) throw new InvalidDataException("Truncated PCM chunk.");
                    if (id == "fmt ") {
                        if (size < 16) throw new InvalidDataException("Invalid PCM format chunk.");
                        // The 4-byte byte-rate field is read and discarded. Any fmt bytes past the
                        // first 16 are skipped by the seek to the next chunk.
                        format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadUInt32(); block = r.ReadUInt16(); bits = r.ReadUInt16();
                    } else if (id == "data") raw = r.ReadBytes(checked((int)size));
                    // Chunks are padded to an even length, so an odd size skips one extra byte.
                    s.Position = next + (size & 1);
                }
                // Block align must equal two bytes per channel, and the data must hold whole
                // frames. For example, a stereo file needs a multiple of 4 bytes.
                if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || rate > 192000 || block != channels * 2 || raw == null || raw.Length == 0 || raw.Length % block != 0) throw new InvalidDataException("Expected nonempty PCM16 mono/stereo WAV.");
                float[] samples = new float[raw.Length / 2];
                // Each sample is little-endian signed 16-bit, so dividing by 32768 maps -32768 to
                // -1 and 32767 to about 0.99997.
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(raw[i * 2] | raw[i * 2 + 1] << 8) / 32768f;
                return new NativeAudioClip(samples, rate, channels);
            }
        }
    }

    internal sealed class NativePcmOutput : IDisposable {
        /// <summary>
        /// 480 frames at 48000 Hz is 10 ms per buffer, so four buffers queue about 40 ms of audio
        /// ahead of the device.
        /// </summary>
        internal const int OutputRate = 48000, FramesPerBuffer = 480, BufferCount = 4, MaxVoices = 40;
        /// <summary>
        /// Done is the header flag bit the device sets when it finishes a buffer, and WaveMapper
        /// asks for the system default output device.
        /// </summary>
        private const uint Done = 1, WaveMapper = 0xFFFFFFFFu;
        /// <summary>
        /// Pack = 2 matches the native packed layout of the format structure, and extra stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)] private struct WaveFormat { internal ushort format, channels; internal uint rate, bytesPerSecond; internal ushort blockAlign, bits, extra; }
        /// <summary>
        /// The header lives in unmanaged memory so the device can update flags while the buffer is
        /// queued.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct WaveHeader { internal IntPtr data; internal uint length, recorded; internal UIntPtr user; internal uint flags, loops; internal IntPtr next; internal UIntPtr reserved; }
        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, uint device, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutPause(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutRestart(IntPtr handle);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);
        /// <summary>
        /// position is a fractional frame index into the clip, and step is how many clip frames
        /// advance per output frame. fade is a release gain that falls by fadeStep, attack is a
        /// fade-in gain that rises by attackStep, and protect shields the voice from eviction.
        /// </summary>
        private sealed class Voice {
            internal int handle; internal string eventId; internal NativeAudioClip clip; internal double position, step; internal float volume, left, right, fade = 1f, fadeStep, attack = 1f, attackStep; internal bool loop, protect;
        }
        /// <summary>
        /// prepared records whether the header is still registered with the device, which decides
        /// whether its memory may be freed at teardown.
        /// </summary>
        private sealed class Buffer { internal IntPtr data, header; internal bool prepared, submitted; }
        /// <summary>
        /// gate guards voices, played, the control fields, peak and lastError, which caller threads
        /// and the worker share.
        /// </summary>
        private readonly object gate = new object();
        private readonly List<Voice> voices = new List<Voice>(MaxVoices);
        /// <summary>
        /// Counts every accepted Play call per event id over the output's lifetime.
        /// </summary>
        private readonly Dictionary<string, int> played = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly EventWaitHandle wake = new AutoResetEvent(false);
        private Thread worker;
        /// <summary>
        /// These are volatile because they are read outside the lock from other threads.
        /// </summary>
        private volatile bool stopping, deviceOpen, failed;
        private bool paused, muted;
        private float master = .4f;
        private float peak;
        private string lastError = "";
        /// <summary>
        /// resetSerial is incremented by StopAll so the worker knows to flush the device queue.
        /// </summary>
        private int nextHandle, resetSerial;
        /// <summary>
        /// The worker updates these diagnostic counters with Interlocked, and readers use
        /// VolatileRead.
        /// </summary>
        private int submittedBuffers, submittedNonzero, completedBuffers;
        internal bool Failed { get { return failed; } }
        internal bool DeviceOpen { get { return deviceOpen; } }
        internal string LastError { get { lock (gate) return lastError; } }
        internal int VoiceCount { get { lock (gate) return voices.Count; } }
        internal float Peak { get { lock (gate) return peak; } }
        internal int SubmittedBuffers { get { return Thread.VolatileRead(ref submittedBuffers); } }
        internal int SubmittedNonzeroBuffers { get { return Thread.VolatileRead(ref submittedNonzero); } }
        internal int CompletedBuffers { get { return Thread.VolatileRead(ref completedBuffers); } }
        /// <summary>
        /// Returns a copy so callers never share the live dictionary with the worker.
        /// </summary>
        internal Dictionary<string, int> PlayedEventCounts { get { lock (gate) return new Dictionary<string, int>(played); } }
        internal Dictionary<string, int> ActiveEventCounts { get { lock (gate) { Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal); foreach (Voice voice in voices) { int count; counts.TryGetValue(voice.eventId, out count); counts[voice.eventId] = count + 1; } return counts; } } }

        /// <summary>
        /// Only the first call creates the worker, and later calls return without doing anything.
        /// </summary>
        internal void Start() {
            if (worker != null) return;
            worker = new Thread(Pump) { IsBackground = true, Name = "Hoodwink PCM output", Priority = ThreadPriority.AboveNormal };
            worker.Start();
        }
        /// <summary>
        /// Returns a positive handle, or 0 after a failure or Dispose, for a null clip, or when all
        /// 40 voices are protected and this request is not. When the list is full, the oldest
        /// unprotected voice is evicted. If every voice is protected, a protected request replaces
        /// the oldest voice.
        /// </summary>
        internal int Play(string eventId, NativeAudioClip clip, float pitch, float volume, float left, float right, bool loop, bool protect, float fadeInSeconds = 0f) {
            if (failed || stopping || clip == null) return 0;
            lock (gate) {
                if (voices.Count == MaxVoices) {
                    int evict = voices.FindIndex(v => !v.protect);
                    if (evict < 0) {
                        if (!protect) return 0;
                        evict = 0;
                    }
                    voices.RemoveAt(evict);
                }
                // Handles wrap to 1 after overflow so that 0 keeps meaning "nothing playing".
                if (++nextHandle <= 0) nextHandle = 1;
                // step resamples to the output rate, so a 22050 Hz clip at pitch 1 advances
                // 22050/48000 ≈ 0.459 frames per output frame. A 0.5 s fade-in gives an attackStep
                // of 1/24000, which reaches full gain after 24000 output frames.
                voices.Add(new Voice { handle = nextHandle, eventId = eventId, clip = clip, step = clip.Rate * (double)pitch / OutputRate, volume = volume, left = left, right = right, loop = loop, protect = protect, attack = fadeInSeconds > 0f ? 0f : 1f, attackStep = fadeInSeconds > 0f ? 1f / (fadeInSeconds * OutputRate) : 0f });
                int count; played.TryGetValue(eventId, out count); played[eventId] = count + 1;
                wake.Set(); return nextHandle;
            }
        }
        /// <summary>
        /// A voice removed by Mix, Stop, StopAll or eviction is no longer found.
        /// </summary>
        internal bool IsPlaying(int handle) { lock (gate) return voices.Exists(v => v.handle == handle); }
        internal void SetSpatial(int handle, float left, float right) {
            lock (gate) { Voice voice = voices.Find(v => v.handle == handle); if (voice != null) { voice.left = left; voice.right = right; } }
        }
        /// <summary>
        /// A zero, negative, NaN or infinite fade removes the voice at once. Otherwise the fade is
        /// capped at 10 s and fadeStep is set so fade reaches 0 over that many output frames; from
        /// fade 1 over 0.25 s, that is 1/12000 per frame. Mix then drops the voice.
        /// </summary>
        internal void Stop(int handle, float fadeSeconds) {
            lock (gate) {
                Voice voice = voices.Find(v => v.handle == handle); if (voice == null) return;
                if (!(fadeSeconds > 0f) || float.IsInfinity(fadeSeconds)) voices.Remove(voice); else voice.fadeStep = voice.fade / (Math.Min(fadeSeconds, 10f) * OutputRate);
            }
        }
        /// <summary>
        /// Bumping the serial makes the worker reset the device, which discards already-mixed audio
        /// still queued.
        /// </summary>
        internal void StopAll() { lock (gate) { voices.Clear(); resetSerial++; } wake.Set(); }
        internal void SetControls(float volume, bool pause, bool mute) { lock (gate) { master = Math.Max(0f, Math.Min(1f, volume)); paused = pause; muted = mute; } wake.Set(); }
        /// <summary>
        /// A nonzero MMRESULT becomes an exception, which ends the worker loop through its catch.
        /// </summary>
        private static void Check(uint code, string operation) { if (code != 0) throw new InvalidOperationException(operation + " returned MMRESULT " + code); }
        /// <summary>
        /// Marks the output as permanently failed so Play returns 0, keeps the message for
        /// LastError, and drops every voice.
        /// </summary>
        private void Error(Exception error) { lock (gate) { failed = true; lastError = error.GetType().Name + ": " + error.Message; voices.Clear(); } }
        /// <summary>
        /// The worker opens the device, allocates and prepares the buffers, then mixes until
        /// stopping is set. Any exception is recorded as a failure, and the finally block always
        /// runs the device teardown and frees the memory it can.
        /// </summary>
        private void Pump() {
            IntPtr wave = IntPtr.Zero;
            Buffer[] buffers = new Buffer[BufferCount];
            uint headerSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            // One reusable block of 480 interleaved stereo frames.
            short[] pcm = new short[FramesPerBuffer * 2];
            float[] mix = new float[pcm.Length];
            bool pausedState = false, mutedState = false;
            int appliedSerial = 0;
            try {
                // The format is 16-bit stereo at 48 kHz, which is 4 bytes per frame and 192000
                // bytes per second.
                WaveFormat fmt = new WaveFormat { format = 1, channels = 2, rate = OutputRate, bytesPerSecond = OutputRate * 4, blockAlign = 4, bits = 16 };
                // No callback is registered, so completion is found by polling each header's Done
                // flag.
                Check(waveOutOpen(out wave, WaveMapper, ref fmt, IntPtr.Zero, IntPtr.Zero, 0), "waveOutOpen");
                deviceOpen = true;
                for (int index = 0; index < buffers.Length; index++) {
                    Buffer buffer = buffers[index] = new Buffer();
                    buffer.data = Marshal.AllocHGlobal(pcm.Length * 2);
                    buffer.header = Marshal.AllocHGlobal((int)headerSize);
                    // Each header is written once and reused; only the PCM data it points to
                    // changes.
                    Marshal.StructureToPtr(new WaveHeader { data = buffer.data, length = (uint)(pcm.Length * 2) }, buffer.header, false);
                    Check(waveOutPrepareHeader(wave, buffer.header, headerSize), "waveOutPrepareHeader"); buffer.prepared = true;
                }
                while (!stopping) {
                    bool wantPause; bool wantMute; int serial;
                    // The controls are snapshotted under the lock so the whole pass uses
                    // consistent values.
                    lock (gate) { wantPause = paused; wantMute = muted; serial = resetSerial; }
                    // Reset drops every queued buffer, so sound stops immediately on StopAll or
                    // when muting begins instead of draining for up to 40 ms. pausedState is
                    // cleared so that a wanted pause is issued again below.
                    if (serial != appliedSerial || (wantMute && !mutedState)) { Check(waveOutReset(wave), "waveOutReset"); foreach (Buffer item in buffers) item.submitted = false; appliedSerial = serial; pausedState = false; }
                    mutedState = wantMute;
                    // Pause and restart are only sent when the wanted state changes.
                    if (wantPause != pausedState) { Check(wantPause ? waveOutPause(wave) : waveOutRestart(wave), wantPause ? "waveOutPause" : "waveOutRestart"); pausedState = wantPause; }
                    // While paused nothing is mixed, so voices keep their positions. The wait
                    // lasts up to 10 ms or until wake is set.
                    if (wantPause) wake.WaitOne(10);
                    else {
                        foreach (Buffer buffer in buffers) {
                            if (buffer.submitted) {
                                // This buffer is still queued on the device, so it is left alone
                                // until Done is set.
                                if ((Marshal.PtrToStructure<WaveHeader>(buffer.header).flags & Done) == 0) continue;
                                Interlocked.Increment(ref completedBuffers);
                            }
                            // The block is mixed and copied into the buffer's native memory, then
                            // queued. Nonzero blocks are counted separately.
                            bool nonSilent = Mix(mix, pcm);
                            Marshal.Copy(pcm, 0, buffer.data, pcm.Length); Check(waveOutWrite(wave, buffer.header, headerSize), "waveOutWrite"); buffer.submitted = true; Interlocked.Increment(ref submittedBuffers); if (nonSilent) Interlocked.Increment(ref submittedNonzero);
                        }
                        // The poll waits up to 3 ms, and Play or any control change ends the wait
                        // early by setting wake.
                        wake.WaitOne(3);
                    }
                }
            } catch (Exception error) { Error(error); }
            finally {
                deviceOpen = false;
                if (wave != IntPtr.Zero) {
                    // Reset returns all queued buffers so their headers can be unprepared.
                    waveOutReset(wave);
                    // Unprepare is retried up to 50 times, 2 ms apart, while it returns 33. A
                    // header still prepared after that stays marked prepared and is reported
                    // through Error.
                    foreach (Buffer buffer in buffers) if (buffer != null && buffer.prepared) { uint result = waveOutUnprepareHeader(wave, buffer.header, headerSize); for (int retry = 0; result == 33 && retry < 50; retry++) { Thread.Sleep(2); result = waveOutUnprepareHeader(wave, buffer.header, headerSize); } buffer.prepared = result != 0; if (result != 0) Error(new InvalidOperationException("waveOutUnprepareHeader returned " + result)); }
                    { uint result = waveOutClose(wave); if (result == 0) foreach (Buffer buffer in buffers) { if (buffer != null) buffer.prepared = false; } else Error(new InvalidOperationException("waveOutClose returned " + result)); }
                }
                // Only memory the device no longer holds is freed, and buffers still prepared stay
                // allocated.
                foreach (Buffer buffer in buffers) if (buffer != null && !buffer.prepared) { if (buffer.header != IntPtr.Zero) Marshal.FreeHGlobal(buffer.header); if (buffer.data != IntPtr.Zero) Marshal.FreeHGlobal(buffer.data); }
                lock (gate) voices.Clear();
            }
        }
        /// <summary>
        /// Sums every voice into mix, then clamps and converts the result to 16-bit, and returns
        /// whether any output sample is nonzero. It runs under the lock, so changes from other
        /// threads take effect at buffer boundaries.
        /// </summary>
        private bool Mix(float[] mix, short[] pcm) {
            Array.Clear(mix, 0, mix.Length);
            lock (gate) {
                // Iterating backwards lets finished voices be removed by index without skipping
                // any.
                for (int v = voices.Count - 1; v >= 0; v--) {
                    Voice voice = voices[v]; NativeAudioClip clip = voice.clip;
                    for (int f = 0; f < FramesPerBuffer; f++) {
                        // A looping voice wraps its fractional position, while a finished one-shot
                        // contributes nothing for the rest of the block.
                        if (voice.position >= clip.Frames) { if (!voice.loop) break; voice.position %= clip.Frames; }
                        if (voice.fade <= 0f) break;
                        // Linear interpolation between two neighbouring frames, clamped at the
                        // last frame: position 10.25 blends 75% of frame 10 with 25% of frame 11.
                        int i0 = (int)voice.position, i1 = Math.Min(i0 + 1, clip.Frames - 1); float frac = (float)(voice.position - i0);
                        // Muted voices still advance and ramp, so they finish on schedule but stay
                        // silent.
                        float gain = muted ? 0f : master * voice.volume * voice.fade * voice.attack;
                        int o0 = i0 * clip.Channels, o1 = i1 * clip.Channels;
                        float l = clip.Samples[o0] + (clip.Samples[o1] - clip.Samples[o0]) * frac;
                        // A mono clip feeds the same sample to both the left and right outputs.
                        int rightChannel = clip.Channels == 2 ? 1 : 0;
                        float r = clip.Samples[o0 + rightChannel] + (clip.Samples[o1 + rightChannel] - clip.Samples[o0 + rightChannel]) * frac;
                        mix[f * 2] += l * gain * voice.left; mix[f * 2 + 1] += r * gain * voice.right;
                        voice.position += voice.step; voice.fade = Math.Max(0f, voice.fade - voice.fadeStep); voice.attack = Math.Min(1f, voice.attack + voice.attackStep);
                    }
                    // Finished one-shots and fully faded voices are removed after their block.
                    if ((!voice.loop && voice.position >= clip.Frames) || voice.fade <= 0f) voices.RemoveAt(v);
                }
                bool nonzero = false;
                for (int i = 0; i < mix.Length; i++) {
                    // Each sample is clamped to [-1, 1] and raises the running peak. It is then
                    // scaled and rounded to even, so 0.5 becomes 16383.5 and rounds to 16384.
                    float v = Math.Max(-1f, Math.Min(1f, mix[i])); peak = Math.Max(peak, Math.Abs(v)); pcm[i] = (short)Math.Round(v * 32767); nonzero |= pcm[i] != 0;
                }
                return nonzero;
            }
        }
        /// <summary>
        /// Sets stopping, wakes the worker, and waits up to 2.5 s, skipping the wait when called on
        /// the worker itself. If the worker has not exited, a timeout failure is recorded and wake
        /// is left undisposed. Later calls return immediately.
        /// </summary>
        public void Dispose() {
            if (stopping) return; stopping = true; wake.Set();
            if (worker != null && worker != Thread.CurrentThread && !worker.Join(2500)) { Error(new TimeoutException("PCM output thread has not exited; native buffers remain owned until worker cleanup.")); return; }
            wake.Dispose();
        }
    }
}
