/*
 * Renders stereo input into six planar output channels (FL FR FC LFE BL BR) that imitate a large
 * reflective room. ApplyLayout turns a RoomLayout into sample delays, gains and filter
 * coefficients, stored in shared fields and in one ChannelTap per output. For each sample,
 * MixSample writes the input into delay lines and builds a shared recirculating tail and a
 * distorted grit bus; Voice then assembles each channel from these. Every call advances internal
 * state, so one instance follows one stream. Layout changes apply from the next sample, and Reset
 * clears signal history but keeps the settings.
 */
using System;

namespace Seldenix.Dsp;

public sealed class WarehouseProcessor
{
    public enum PresetKind { Warehouse, Hangar, Dock, Bunker }

    public const int OutChannels = 6;
    /// <summary>
    /// Speed of sound in m/s, used to convert path lengths in meters into sample delays.
    /// </summary>
    private const float Speed = 343f;

    private readonly int _sampleRate;
    private float _crushMix;
    private int _predelay;
    private int _surrExtra;
    /// <summary>
    /// Delays in samples for the room diagonal and for twice the length, shared by the tail taps
    /// and the grit bus.
    /// </summary>
    private int _diag;
    private int _dbl;

    /// <summary>
    /// Dry left, right and mid histories, plus two feedback lines (_tail, _grit) that store their
    /// own output.
    /// </summary>
    private readonly DelayLine _lIn = new(), _rIn = new(), _mid = new();
    private readonly DelayLine _tail = new(), _grit = new();
    private readonly ChannelTap[] _ch = new ChannelTap[OutChannels];
    private readonly OnePole _lpTail = new(), _hpTail = new(), _lpGrit = new(), _lpLfe = new();
    private readonly Allpass _metal = new();
    private readonly Envelope _lfeEnv = new();

    private int[] _tailTaps = Array.Empty<int>();
    private int[] _farTaps = Array.Empty<int>();

    /// <summary>
    /// Placeholder values; the constructor's ApplyLayout overwrites them.
    /// </summary>
    private float _masterWet = 1f, _decay = 0.72f, _drive = 1f, _arrayGain = 1f;
    private float _earlyLevel = 1f, _tailLevel = 1f, _centerLevel = 1f, _lfeLevel = 1f, _surrLevel = 1f, _diffusion = 0.55f;
    private int _gritLevel = 1, _bits = 16;

    private RoomLayout _layout = new();

    public WarehouseProcessor(int sampleRate = 48000)
    {
        // Every delay line holds four seconds: 192000 samples at 48 kHz. Samples clamps to Size -
        // 2, so a path longer than about 1372 m collapses to the maximum. A 200 m room's far tap
        // of 9 x length (1800 m, about 5.25 s) reads at 191998.
        _sampleRate = Math.Max(8000, sampleRate);
        int size = Math.Max(_sampleRate * 4, 4096);
        foreach (var d in new[] { _lIn, _rIn, _mid, _tail, _grit }) d.Resize(size);
        for (int i = 0; i < OutChannels; i++) _ch[i] = new ChannelTap();
        ApplyLayout(RoomLayout.Preset("warehouse"));
    }

    public int SampleRate => _sampleRate;
    public RoomLayout Layout => _layout;
    public PresetKind Preset { get; private set; } = PresetKind.Warehouse;
    public int GritLevel => _gritLevel;
    public float Wet => _masterWet;

    /// <summary>
    /// The grit and wet arguments replace the preset's values, and ApplyLayout then clamps them to
    /// 0..3 and 0..2.
    /// </summary>
    public void ApplyPreset(PresetKind preset, int grit, float wet)
    {
        Preset = preset;
        var layout = RoomLayout.Preset(preset switch
        {
            PresetKind.Hangar => "hangar",
            PresetKind.Dock => "dock",
            PresetKind.Bunker => "bunker",
            _ => "warehouse",
        });
        layout.Grit = grit;
        layout.MasterWet = wet;
        ApplyLayout(layout);
    }

    /// <summary>
    /// The caller's object is kept and clamped in place, and Layout returns that same instance.
    /// Later edits to it have no effect until ApplyLayout is called again, because everything is
    /// copied into fields here.
    /// </summary>
    public void ApplyLayout(RoomLayout layout)
    {
        _layout = layout;
        layout.ClampAll();

        _masterWet = layout.MasterWet;
        _decay = layout.Decay;
        _gritLevel = layout.Grit;
        _arrayGain = layout.ArrayGain;
        _earlyLevel = layout.EarlyLevel;
        _tailLevel = layout.TailLevel;
        _centerLevel = layout.CenterLevel;
        _lfeLevel = layout.LfeLevel;
        _surrLevel = layout.SurroundLevel;
        // The milliseconds are turned into meters and Samples divides by Speed again, so the net
        // step is ms to samples: 18 ms becomes 6.174 m, which is 864 samples at 48 kHz, with a
        // floor of 1.
        _predelay = Samples(layout.PredelayMs / 1000f * Speed);
        _surrExtra = Samples(layout.SurroundExtraMs / 1000f * Speed);

        // The surface factor times Decay gives the reflection gain a. The default Concrete with
        // 0.72 gives 0.6048.
        float surfaceRt = layout.Surface switch
        {
            RoomSurface.Metal => 0.92f,
            RoomSurface.Brick => 0.78f,
            RoomSurface.Wood => 0.62f,
            _ => 0.84f,
        };
        float a = surfaceRt * layout.Decay;
        float fc = layout.HighCutHz;
        // The grit lowpass sits at 85% of the high cut but never below 800 Hz; 4200 gives 3570.
        float tailCut = Math.Max(800f, layout.HighCutHz * 0.85f);

        _lpTail.SetLowpass(fc, _sampleRate);
        _hpTail.SetHighpass(layout.LowCutHz, _sampleRate);
        _lpGrit.SetLowpass(tailCut, _sampleRate);
        _lpLfe.SetLowpass(120f, _sampleRate);
        // The allpass delay is 3.3 ms: 158 samples at 48 kHz, clamped to 255 by its 256-slot
        // buffer above about 77 kHz. The coefficient is 0.2 + 0.55 x Flutter, which is 0.3925 by
        // default.
        _metal.Set(0.0033f * _sampleRate, 0.2f + layout.Flutter * 0.55f);
        _lfeEnv.Set(0.018f, 0.22f, _sampleRate);

        // With the defaults (Grit 1, Flutter 0.35): crushMix = 0.18 x 0.75 = 0.135, drive = 1 +
        // 1.1 + 0.28 = 2.38, bits = 13. Grit 0 gives crushMix 0, and Crush then passes the signal
        // through.
        _crushMix = layout.Grit * 0.18f * (0.4f + layout.Flutter);
        _drive = 1f + layout.Grit * 1.1f + layout.Flutter * 0.8f;
        _bits = layout.Grit switch { 0 => 16, 1 => 13, 2 => 11, _ => 9 };
        _diffusion = layout.Diffusion;

        var listener = new Vec3(layout.ListenerX, layout.ListenerY, layout.ListenerZ);
        var spL = new Vec3(layout.Speakers[0].X, layout.Speakers[0].Y, layout.Speakers[0].Z);
        var spR = new Vec3(layout.Speakers[1].X, layout.Speakers[1].Y, layout.Speakers[1].Z);
        var spCtr = new Vec3((spL.X + spR.X) * 0.5f, (spL.Y + spR.Y) * 0.5f, (spL.Z + spR.Z) * 0.5f);

        // For 72 x 38 the diagonal is 81.41 m, or 11393 samples at 48 kHz; _dbl is 144 m, or 20152
        // samples.
        _diag = Samples(Hyp(layout.LengthM, layout.WidthM));
        _dbl = Samples(layout.LengthM * 2f);

        // _tailTaps feed the recirculating tail. _farTaps only read the dry mid line, so they add
        // late echoes without feedback.
        _tailTaps = new[]
        {
            Samples(layout.LengthM), _diag, _dbl, Samples(layout.LengthM * 3.05f),
        };
        _farTaps = new[]
        {
            Samples(layout.LengthM * 4.2f), Samples(layout.LengthM * 6.4f), Samples(layout.LengthM * 9f),
        };

        // Roles come from the index alone: 0 and 1 are the arrays, 2 (FC) and 3 (LFE) read mid, 4
        // (BL) reads left, and 5 (BR) reads right. Layout.Speakers must therefore follow that
        // order.
        for (int c = 0; c < OutChannels; c++)
        {
            var spot = layout.Speakers[c];
            var src = new Vec3(spot.X, spot.Y, spot.Z);
            var t = _ch[c];
            t.Mute = spot.Mute;
            t.IsArray = c <= 1;
            t.UseRight = c == 1 || c == 5;
            t.UseMid = c == 2 || c == 3;
            t.IsLfe = c == 3;
            t.IsSurr = c == 4 || c == 5;
            t.Wet = spot.Wet;
            t.Gain = Db(spot.GainDb);

            // Reflections are traced from a front array position (the matching array, or the
            // midpoint of both for FC and LFE), not from the channel's own spot. A channel's own
            // X/Y/Z only sets the direct path of the two arrays.
            var rPos = t.IsArray ? src : (t.UseRight ? spR : (t.UseMid ? spCtr : spL));
            float drPos = Dist(rPos, listener);
            t.DirectDelay = Samples(drPos);
            // The distance rolloff at 30 m is 1 / 2.35 = 0.4255. DirectDelay and DirectGain are
            // read only by the array channels.
            t.DirectGain = 1f / (1f + drPos * 0.045f);

            // First-order image sources: mirrors across the side walls at x = ±W/2, the front and
            // back walls at y = ±L/2, and the ceiling at z = H. The floor is not mirrored. The end
            // walls reflect 0.92 a and the ceiling 0.75 a.
            var imgs = new[]
            {
                (new Vec3(-layout.WidthM - rPos.X, rPos.Y, rPos.Z), a),
                (new Vec3(layout.WidthM - rPos.X, rPos.Y, rPos.Z), a),
                (new Vec3(rPos.X, layout.LengthM - rPos.Y, rPos.Z), a * 0.92f),
                (new Vec3(rPos.X, -layout.LengthM - rPos.Y, rPos.Z), a * 0.92f),
                (new Vec3(rPos.X, rPos.Y, 2f * layout.HeightM - rPos.Z), a * 0.75f),
            };

            t.ReflDelay = new int[imgs.Length];
            t.ReflGain = new float[imgs.Length];
            for (int k = 0; k < imgs.Length; k++)
            {
                float d = Dist(imgs[k].Item1, listener);
                // Each reflection also waits the predelay, and BL/BR add the surround offset: 45
                // ms by default, or 2160 samples at 48 kHz.
                t.ReflDelay[k] = Samples(d) + _predelay + (t.IsSurr ? _surrExtra : 0);
                // Air loss is exp(-AirAbsorb x 0.012 x d), combined with 1 / (1 + 0.06 d)
                // spreading. At the default 0.55 and d = 50 m these are 0.719 and 0.25.
                float air = MathF.Exp(-layout.AirAbsorb * 0.012f * d);
                t.ReflGain[k] = imgs[k].Item2 * air / (1f + d * 0.06f) * _earlyLevel;
            }

            // Arrays stay nearly full-band, LFE gets 120 Hz, and surrounds get 65% of the high cut
            // (4200 gives 2730). FC gets 5500 - 1800 x AirAbsorb, which is 4510 by default.
            float chanLp = t.IsArray ? 14000f
                : t.IsLfe ? 120f
                : t.IsSurr ? fc * 0.65f
                : 5500f - layout.AirAbsorb * 1800f;
            t.Lp.SetLowpass(Math.Clamp(chanLp, 80f, 16000f), _sampleRate);
        }
    }

    /// <summary>
    /// Only signal history and filter states are cleared. Delays, gains and coefficients from
    /// ApplyLayout stay.
    /// </summary>
    public void Reset()
    {
        _lIn.Clear(); _rIn.Clear(); _mid.Clear(); _tail.Clear(); _grit.Clear();
        _lpTail.Reset(); _hpTail.Reset(); _lpGrit.Reset(); _lpLfe.Reset();
        _metal.Reset(); _lfeEnv.Reset();
        foreach (var c in _ch) c.Lp.Reset();
    }

    /// <summary>
    /// The input holds L,R pairs and needs 2 x frames values. The output holds six consecutive
    /// blocks of frames samples in FL FR FC LFE BL BR order, so it needs 6 x frames values. Spans
    /// that are too short throw IndexOutOfRangeException partway through.
    /// </summary>
    public void ProcessInterleavedStereo(ReadOnlySpan<float> interleaved, Span<float> planarOut, int frames)
    {
        if (frames <= 0) return;
        for (int n = 0; n < frames; n++)
        {
            MixSample(
                interleaved[n * 2], interleaved[n * 2 + 1],
                out planarOut[n], out planarOut[frames + n], out planarOut[frames * 2 + n],
                out planarOut[frames * 3 + n], out planarOut[frames * 4 + n], out planarOut[frames * 5 + n]);
        }
    }

    /// <summary>
    /// The input is written before any read, and DelayLine.Read(1) then returns the sample just
    /// written. That makes Samples' minimum of 1 mean zero latency.
    /// </summary>
    public void MixSample(float l, float r, out float fl, out float fr, out float fc,
        out float lfe, out float bl, out float br)
    {
        l = Soft(l * 0.92f);
        r = Soft(r * 0.92f);
        float mid = 0.707f * (l + r);

        _lIn.Write(l); _rIn.Write(r); _mid.Write(mid);

        // The tail sums the recirculating line (output gain 0.42 + 0.22 x Decay, which is 0.5784
        // by default) with the far echoes, weighted by 0.16 + 0.28 x Diffusion (0.314). The sum is
        // then lowpassed at HighCutHz and highpassed at LowCutHz.
        float tailMix = _hpTail.Process(_lpTail.Process(
            Recur(_tail, mid, _tailTaps, new[] { 0.40f, 0.30f, 0.21f, 0.14f }, 0.42f + _decay * 0.22f)
            + (0.16f + _diffusion * 0.28f) * Fir(_mid, _farTaps, new[] { 0.10f, 0.07f, 0.045f })));
        tailMix *= _tailLevel;

        // The grit bus has its own feedback line on the diagonal and double-length delays. Its
        // output is driven through tanh, bit-crushed, smeared by the allpass and then lowpassed.
        float gritMix = Recur(_grit, mid, new[] { _diag, _dbl }, new[] { 0.36f, 0.20f }, 0.5f);
        gritMix = _lpGrit.Process(_metal.Process(Crush(TanhDrive(gritMix, _drive), _bits, _crushMix)));

        fl = Voice(0, l, r, mid, tailMix, gritMix);
        fr = Voice(1, l, r, mid, tailMix, gritMix);
        fc = Voice(2, l, r, mid, tailMix, gritMix);
        lfe = Voice(3, l, r, mid, tailMix, gritMix);
        bl = Voice(4, l, r, mid, tailMix, gritMix);
        br = Voice(5, l, r, mid, tailMix, gritMix);
    }

    /// <summary>
    /// Array channels return only their delayed direct signal, so MasterWet, Wet and the
    /// reflections do not affect them. Other channels sum the reflections, tail and grit, then
    /// scale, filter and soft-clip.
    /// </summary>
    private float Voice(int idx, float l, float r, float mid, float tail, float gritMix)
    {
        var t = _ch[idx];
        if (t.Mute) return 0f;
        var src = t.UseRight ? _rIn : (t.UseMid ? _mid : _lIn);
        if (t.IsArray)
        {
            float arr = src.Read(t.DirectDelay) * t.DirectGain * _arrayGain * t.Gain;
            return Soft(arr);
        }

        float mix = 0f;
        for (int k = 0; k < t.ReflDelay.Length; k++)
            mix += src.Read(t.ReflDelay[k]) * t.ReflGain[k];

        float levMul = t.IsSurr ? _surrLevel : (t.IsLfe ? _lfeLevel : _centerLevel);
        mix += tail * (t.IsSurr ? 0.7f : (t.IsLfe ? 0.85f : 0.4f));
        // At grit 1, surrounds take 0.24 of the grit bus, LFE 0.02 and FC 0.06. At grit 0,
        // surrounds still take 0.14.
        mix += gritMix * (t.IsSurr ? (0.14f + 0.10f * _gritLevel) : (t.IsLfe ? 0.02f * _gritLevel : 0.06f * _gritLevel));

        float chOut = _masterWet * t.Wet * levMul * mix * t.Gain;
        chOut = t.Lp.Process(chOut);
        // The LFE channel gets a second 120 Hz lowpass and a simple limiter. Once the envelope
        // passes 0.12, the signal is scaled by 0.12 / env (env 0.3 gives x 0.4), then raised by
        // 1.2. The envelope tracks the signal before this reduction.
        if (t.IsLfe)
        {
            chOut = _lpLfe.Process(chOut);
            float env = _lfeEnv.Process(Math.Abs(chOut));
            if (env > 0.12f) chOut *= 0.12f / env;
            chOut *= 1.2f;
        }
        return Soft(chOut);
    }

    /// <summary>
    /// At 48 kHz, 343 m becomes 48000 samples. The result is kept in [1, Size - 2].
    /// </summary>
    private int Samples(float meters) => Math.Clamp((int)Math.Round(meters / Speed * _sampleRate), 1, _lIn.Size - 2);

    private static float Dist(Vec3 a, Vec3 b)
    {
        float dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    private static float Hyp(float a, float b) => MathF.Sqrt(a * a + b * b);
    /// <summary>
    /// Decibels to a linear factor: 2 dB gives 1.2589 and -18 dB gives 0.1259.
    /// </summary>
    private static float Db(float db) => MathF.Pow(10f, db / 20f);

    /// <summary>
    /// Read-only weighted tap sum. Taps and weights are paired up to the shorter array.
    /// </summary>
    private static float Fir(DelayLine d, int[] taps, params float[] decays)
    {
        float e = 0f;
        int n = Math.Min(taps.Length, decays.Length);
        for (int i = 0; i < n; i++) e += d.Read(taps[i]) * decays[i];
        return e;
    }

    /// <summary>
    /// When the absolute tap weights add up to more than 0.72 they are rescaled to 0.72, which
    /// keeps the loop gain below 1 so the line decays. The tail weights sum to 1.05 and become
    /// 0.274, 0.206, 0.144 and 0.096. The grit weights (0.56) stay unscaled.
    /// </summary>
    private static float Recur(DelayLine d, float x, int[] taps, float[] decays, float outGain)
    {
        float fb = 0f;
        int n = Math.Min(taps.Length, decays.Length);
        float feedback = 0f;
        for (int k = 0; k < n; k++) feedback += Math.Abs(decays[k]);
        float scale = feedback > 0.72f ? (0.72f / feedback) : 1f;
        for (int k = 0; k < n; k++) fb += d.Read(taps[k]) * decays[k] * scale;
        float y = x * 0.62f + fb;
        d.Write(y);
        return y * Math.Clamp(outGain, 0f, 0.8f);
    }

    /// <summary>
    /// Computes tanh through exp and returns ±1 once |v| exceeds 4, where tanh is already within
    /// 0.001 of 1.
    /// </summary>
    private static float TanhDrive(float x, float drive)
    {
        float v = x * drive;
        if (v > 4f) return 1f; if (v < -4f) return -1f;
        float e = MathF.Exp(2f * v);
        return (e - 1f) / (e + 1f);
    }

    /// <summary>
    /// With 13 bits there are 4096 steps per unit amplitude. The quantized value is blended with
    /// the input by mix.
    /// </summary>
    private static float Crush(float x, int bits, float mix)
    {
        if (mix <= 0.001f) return x;
        float levels = (1 << Math.Clamp(bits, 4, 16)) * 0.5f;
        float q = MathF.Round(x * levels) / levels;
        return x + (q - x) * mix;
    }

    /// <summary>
    /// Linear within ±0.95; beyond that the slope drops to 0.08, so 2.0 becomes 1.034.
    /// </summary>
    private static float Soft(float x)
    {
        if (x > 0.95f) return 0.95f + (x - 0.95f) * 0.08f;
        if (x < -0.95f) return -0.95f + (x + 0.95f) * 0.08f;
        return x;
    }

    private readonly struct Vec3
    {
        public readonly float X, Y, Z;
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    /// <summary>
    /// Per-output settings written by ApplyLayout and read by Voice, with one Lp filter state per
    /// channel.
    /// </summary>
    private sealed class ChannelTap
    {
        public bool Mute;
        public bool UseRight, UseMid, IsLfe, IsSurr, IsArray;
        public int DirectDelay;
        public float DirectGain;
        public float Wet;
        public float Gain = 1f;
        public int[] ReflDelay = Array.Empty<int>();
        public float[] ReflGain = Array.Empty<float>();
        public OnePole Lp { get; } = new();
    }
}

/// <summary>
/// Circular buffer in which _w is the next slot to write. After a Write, Read(1) is the newest
/// sample, while Read(0) is the slot about to be overwritten, which is the oldest.
/// </summary>
internal sealed class DelayLine
{
    private float[] _buf = new float[1024];
    private int _w;

    public int Size => _buf.Length;

    public void Resize(int size)
    {
        _buf = new float[size];
        _w = 0;
    }

    public void Clear()
    {
        Array.Clear(_buf);
        _w = 0;
    }

    public void Write(float x)
    {
        _buf[_w] = x;
        _w++;
        if (_w >= _buf.Length) _w = 0;
    }

    public float Read(int delay)
    {
        delay = Math.Clamp(delay, 0, _buf.Length - 1);
        int i = _w - delay;
        if (i < 0) i += _buf.Length;
        return _buf[i];
    }
}

/// <summary>
/// One-pole smoother y += a(x - y) with a = 1 - exp(-2π fc / sr); 4200 Hz at 48 kHz gives a ≈
/// 0.423. Highpass mode returns the input minus that smoothed state. Before a Set call, a = 1 and
/// the lowpass passes the input unchanged.
/// </summary>
internal sealed class OnePole
{
    private float _z;
    private float _a = 1f;
    private bool _hp;

    public void SetLowpass(float hz, int sr) { _hp = false; _a = 1f - MathF.Exp(-2f * MathF.PI * hz / sr); }
    public void SetHighpass(float hz, int sr) { _hp = true; _a = 1f - MathF.Exp(-2f * MathF.PI * hz / sr); }

    public float Process(float x)
    {
        _z += _a * (x - _z);
        return _hp ? x - _z : _z;
    }

    public void Reset() => _z = 0f;
}

/// <summary>
/// Allpass on a fixed 256-slot buffer: the output is -g x plus the value stored D samples earlier,
/// and the slot stores x + g y.
/// </summary>
internal sealed class Allpass
{
    private readonly float[] _buf = new float[256];
    private int _w, _delay = 32;
    private float _g = 0.4f;

    public void Set(float delaySamples, float g)
    {
        _delay = Math.Clamp((int)delaySamples, 2, _buf.Length - 1);
        _g = Math.Clamp(g, 0f, 0.95f);
    }

    public float Process(float x)
    {
        int r = _w - _delay;
        if (r < 0) r += _buf.Length;
        float buffered = _buf[r];
        float y = -_g * x + buffered;
        _buf[_w] = x + _g * y;
        _w++;
        if (_w >= _buf.Length) _w = 0;
        return y;
    }

    public void Reset()
    {
        Array.Clear(_buf);
        _w = 0;
    }
}

/// <summary>
/// Follower that moves toward rising input with the attack coefficient and toward falling input
/// with the release coefficient. 18 ms at 48 kHz gives an attack of 1 - exp(-1/864) ≈ 0.00116.
/// </summary>
internal sealed class Envelope
{
    private float _y;
    private float _at = 0.01f, _rt = 0.1f;

    public void Set(float attackSec, float releaseSec, int sr)
    {
        _at = 1f - MathF.Exp(-1f / (attackSec * sr));
        _rt = 1f - MathF.Exp(-1f / (releaseSec * sr));
    }

    public float Process(float x)
    {
        float c = x > _y ? _at : _rt;
        _y += c * (x - _y);
        return _y;
    }

    public void Reset() => _y = 0f;
}
