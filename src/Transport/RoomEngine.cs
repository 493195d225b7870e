/*
 * Bridges a live stream from one network transport to another, NDI or OMT on either side, passing
 * video through and running stereo audio through a WarehouseProcessor into multichannel output.
 * Start stops any earlier session and runs Run on a pool thread. Run picks the NDI or OMT input
 * loop, and each loop builds the sender that outKind asks for, captures audio and video, and frees
 * native handles in its finally. Configure and Ping change the layout and test tone under _lock,
 * which the audio path reads once per buffer. Buffer processing is serialized by _procLock, and
 * peaks are published under _peakLock for TryCopyPeaks.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using libomtnet;
using Seldenix.Dsp;

namespace Seldenix.Transport;

public sealed partial class RoomEngine : IDisposable
{
    /// <summary>
    /// Guards _layout, _dsp and the ping state. The audio path holds it only long enough to take a
    /// snapshot, so Configure and Ping never wait for a whole buffer to process.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts at 48000 Hz. ProcessAndSendAudio replaces it whenever a stream arrives at another
    /// rate, so SampleRate follows the latest input.
    /// </summary>
    private WarehouseProcessor _dsp = new(48000);
    private RoomLayout _layout = RoomLayout.Preset("warehouse");
    /// <summary>
    /// -1 means no test tone is armed. Ping sets a channel from 0 to OutChannels - 1.
    /// </summary>
    private int _pingCh = -1;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// Samples of test tone still to play. Each processed buffer subtracts its frame count,
    /// stopping at zero.
    /// </summary>
    private int _pingLeft;
    /// <summary>
    /// Scratch buffers reused by every audio callback and guarded by _procLock. Ensure only ever
    /// grows them.
    /// </summary>
    private float[] _inBuf = Array.Empty<float>();
    private float[] _stereoBuf = Array.Empty<float>();
    private float[] _outBuf = Array.Empty<float>();
    /// <summary>
    /// Latest per-channel peaks, written by the audio thread and read by TryCopyPeaks, both under
    /// _peakLock.
    /// </summary>
    private readonly float[] _peakCopy = new float[WarehouseProcessor.OutChannels];
    private readonly object _peakLock = new();
    private readonly object _procLock = new();
    /// <summary>
    /// Last video size seen by a capture loop. Every status event carries it.
    /// </summary>
    private int _lastW, _lastH;

    public event EventHandler<RoomStatusEventArgs>? Status;

    public bool Running { get; private set; }
    public string[] LastNdiSources { get; private set; } = Array.Empty<string>();
    public string[] LastOmtSources { get; private set; } = Array.Empty<string>();

    public void Configure(RoomLayout layout)
    {
        lock (_lock)
        {
            // Cloned, so later edits to the caller's object cannot change what the audio thread
            // reads.
            _layout = layout.Clone();
            // Only the current processor receives the layout. If a rate change later builds a new
            // processor, ProcessAndSendAudio reapplies _layout to it.
            _dsp.ApplyLayout(_layout);
        }
    }

    public void Ping(int channel)
    {
        lock (_lock)
        {
            // Out-of-range channels are clamped, not rejected: -3 becomes 0.
            _pingCh = Math.Clamp(channel, 0, WarehouseProcessor.OutChannels - 1);
            // One third of a second of tone at the processor's current rate: at 48000 Hz that is
            // 16000 samples.
            _pingLeft = _dsp.SampleRate / 3;
        }
    }

    public bool TryCopyPeaks(float[] dest)
    {
        // Returns false and copies nothing when dest cannot hold one value per output channel.
        if (dest.Length < WarehouseProcessor.OutChannels) return false;
        lock (_peakLock) Array.Copy(_peakCopy, dest, WarehouseProcessor.OutChannels);
        return true;
    }

    public string[] RefreshSources(TransportKind kind)
    {
        if (kind == TransportKind.Omt)
        {
            // A discovery exception or a null result becomes an empty list, so callers always get
            // an array.
            try { LastOmtSources = OMTDiscovery.GetInstance().GetAddresses() ?? Array.Empty<string>(); }
            catch { LastOmtSources = Array.Empty<string>(); }
            return LastOmtSources;
        }

        LastNdiSources = ListNdi();
        return LastNdiSources;
    }

    public void Start(TransportKind inKind, string inName, TransportKind outKind, string outName)
    {
        // Tears down any earlier session first. Stop can wait up to 1.5 s for the old loop, so
        // Start can block that long.
        Stop();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Set before the task starts, so Running is already true when Start returns. Run clears it
        // in its finally when the loop ends.
        Running = true;
        // The token also goes to Task.Run, so if it is cancelled before the task begins, Run never
        // executes.
        _loop = Task.Run(() => Run(inKind, inName, outKind, outName, token), token);
    }

    public void Stop()
    {
        // Only a loop that was running reports "Stopped", so the Stop inside Start does not reset
        // the window's buttons after they went to running.
        bool wasRunning = Running;
        // A task cancelled before it started makes Wait throw, so both calls swallow exceptions
        // and teardown always goes on. The wait is capped at 1500 ms.
        try { _cts?.Cancel(); } catch { }
        try { _loop?.Wait(1500); } catch { }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
        Running = false;
        if (wasRunning) Raise("Stopped", false);
    }

    private void Run(TransportKind inKind, string inName, TransportKind outKind, string outName, CancellationToken token)
    {
        try
        {
            // The NDI loader is set up only when either end is NDI, so an OMT-to-OMT session never
            // loads the NDI runtime.
            if (inKind == TransportKind.Ndi || outKind == TransportKind.Ndi)
                NdiNative.InitLoader();

            // The input kind alone chooses the loop. Each loop then builds the sender that outKind
            // asks for.
            if (inKind == TransportKind.Ndi)
                RunNdiIn(inName, outKind, outName, token);
            else
                RunOmtIn(inName, outKind, outName, token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any setup or capture failure ends the session with an error status. Cancellation
            // counts as a normal stop and reports nothing here.
            Raise("Error: " + ex.Message, false);
        }
        finally
        {
            // Cleared on every exit path, so Running turns false even when the loop dies on its
            // own without Stop.
            Running = false;
        }
    }

    private void RunNdiIn(string sourceName, TransportKind outKind, string outName, CancellationToken token)
    {
        if (!NdiNative.initialize())
            throw new InvalidOperationException("NDI runtime not found. Install NDI Tools / Runtime 6.");

        // Maps the user's text to an advertised name first, so a partial or differently cased name
        // can still connect.
        var resolved = ResolveNdiSourceName(sourceName);
        if (resolved is null)
            throw new InvalidOperationException("NDI source not found: " + sourceName + ". Hit Refresh and pick the exact name from the list.");

        // These unmanaged UTF-8 strings must outlive the receiver. ReleaseReceiver frees them
        // after recv_destroy.
        var srcPtr = NdiNative.AllocUtf8(resolved);
        var recvName = NdiNative.AllocUtf8("Seldenix Receiver");
        var rcfg = new NdiNative.recv_create_v3_t
        {
            source_to_connect_to = new NdiNative.source_t { p_ndi_name = srcPtr },
            color_format = NdiNative.recv_color_format_e.BGRX_BGRA,
            bandwidth = NdiNative.recv_bandwidth_e.highest,
            allow_video_fields = true,
            p_ndi_recv_name = recvName
        };
        IntPtr recv = NdiNative.recv_create_v3(in rcfg);
        // Nothing else exists yet, so only the two strings need freeing.
        if (recv == IntPtr.Zero)
        {
            Marshal.FreeHGlobal(srcPtr);
            Marshal.FreeHGlobal(recvName);
            throw new InvalidOperationException("NDI receiver failed for " + resolved);
        }

        IntPtr send = IntPtr.Zero;
        OMTSend? omtSend = null;
        IntPtr sendNamePtr = IntPtr.Zero;
        // Only one of send and omtSend is created, chosen by outKind. The other stays zero or
        // null, and the capture loops test that to pick the output path.
        if (outKind == TransportKind.Ndi)
        {
            sendNamePtr = NdiNative.AllocUtf8(outName);
            var scfg = new NdiNative.send_create_t { p_ndi_name = sendNamePtr, clock_video = false, clock_audio = false };
            send = NdiNative.send_create(in scfg);
            if (send == IntPtr.Zero)
            {
                // The receiver already exists, so a failed sender releases it before throwing.
                ReleaseReceiver();
                Marshal.FreeHGlobal(sendNamePtr);
                throw new InvalidOperationException("NDI sender failed. Another app may already be using the name \"" + outName + "\".");
            }
        }
        else
        {
            try { omtSend = new OMTSend(outName, OMTQuality.Medium); }
            catch
            {
                ReleaseReceiver();
                // Rethrows after releasing the receiver, so the OMT error text reaches Run's error
                // status.
                throw;
            }
        }

        Raise("Connecting to " + resolved + " → " + outName, true);

        // One peaks array per session. ProcessAndSendAudio overwrites it on every buffer, then
        // publishes a copy.
        var peaks = new float[WarehouseProcessor.OutChannels];
        int videoN = 0, audioN = 0;
        var lastStatus = DateTime.UtcNow;

        try
        {
            // Capture runs until cancellation. The finally then destroys the senders, then the
            // receiver.
            RunNdiDualCapture(recv, send, omtSend, resolved, outName, peaks, token, ref videoN, ref audioN, ref lastStatus);
        }
        finally
        {
            if (send != IntPtr.Zero) NdiNative.send_destroy(send);
            if (sendNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(sendNamePtr);
            omtSend?.Dispose();
            ReleaseReceiver();
        }

        // The receiver goes before the name strings it was created from.
        void ReleaseReceiver()
        {
            NdiNative.recv_destroy(recv);
            Marshal.FreeHGlobal(srcPtr);
            Marshal.FreeHGlobal(recvName);
        }
    }

    private void RunNdiFrameSync(IntPtr sync, IntPtr send, OMTSend? omtSend, string resolved, string outName,
        float[] peaks, CancellationToken token, ref int videoN, ref int audioN, ref int silentAudio, ref DateTime lastStatus)
    {
        // Polls a framesync object on a single thread. Each pass asks for 1024 stereo samples at
        // 48000 Hz, then the current video frame, then a status update.
        Raise("FrameSync on " + resolved, true);

        while (!token.IsCancellationRequested)
        {
            var af = new NdiNative.audio_frame_v2_t();
            NdiNative.framesync_capture_audio(sync, ref af, 48000, 2, 1024);
            if (af.p_data != IntPtr.Zero && af.no_samples > 0)
            {
                var pk = PeakPlanar(af.p_data, af.no_channels, af.no_samples, af.channel_stride_in_bytes);
                // A buffer whose peak is at or below 0.0008 counts as silent. More than 20 silent
                // buffers with no audible one trigger NdiStatus's silence message.
                if (pk > 0.0008f) audioN++; else silentAudio++;

                // Zero stride means the channels are packed back to back: 1024 samples gives 4096
                // bytes per channel.
                int stride = af.channel_stride_in_bytes > 0 ? af.channel_stride_in_bytes : af.no_samples * sizeof(float);
                ProcessAndSendAudio(af.p_data, af.no_channels, af.no_samples, stride,
                    af.sample_rate == 0 ? 48000 : af.sample_rate, af.timecode, af.timestamp, send, omtSend, peaks);
                // Freed only after ProcessAndSendAudio has copied the samples into its own
                // buffers.
                NdiNative.framesync_free_audio(sync, ref af);
            }

            var vf = new NdiNative.video_frame_v2_t();
            NdiNative.framesync_capture_video(sync, ref vf, NdiNative.frame_format_type_e.progressive);
            if (vf.p_data != IntPtr.Zero && vf.xres > 0)
            {
                videoN++;
                // Video is forwarded unconverted, either straight to the NDI sender or rewrapped
                // as an OMT frame.
                if (send != IntPtr.Zero)
                    NdiNative.send_send_video_v2(send, in vf);
                else if (omtSend != null)
                    SendOmtVideoFromNdi(omtSend, in vf);
                RaiseVideo(vf.xres, vf.yres);
                NdiNative.framesync_free_video(sync, ref vf);
            }

            NdiStatus(resolved, outName, send, ref lastStatus, videoN, audioN, silentAudio);
        }
    }

    private unsafe void RunNdiDualCapture(IntPtr recv, IntPtr send, OMTSend? omtSend, string resolved, string outName,
        float[] peaks, CancellationToken token, ref int videoN, ref int audioN, ref DateTime lastStatus)
    {
        Raise("Dual capture on " + resolved, true);
        // Lambdas cannot capture ref parameters, so the tasks count into these locals. The
        // reporting loop below copies the values out.
        int vN = 0, aN = 0;

        // Audio and video are pulled on separate pool threads from the same receiver. Each passes
        // only its own frame pointer to recv_capture_v2.
        var aTask = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                var af = new NdiNative.audio_frame_v2_t();
                // The 100 ms timeout lets the loop recheck the token about ten times a second when
                // no frames arrive.
                var ft = NdiNative.recv_capture_v2(recv, IntPtr.Zero, (IntPtr)(&af), IntPtr.Zero, 100u);
                // Timeouts and frames of the other type loop back with nothing to free.
                if (ft != NdiNative.frame_type_e.audio || af.p_data == IntPtr.Zero || af.no_samples <= 0)
                    continue;
                Interlocked.Increment(ref aN);
                int stride = af.channel_stride_in_bytes > 0 ? af.channel_stride_in_bytes : af.no_samples * sizeof(float);
                // sample_rate passes as-is. ProcessAndSendAudio turns 0 into 48000.
                ProcessAndSendAudio(af.p_data, af.no_channels, af.no_samples, stride,
                    af.sample_rate, af.timecode, af.timestamp, send, omtSend, peaks);
                NdiNative.recv_free_audio_v2(recv, ref af);
            }
        }, token);

        var vTask = Task.Run(() =>
        {
            while (!token.IsCancellationRequested)
            {
                var vf = new NdiNative.video_frame_v2_t();
                var ft = NdiNative.recv_capture_v2(recv, (IntPtr)(&vf), IntPtr.Zero, IntPtr.Zero, 100u);
                if (ft != NdiNative.frame_type_e.video || vf.p_data == IntPtr.Zero) continue;
                Interlocked.Increment(ref vN);
                if (send != IntPtr.Zero)
                    NdiNative.send_send_video_v2(send, in vf);
                else if (omtSend != null)
                    SendOmtVideoFromNdi(omtSend, in vf);
                RaiseVideo(vf.xres, vf.yres);
                NdiNative.recv_free_video_v2(recv, ref vf);
            }
        }, token);

        // The calling thread only reports: every 400 ms it copies the counters and lets NdiStatus
        // post. Silent buffers aren't counted here, so 0 is passed.
        while (!token.IsCancellationRequested)
        {
            Thread.Sleep(400);
            videoN = vN;
            audioN = aN;
            NdiStatus(resolved, outName, send, ref lastStatus, videoN, audioN, 0);
        }

        // Gives both capture tasks up to one second to see cancellation before the caller's
        // finally destroys the sender and receiver. Exceptions, including task cancellation, are
        // swallowed.
        try { Task.WaitAll(new[] { aTask, vTask }, 1000); } catch { }
    }

    private void NdiStatus(string resolved, string outName, IntPtr send, ref DateTime lastStatus, int videoN, int audioN, int silentAudio)
    {
        // At most one message per 400 ms. The time is shared with the caller through lastStatus.
        if ((DateTime.UtcNow - lastStatus).TotalMilliseconds < 400) return;
        lastStatus = DateTime.UtcNow;
        int peers = 0;
        // Listener count is queried only for an NDI sender. A failure leaves it at 0.
        try { if (send != IntPtr.Zero) peers = NdiNative.send_get_no_connections(send, 0); } catch { }
        string msg;
        // Checked in order: no frames at all means waiting; no audio with more than 20 silent
        // buffers means silence; no audio but video gives a video-only line; otherwise full counts
        // and listeners.
        if (audioN == 0 && videoN == 0)
            msg = "Waiting for frames from " + resolved;
        else if (audioN == 0 && silentAudio > 20)
            msg = "Connected to " + resolved + " — audio buffers are silence. Pick the same source NDI Monitor is playing.";
        else if (audioN == 0)
            msg = "Video " + videoN + " from " + resolved + "  |  no audible audio yet";
        else
            msg = resolved + "  vid " + videoN + "  aud " + audioN + "  →  " + outName + (peers > 0 ? "  (" + peers + " listening)" : "");
        Raise(msg, true);
    }

    private static unsafe float PeakPlanar(IntPtr data, int ch, int frames, int strideBytes)
    {
        // Returns the largest absolute sample over at most the first eight planar channels.
        // Samples 0.2 and -0.5 give 0.5, and an empty or null buffer gives 0.
        if (data == IntPtr.Zero || frames <= 0 || ch <= 0) return 0f;
        // A zero or negative stride means tightly packed channels.
        if (strideBytes <= 0) strideBytes = frames * sizeof(float);
        float pk = 0f;
        int nch = Math.Min(ch, 8);
        for (int c = 0; c < nch; c++)
        {
            var p = (float*)((byte*)data + c * strideBytes);
            for (int i = 0; i < frames; i++)
            {
                float v = Math.Abs(p[i]);
                if (v > pk) pk = v;
            }
        }
        return pk;
    }

    private string? ResolveNdiSourceName(string requested)
    {
        // Tries an exact case-insensitive match, then the first name containing the text, then the
        // only source if just one is listed. "cam 2" finds "STUDIO (CAM 2)" at the second step.
        var list = ListNdi();
        foreach (var n in list)
            if (string.Equals(n, requested, StringComparison.OrdinalIgnoreCase))
                return n;
        foreach (var n in list)
            if (n.Contains(requested, StringComparison.OrdinalIgnoreCase))
                return n;
        if (list.Length == 1) return list[0];
        // No sources returns null, and the caller throws. Several sources with no match return the
        // text unchanged for the receiver to try.
        return list.Length == 0 ? null : requested;
    }

    private void RunOmtIn(string sourceName, TransportKind outKind, string outName, CancellationToken token)
    {
        // The using disposes the receiver when the method returns, after the finally below has
        // released the senders.
        using var recv = new OMTReceive(sourceName,
            OMTFrameType.Video | OMTFrameType.Audio,
            OMTPreferredVideoFormat.UYVYorBGRA,
            OMTReceiveFlags.None);

        IntPtr send = IntPtr.Zero;
        IntPtr sendNamePtr = IntPtr.Zero;
        OMTSend? omtSend = null;
        if (outKind == TransportKind.Ndi)
        {
            // An OMT input with NDI output still needs the runtime initialized here.
            if (!NdiNative.initialize()) throw new InvalidOperationException("NDI runtime not found.");
            sendNamePtr = NdiNative.AllocUtf8(outName);
            var scfg = new NdiNative.send_create_t { p_ndi_name = sendNamePtr, clock_video = false, clock_audio = false };
            send = NdiNative.send_create(in scfg);
            if (send == IntPtr.Zero) { Marshal.FreeHGlobal(sendNamePtr); throw new InvalidOperationException("NDI sender failed."); }
        }
        else
        {
            // A failure here simply propagates, and the using still disposes the receiver.
            omtSend = new OMTSend(outName, OMTQuality.Medium);
        }

        Raise("Receiving OMT " + sourceName, true);
        var peaks = new float[WarehouseProcessor.OutChannels];

        try
        {
            // The video loop runs on this pool thread at raised priority. The finally puts it back
            // to Normal.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            var aTask = Task.Run(() =>
            {
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                var af = new OMTMediaFrame();
                while (!token.IsCancellationRequested)
                {
                    // The 40 ms timeout keeps cancellation checks frequent when no audio arrives.
                    if (!recv.Receive(OMTFrameType.Audio, 40, ref af)) continue;
                    if (af.Data == IntPtr.Zero || af.SamplesPerChannel <= 0) continue;
                    // OMT audio is treated as tightly packed planar float, so stride is
                    // SamplesPerChannel × 4 bytes.
                    int stride = af.SamplesPerChannel * sizeof(float);
                    ProcessAndSendAudio(af.Data, af.Channels, af.SamplesPerChannel, stride,
                        af.SampleRate, af.Timestamp, af.Timestamp, send, omtSend, peaks);
                }
                // Pool threads go back at normal priority.
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }, token);

            var vf = new OMTMediaFrame();
            while (!token.IsCancellationRequested)
            {
                if (recv.Receive(OMTFrameType.Video, 40, ref vf))
                {
                    if (omtSend != null)
                        omtSend.Send(vf);
                    else if (send != IntPtr.Zero)
                        SendNdiVideoFromOmt(send, vf);
                    RaiseVideo(vf.Width, vf.Height);
                }
            }
            // Waits at most one second for the audio task after video capture stops.
            try { aTask.Wait(1000); } catch { }
        }
        finally
        {
            Thread.CurrentThread.Priority = ThreadPriority.Normal;
            if (send != IntPtr.Zero) NdiNative.send_destroy(send);
            if (sendNamePtr != IntPtr.Zero) Marshal.FreeHGlobal(sendNamePtr);
            omtSend?.Dispose();
        }
    }

    private unsafe void ProcessAndSendAudio(IntPtr planar, int inCh, int frames, int strideBytes,
        int rate, long timecode, long timestamp, IntPtr ndiSend, OMTSend? omtSend, float[] peaks)
    {
        // Empty or pointerless buffers are dropped without touching peaks or the ping countdown.
        if (planar == IntPtr.Zero || frames <= 0 || inCh <= 0) return;

        // Held for the whole buffer, because the scratch arrays and the processor state are shared
        // by every caller.
        lock (_procLock)
        {
            int nch = Math.Max(1, inCh);
            Ensure(ref _inBuf, nch * frames);
            Ensure(ref _stereoBuf, frames * 2);
            Ensure(ref _outBuf, WarehouseProcessor.OutChannels * frames);

            // Copies every input channel into _inBuf, repacked to a stride of exactly frames
            // samples whatever the source stride was.
            for (int c = 0; c < nch; c++)
            {
                var src = (float*)((byte*)planar + c * strideBytes);
                int dst = c * frames;
                for (int i = 0; i < frames; i++) _inBuf[dst + i] = src[i];
            }
            // Only the first two channels reach the processor, interleaved as L/R. Mono input is
            // copied to both sides, and channels beyond two are ignored.
            for (int i = 0; i < frames; i++)
            {
                _stereoBuf[i * 2] = _inBuf[i];
                _stereoBuf[i * 2 + 1] = nch > 1 ? _inBuf[frames + i] : _inBuf[i];
            }

            int rateOut = rate > 0 ? rate : 48000;
            bool bypass;
            int pingCh, pingLeft;
            WarehouseProcessor proc;
            // Snapshots processor, bypass and ping state, so a Configure or Ping during processing
            // affects the next buffer, not this one.
            lock (_lock)
            {
                // A rate change rebuilds the processor with the current layout: a 44100 Hz stream
                // after 48000 Hz replaces it.
                if (_dsp.SampleRate != rateOut)
                {
                    _dsp = new WarehouseProcessor(rateOut);
                    _dsp.ApplyLayout(_layout);
                }
                proc = _dsp;
                bypass = _layout.Bypass;
                pingCh = _pingCh;
                pingLeft = _pingLeft;
                // Counts down by buffer size: 16000 left with 1024 frames leaves 14976, and it
                // never goes below zero.
                if (_pingLeft > 0) _pingLeft = Math.Max(0, _pingLeft - frames);
            }

            var st = _stereoBuf.AsSpan(0, frames * 2);
            var mc = _outBuf.AsSpan(0, WarehouseProcessor.OutChannels * frames);
            var outb = _outBuf;

            // Bypass skips the processor. L and R go to the first two output channels and the next
            // four are zeroed.
            if (bypass)
            {
                for (int i = 0; i < frames; i++)
                {
                    float L = st[i * 2], R = st[i * 2 + 1];
                    outb[i] = L; outb[frames + i] = R;
                    outb[frames * 2 + i] = 0; outb[frames * 3 + i] = 0;
                    outb[frames * 4 + i] = 0; outb[frames * 5 + i] = 0;
                }
            }
            else
            {
                // Writes planar output into _outBuf as OutChannels blocks of frames samples each.
                proc.ProcessInterleavedStereo(st, mc, frames);
            }

            if (pingCh >= 0 && pingLeft > 0)
            {
                for (int i = 0; i < frames; i++)
                {
                    // r is the tone time left in seconds at sample i. The 880 Hz sine at 0.35 is
                    // scaled by min(1, 12r), so it fades out over the last 1/12 s. At 48000 Hz
                    // with 2000 samples left, r ≈ 0.042 at i = 0 gives half amplitude, and the
                    // loop stops once i passes 2000.
                    float r = (float)(pingLeft - i) / rateOut;
                    if (r < 0) break;
                    outb[pingCh * frames + i] += 0.35f * MathF.Sin(2f * MathF.PI * 880f * i / rateOut) * MathF.Min(1f, r * 12f);
                }
            }

            for (int c = 0; c < WarehouseProcessor.OutChannels; c++)
            {
                float pk = 0f;
                int off = c * frames;
                for (int i = 0; i < frames; i++)
                {
                    // Every sample gets a constant 1.5e-7 before measuring, so a fully silent
                    // channel reports a peak of 1.5e-7, not 0.
                    outb[off + i] += 1.5e-7f;
                    float v = Math.Abs(outb[off + i]);
                    if (v > pk) pk = v;
                }
                peaks[c] = pk;
            }
            lock (_peakLock) Array.Copy(peaks, _peakCopy, WarehouseProcessor.OutChannels);

            // Pinned only for the two send calls, which receive the array's address, not a copy.
            var pin = GCHandle.Alloc(outb, GCHandleType.Pinned);
            try
            {
                // Both senders get the same planar buffer. NDI gets a channel stride of frames × 4
                // bytes.
                if (ndiSend != IntPtr.Zero)
                {
                    var af = new NdiNative.audio_frame_v2_t
                    {
                        sample_rate = rateOut,
                        no_channels = WarehouseProcessor.OutChannels,
                        no_samples = frames,
                        timecode = timecode,
                        p_data = pin.AddrOfPinnedObject(),
                        channel_stride_in_bytes = frames * sizeof(float),
                        timestamp = timestamp
                    };
                    NdiNative.send_send_audio_v2(ndiSend, in af);
                }
                if (omtSend != null)
                {
                    // A non-positive timestamp is sent as -1.
                    var omtFrame = new OMTMediaFrame
                    {
                        Type = OMTFrameType.Audio,
                        Codec = 0x31415046, // FPA1
                        SampleRate = rateOut,
                        Channels = WarehouseProcessor.OutChannels,
                        SamplesPerChannel = frames,
                        Data = pin.AddrOfPinnedObject(),
                        DataLength = WarehouseProcessor.OutChannels * frames * sizeof(float),
                        Timestamp = timestamp > 0 ? timestamp : -1
                    };
                    omtSend.Send(omtFrame);
                }
            }
            finally { pin.Free(); }
        }
    }

    private static void Ensure(ref float[] buf, int size)
    {
        // Replaces a too-small buffer with a fresh zeroed one and drops its old contents. It never
        // shrinks, so buffers stay sized for the largest frame count seen.
        if (buf.Length < size) buf = new float[size];
    }

    private static void SendOmtVideoFromNdi(OMTSend send, in NdiNative.video_frame_v2_t v)
    {
        if (v.p_data == IntPtr.Zero || v.xres <= 0) return;
        int stride = v.line_stride_in_bytes;
        // Length is stride × height: UYVY 1920×1080 with a 3840-byte stride gives 4,147,200 bytes.
        int dataLen = stride * v.yres;
        // Defaults fill missing fields: FourCC 0 becomes UYVY, a zero frame rate becomes
        // 30000/1001, and no aspect ratio becomes width/height, as in 1920/1080 ≈ 1.778. Data
        // points into the NDI frame, so this runs before that frame is freed.
        var mf = new OMTMediaFrame
        {
            Type = OMTFrameType.Video,
            Codec = unchecked((int)(v.FourCC == 0 ? 0x59565955u /* UYVY */ : v.FourCC)),
            Width = v.xres,
            Height = v.yres,
            Stride = stride,
            FrameRateN = v.frame_rate_N == 0 ? 30000 : v.frame_rate_N,
            FrameRateD = v.frame_rate_D == 0 ? 1001 : v.frame_rate_D,
            AspectRatio = v.picture_aspect_ratio > 0 ? v.picture_aspect_ratio : (v.yres > 0 ? (float)v.xres / v.yres : 1.777f),
            Data = v.p_data,
            DataLength = dataLen,
            Timestamp = v.timestamp
        };
        send.Send(mf);
    }

    private static void SendNdiVideoFromOmt(IntPtr send, OMTMediaFrame v)
    {
        if (v.Data == IntPtr.Zero) return;
        // Maps the fields back the other way: codec bits become FourCC, a zero rate becomes
        // 30000/1001, the frame is always progressive, and the OMT timestamp also serves as
        // timecode.
        var vf = new NdiNative.video_frame_v2_t
        {
            xres = v.Width,
            yres = v.Height,
            FourCC = unchecked((uint)v.Codec),
            frame_rate_N = v.FrameRateN == 0 ? 30000 : v.FrameRateN,
            frame_rate_D = v.FrameRateD == 0 ? 1001 : v.FrameRateD,
            picture_aspect_ratio = v.AspectRatio,
            frame_format_type = NdiNative.frame_format_type_e.progressive,
            p_data = v.Data,
            line_stride_in_bytes = v.Stride,
            timestamp = v.Timestamp,
            timecode = v.Timestamp
        };
        NdiNative.send_send_video_v2(send, in vf);
    }

    /// <summary>
    /// Only records the size without raising an event. The next Raise carries it.
    /// </summary>
    private void RaiseVideo(int w, int h) { _lastW = w; _lastH = h; }

    private void Raise(string msg, bool running, int rate = 0, int ch = 0, float[]? peaks = null)
    {
        // Status is invoked synchronously on the calling thread, often a capture thread, so UI
        // handlers must marshal themselves. With no peaks given, a zeroed array of OutChannels
        // values is sent.
        Status?.Invoke(this, new RoomStatusEventArgs
        {
            Message = msg,
            Running = running,
            InRate = rate,
            InChannels = ch,
            VideoW = _lastW,
            VideoH = _lastH,
            Peaks = peaks ?? new float[WarehouseProcessor.OutChannels]
        });
    }

    /// <summary>
    /// Disposing only stops the session: it cancels the loop, waits briefly, and reports "Stopped"
    /// if it was running.
    /// </summary>
    public void Dispose() => Stop();
}
