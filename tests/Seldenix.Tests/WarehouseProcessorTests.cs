/*
 * Tests WarehouseProcessor, which turns interleaved stereo input into six planar speaker feeds.
 * Impulse feeds a fresh processor a single left-channel sample of 0.5 at frame 0 under a chosen
 * layout, and Feed slices one channel out of the planar output. The tests cover the direct-path
 * delay and gain to the first speaker, surround extra delay shifting channel 4 but not channel 2,
 * preset loading with Reset clearing leftover sound, and muting one speaker.
 */
using Seldenix.Dsp;
using Xunit;

namespace Seldenix.Tests;

public class WarehouseProcessorTests
{
    const int Rate = 48000;

    /// <summary>Runs a left-channel impulse through a processor for the layout and returns the six planar feeds.</summary>
    static float[] Impulse(RoomLayout layout, int frames)
    {
        var p = new WarehouseProcessor(Rate);
        p.ApplyLayout(layout);
        var input = new float[frames * 2];
        // Index 0 is the left sample of frame 0. The right channel stays zero throughout.
        input[0] = 0.5f;
        var output = new float[frames * 6];
        p.ProcessInterleavedStereo(input, output, frames);
        return output;
    }

    /// <summary>
    /// Channel c occupies indices c*frames to (c+1)*frames-1. For example, with 12000 frames,
    /// channel 1 spans 12000 to 23999.
    /// </summary>
    static float[] Feed(float[] planar, int channel, int frames) => planar.Skip(channel * frames).Take(frames).ToArray();

    [Fact]
    public void AnImpulseReachesTheLeftArrayAfterItsDirectDelayAndStaysDry()
    {
        var layout = RoomLayout.Preset("warehouse");
        var fl = layout.Speakers[0];
        float dist = (float)Math.Sqrt(Math.Pow(fl.X - layout.ListenerX, 2) + Math.Pow(fl.Y - layout.ListenerY, 2) + Math.Pow(fl.Z - layout.ListenerZ, 2));
        // Delay is in samples at 343 m/s. For example, 3.43 m gives 0.01 s, which is 480 samples
        // at 48 kHz.
        int delay = (int)Math.Round(dist / 343f * Rate);
        const int frames = 12000;

        var feed = Feed(Impulse(layout, frames), 0, frames);

        var heard = Enumerable.Range(0, frames).Where(i => feed[i] != 0f).ToArray();
        var only = Assert.Single(heard);
        // The window also accepts one sample earlier than the rounded delay.
        Assert.InRange(only, delay - 1, delay);
        // The gain is 0.92 times the distance falloff 1/(1+0.045·d) times the speaker's dB gain.
        // For example, at d=10 m and 0 dB: 0.5·0.92/1.45 ≈ 0.317.
        float expected = 0.5f * 0.92f / (1f + dist * 0.045f) * (float)Math.Pow(10, fl.GainDb / 20);
        Assert.Equal(expected, feed[only], 4);
        // A fresh render checks that the right-front feed stays fully silent for a left-only
        // impulse.
        Assert.All(Feed(Impulse(layout, frames), 1, frames), v => Assert.Equal(0f, v));
    }

    [Fact]
    public void SurroundExtraDelayMovesOnlyTheSurroundEchoes()
    {
        const int frames = 24000;
        var near = RoomLayout.Preset("bunker");
        near.TailLevel = 0f;
        // With the tail off and early echoes boosted, the loudest surround sample is an early
        // echo.
        near.EarlyLevel = 2f;
        var far = near.Clone();
        far.SurroundExtraMs = near.SurroundExtraMs + 100f;

        var a = Impulse(near, frames);
        var b = Impulse(far, frames);

        int Loudest(float[] f) => Enumerable.Range(0, f.Length).OrderByDescending(i => Math.Abs(f[i])).First();
        // 100 ms at 48 kHz is 4800 samples, or Rate/10. Channel 2 must not move at all.
        Assert.Equal(Rate / 10, Loudest(Feed(b, 4, frames)) - Loudest(Feed(a, 4, frames)));
        Assert.Equal(Feed(a, 2, frames), Feed(b, 2, frames));
    }

    [Fact]
    public void ApplyPresetLoadsTheRoomAndResetClearsWhatStillRings()
    {
        var p = new WarehouseProcessor(Rate);
        p.ApplyPreset(WarehouseProcessor.PresetKind.Hangar, 2, 0.5f);
        // The Hangar preset loads a 110 m room, and grit and wet come from the arguments.
        Assert.Equal((110f, 2, 0.5f), (p.Layout.LengthM, p.GritLevel, p.Wet));

        const int frames = 4800;
        var output = new float[frames * 6];
        var input = new float[frames * 2];
        input[0] = input[1] = 0.5f;
        p.ProcessInterleavedStereo(input, output, frames);
        // After Reset, pure silence must give all-zero output, proving that no delayed or
        // reverberant sound survives.
        p.Reset();
        p.ProcessInterleavedStereo(new float[frames * 2], output, frames);
        Assert.All(output, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void AMutedSpeakerIsSilent()
    {
        var layout = RoomLayout.Preset("hangar");
        layout.Speakers[5].Mute = true;
        const int frames = 20000;
        var output = Impulse(layout, frames);
        Assert.All(Feed(output, 5, frames), v => Assert.Equal(0f, v));
        // Channel 4 still carries signal, so muting acts only on the chosen speaker.
        Assert.Contains(Feed(output, 4, frames), v => v != 0f);
    }
}
