/*
 * Test endpoints for the two transports, OMT through libomtnet and NDI through NdiNative.
 * TestSender runs a background thread that sends a 1024-frame stereo buffer and a video frame
 * every 15 ms until Dispose cancels and joins it; that thread owns the native sender and frees it
 * on exit. TestReceiver polls: Audio calls NextOmt or NextNdi until a buffer matches or time runs
 * out, and records the rate and the latest video size and byte 5 along the way.
 */
using System.Runtime.InteropServices;
using libomtnet;
using Seldenix.Transport;

namespace Seldenix.Tests;

/// <summary>
/// Publishes, as OMT or NDI, a stereo tone (left 0.5 at 440 Hz, right 0.25 at 660 Hz) in 1024-frame
/// buffers and a 64×36 video frame whose bytes count up.
/// </summary>
sealed class TestSender : IDisposable
{
    public const int VideoW = 64, VideoH = 36;
    readonly CancellationTokenSource _stop = new();
    readonly Thread _thread;

    public TestSender(TransportKind kind, string name, int rate)
    {
        OMTSend? omt = kind == TransportKind.Omt ? new OMTSend(name, OMTQuality.Medium) : null;
        // The UTF-8 name is allocated for both kinds and freed by the thread when it exits.
        IntPtr ndiName = NdiNative.AllocUtf8(name), ndi = IntPtr.Zero;
        if (omt == null)
        {
            NdiNative.InitLoader();
            var cfg = new NdiNative.send_create_t { p_ndi_name = ndiName };
            ndi = NdiNative.send_create(in cfg);
        }
        _thread = new Thread(() =>
        {
            // Planar layout: left fills the first 1024 floats and right the next 1024, which is
            // why the NDI channel stride is 4096 bytes.
            var audio = new float[2 * 1024];
            var video = Enumerable.Range(0, VideoW * VideoH * 4).Select(i => (byte)i).ToArray();
            // Both buffers stay pinned for the thread's whole life, because each frame passes
            // their addresses to the transport.
            var ha = GCHandle.Alloc(audio, GCHandleType.Pinned);
            var hv = GCHandle.Alloc(video, GCHandleType.Pinned);
            // t counts frames already sent, so the sine phase (t + i) / rate carries on across
            // buffers; it is also the timestamp.
            for (long t = 0; !_stop.IsCancellationRequested; t += 1024)
            {
                for (int i = 0; i < 1024; i++)
                {
                    audio[i] = 0.5f * (float)Math.Sin(2 * Math.PI * 440 * (t + i) / rate);
                    audio[1024 + i] = 0.25f * (float)Math.Sin(2 * Math.PI * 660 * (t + i) / rate);
                }
                if (omt != null)
                {
                    omt.Send(new OMTMediaFrame { Type = OMTFrameType.Audio, Codec = 0x31415046, SampleRate = rate, Channels = 2, SamplesPerChannel = 1024, Data = ha.AddrOfPinnedObject(), DataLength = audio.Length * 4, Timestamp = t });
                    omt.Send(new OMTMediaFrame { Type = OMTFrameType.Video, Codec = 0x41524742, Width = VideoW, Height = VideoH, Stride = VideoW * 4, FrameRateN = 30, FrameRateD = 1, Data = hv.AddrOfPinnedObject(), DataLength = video.Length, Timestamp = t });
                }
                else
                {
                    var af = new NdiNative.audio_frame_v2_t { sample_rate = rate, no_channels = 2, no_samples = 1024, channel_stride_in_bytes = 4096, p_data = ha.AddrOfPinnedObject(), timestamp = t };
                    NdiNative.send_send_audio_v2(ndi, in af);
                    var vf = new NdiNative.video_frame_v2_t { xres = VideoW, yres = VideoH, FourCC = 0x41524742, line_stride_in_bytes = VideoW * 4, p_data = hv.AddrOfPinnedObject(), timestamp = t };
                    NdiNative.send_send_video_v2(ndi, in vf);
                }
                // A 1024-frame buffer lasts about 23 ms at 44100, so this loop sends faster than
                // real time.
                Thread.Sleep(15);
            }
            // Cleanup runs on the sending thread after the loop, so no send can overlap the
            // destroy.
            omt?.Dispose();
            if (ndi != IntPtr.Zero) NdiNative.send_destroy(ndi);
            Marshal.FreeHGlobal(ndiName);
            ha.Free();
            hv.Free();
        }) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        // Returns only once the thread has released the sender; for OMT that also removes its
        // discovery entry.
        _stop.Cancel();
        _thread.Join();
    }
}

/// <summary>Receives the processor's output, as OMT or NDI, from the named sender.</summary>
sealed class TestReceiver : IDisposable
{
    readonly OMTReceive? _omt;
    readonly IntPtr _ndi, _ndiName;
    public int Rate, VideoW, VideoH;
    public byte VideoByte5;

    public TestReceiver(TransportKind kind, string name)
    {
        if (kind == TransportKind.Omt)
        {
            // Returns early, so the NDI handles stay zero and Dispose skips them.
            _omt = new OMTReceive(name, OMTFrameType.Audio | OMTFrameType.Video, OMTPreferredVideoFormat.UYVYorBGRA, OMTReceiveFlags.None);
            return;
        }
        NdiNative.InitLoader();
        _ndiName = NdiNative.AllocUtf8(name);
        var cfg = new NdiNative.recv_create_v3_t { source_to_connect_to = new NdiNative.source_t { p_ndi_name = _ndiName } };
        _ndi = NdiNative.recv_create_v3(in cfg);
    }

    /// <summary>The six planes of the first output buffer that matches, or null within the timeout.</summary>
    public float[][]? Audio(Func<float[][], bool> match, int timeoutMs = 10000)
    {
        // Each pass can block for up to 50 ms, so a call can overrun its timeout by about that
        // much.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end)
        {
            var planes = _omt != null ? NextOmt() : NextNdi();
            if (planes != null && match(planes)) return planes;
        }
        return null;
    }

    float[][]? NextOmt()
    {
        var f = new OMTMediaFrame();
        // Video is polled with no wait, taking at most one frame per pass. Its Data is read at
        // once, because it stays valid only until the next video Receive.
        if (_omt!.Receive(OMTFrameType.Video, 0, ref f))
            (VideoW, VideoH, VideoByte5) = (f.Width, f.Height, Marshal.ReadByte(f.Data, 5));
        if (!_omt.Receive(OMTFrameType.Audio, 50, ref f)) return null;
        Rate = f.SampleRate;
        // OMT audio is planar float with each channel's samples back to back, so the stride is
        // SamplesPerChannel * 4 bytes.
        return Planes(f.Data, f.Channels, f.SamplesPerChannel, f.SamplesPerChannel * 4);
    }

    unsafe float[][]? NextNdi()
    {
        var vf = new NdiNative.video_frame_v2_t();
        var af = new NdiNative.audio_frame_v2_t();
        // Captures into stack locals by address; only the frame of the returned type is read, and
        // then freed.
        switch (NdiNative.recv_capture_v2(_ndi, (IntPtr)(&vf), (IntPtr)(&af), IntPtr.Zero, 50))
        {
            case NdiNative.frame_type_e.video:
                (VideoW, VideoH, VideoByte5) = (vf.xres, vf.yres, Marshal.ReadByte(vf.p_data, 5));
                NdiNative.recv_free_video_v2(_ndi, ref vf);
                return null;
            case NdiNative.frame_type_e.audio:
                Rate = af.sample_rate;
                var planes = Planes(af.p_data, af.no_channels, af.no_samples, af.channel_stride_in_bytes);
                NdiNative.recv_free_audio_v2(_ndi, ref af);
                return planes;
            default:
                return null;
        }
    }

    /// <summary>
    /// Copies each channel from data + c * stride bytes; with a stride of 4096, channel 3 starts
    /// 12288 bytes in.
    /// </summary>
    static float[][] Planes(IntPtr data, int channels, int frames, int stride) =>
        Enumerable.Range(0, channels).Select(c =>
        {
            var plane = new float[frames];
            Marshal.Copy(data + c * stride, plane, 0, frames);
            return plane;
        }).ToArray();

    public void Dispose()
    {
        _omt?.Dispose();
        if (_ndi != IntPtr.Zero) NdiNative.recv_destroy(_ndi);
        if (_ndiName != IntPtr.Zero) Marshal.FreeHGlobal(_ndiName);
    }
}
