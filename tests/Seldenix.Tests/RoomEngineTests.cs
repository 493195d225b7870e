/*
 * Runs a real RoomEngine between a TestSender and a TestReceiver for every pairing of OMT and NDI,
 * checking the six output feeds, the video passed through, bypass, ping, source listing and the
 * error for a missing source. Run creates the sender, the engine (configured first when a layout
 * is given) and the receiver, hands them to the check, and disposes them in reverse order.
 */
using Seldenix.Dsp;
using Seldenix.Transport;
using Xunit;

namespace Seldenix.Tests;

/// <summary>The engine between real senders and receivers of the transports, each in its kind.</summary>
[Collection("Senders")] // one at a time: a lone NDI sender of one test would be taken as another's source, and UPDATE_FEED_URL would reach a window's startup check
public class RoomEngineTests
{
    /// <summary>
    /// Eight hex digits of a GUID keep names from different tests apart during discovery.
    /// </summary>
    static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);

    /// <summary>
    /// The largest absolute sample of a plane; Max throws on an empty plane.
    /// </summary>
    static float Peak(float[] plane) => plane.Max(Math.Abs);

    /// <summary>Runs the engine from a test sender to a test receiver and hands the receiver to the check.</summary>
    static void Run(TransportKind inKind, TransportKind outKind, Action<RoomEngine, TestReceiver> check, RoomLayout? layout = null)
    {
        string src = Unique("Tone"), outName = Unique("Out");
        using var sender = new TestSender(inKind, src, 44100);
        using var engine = new RoomEngine();
        if (layout != null) engine.Configure(layout);
        engine.Start(inKind, src, outKind, outName);
        // Created after Start; an OMT receiver keeps looking the name up every 200 ms until the
        // output appears.
        using var receiver = new TestReceiver(outKind, outName);
        check(engine, receiver);
    }

    static void PassesSixChannelsAndTheVideo(TestReceiver rx)
    {
        // Waits for a buffer in which all six channels peak above 1e-3. A rate of 44100 shows that
        // the output keeps the sender's rate.
        var planes = rx.Audio(p => p.All(c => Peak(c) > 1e-3f));
        Assert.NotNull(planes);
        Assert.Equal(6, planes!.Length);
        Assert.Equal(44100, rx.Rate);
        // The predicate ignores the planes, so this just keeps receiving until a video frame has
        // set VideoW. Byte 5 is 5 because the sender's byte i is (byte)i.
        Assert.NotNull(rx.Audio(_ => rx.VideoW > 0));
        Assert.Equal((TestSender.VideoW, TestSender.VideoH, (byte)5), (rx.VideoW, rx.VideoH, rx.VideoByte5));
    }

    [Theory]
    [InlineData(TransportKind.Omt, TransportKind.Omt)]
    [InlineData(TransportKind.Ndi, TransportKind.Ndi)]
    [InlineData(TransportKind.Ndi, TransportKind.Omt)]
    [InlineData(TransportKind.Omt, TransportKind.Ndi)]
    public void MixesTheSourceToSixFeedsAndPassesItsVideoOn(TransportKind inKind, TransportKind outKind) =>
        Run(inKind, outKind, (engine, rx) =>
        {
            PassesSixChannelsAndTheVideo(rx);
            var peaks = new float[6];
            Assert.True(engine.TryCopyPeaks(peaks));
            Assert.All(peaks, v => Assert.True(v > 1e-3f));
        });

    [Fact]
    public void BypassCarriesTheStereoOnTheArraysAndSilencesTheRest()
    {
        var layout = RoomLayout.Preset("warehouse");
        layout.Bypass = true;
        // Under bypass, feeds 0 and 1 must carry the sender's left 0.5 and right 0.25 amplitudes
        // within 0.01, and all the other feeds must stay below 1e-6.
        Run(TransportKind.Omt, TransportKind.Omt, (_, rx) => Assert.NotNull(rx.Audio(p =>
            Math.Abs(Peak(p[0]) - 0.5f) < 0.01f && Math.Abs(Peak(p[1]) - 0.25f) < 0.01f && p.Skip(2).All(c => Peak(c) < 1e-6f))), layout);
    }

    [Fact]
    public void PingPutsAnEightEightyHertzToneOnTheChosenFeed()
    {
        var layout = RoomLayout.Preset("warehouse");
        layout.Bypass = true;
        Run(TransportKind.Omt, TransportKind.Omt, (engine, rx) =>
        {
            // Output has to be flowing before Ping, or the tone could be missed.
            Assert.NotNull(rx.Audio(p => true));
            engine.Ping(2);
            var planes = rx.Audio(p => Peak(p[2]) > 0.3f);
            Assert.NotNull(planes);
            // Counts sign changes between neighbouring samples. An 880 Hz tone crosses zero twice
            // per cycle, so 1024 frames at 44100 give 2*880*1024/44100 = 40 in integer division,
            // and 38 to 42 are accepted.
            int crossings = Enumerable.Range(1, planes![2].Length - 1).Count(i => planes[2][i - 1] < 0 != planes[2][i] < 0);
            Assert.InRange(crossings, 2 * 880 * 1024 / 44100 - 2, 2 * 880 * 1024 / 44100 + 2);
            Assert.True(Peak(planes[3]) < 1e-6f);
            // The tone must end: within 2 s a buffer arrives with feed 2 silent.
            Assert.NotNull(rx.Audio(p => Peak(p[2]) < 1e-6f, 2000));
        }, layout);
    }

    [Theory]
    [InlineData(TransportKind.Omt)]
    [InlineData(TransportKind.Ndi)]
    public void RefreshListsALiveSender(TransportKind kind)
    {
        string name = Unique("Listed");
        // Dispose joins the sender's thread, which releases the sender, so the second lookup must
        // no longer list the name.
        using (new TestSender(kind, name, 48000))
            Assert.Contains(name, new RoomEngine().RefreshSources(kind));
        Assert.DoesNotContain(name, new RoomEngine().RefreshSources(kind));
    }

    [Fact]
    public async Task AnNdiSourceThatIsNotFoundStopsWithAnError()
    {
        using var engine = new RoomEngine();
        var done = new TaskCompletionSource<RoomStatusEventArgs>();
        // Completes on the first status with Running false; TrySetResult ignores any later ones.
        engine.Status += (_, e) => { if (!e.Running) done.TrySetResult(e); };
        engine.Start(TransportKind.Ndi, Unique("Missing"), TransportKind.Omt, Unique("Out"));
        // Racing against a 10 s delay makes the test fail rather than hang if no stopped status
        // ever comes.
        Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(10000)));
        Assert.StartsWith("Error: NDI source not found: Missing", (await done.Task).Message);
    }
}
