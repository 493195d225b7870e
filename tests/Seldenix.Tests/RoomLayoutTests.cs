/*
 * Checks RoomLayout's own logic without a window or transport: presets, clamping, the JSON round
 * trip with repair on load, and id lookup.
 */
using System.Text.Json;
using Seldenix.Dsp;
using Xunit;

namespace Seldenix.Tests;

public class RoomLayoutTests
{
    [Fact]
    public void PresetsPickTheirRoomAndUnknownNamesGiveTheWarehouse()
    {
        Assert.Equal(110f, RoomLayout.Preset("hangar").LengthM);
        Assert.Equal(RoomSurface.Brick, RoomLayout.Preset("dock").Surface);
        Assert.Equal(3, RoomLayout.Preset("bunker").Grit);
        Assert.Equal("Massive warehouse", RoomLayout.Preset("Hangar").Name);
    }

    [Fact]
    public void ClampAllBoundsTheRoomFirstThenWhatStandsInIt()
    {
        // A width of 2 clamps up to 6 and a height of 99 down to 40. The listener's 50 then clamps
        // to 2.5 and speaker 4's -50 to -2.7, both against the already clamped half width of 3.
        var l = new RoomLayout { WidthM = 2f, ListenerX = 50f, HeightM = 99f };
        l.Speakers[4].X = -50f;
        l.Speakers[4].GainDb = 40f;
        l.ClampAll();
        Assert.Equal(6f, l.WidthM);
        Assert.Equal(40f, l.HeightM);
        Assert.Equal(2.5f, l.ListenerX);
        Assert.Equal(-2.7f, l.Speakers[4].X, 4);
        Assert.Equal(12f, l.Speakers[4].GainDb);
    }

    [Fact]
    public void JsonRoundTripKeepsEveryFieldAndClampsWhatItReads()
    {
        var l = RoomLayout.Preset("dock");
        l.PredelayMs = 77f;
        l.Bypass = true;
        l.Speakers[2].Mute = true;
        var back = RoomLayout.FromJson(l.ToJson());
        Assert.Equal(l.ToJson(), back.ToJson());
        // FromJson clamps what it reads: a LowCutHz of 9000 comes back as 400.
        Assert.Equal(400f, RoomLayout.FromJson("{\"LowCutHz\": 9000}").LowCutHz);
    }

    [Fact]
    public void ASpeakerArrayNotSixLongGetsDefaultsForTheLoadedRoom()
    {
        // A one-element speaker array is replaced by all six defaults for a 100 m room, with FL
        // placed at Y 42.
        var l = RoomLayout.FromJson("{\"LengthM\": 100, \"Speakers\": [{\"Id\": \"FL\"}]}");
        Assert.Equal(RoomLayout.Ids, l.Speakers.Select(s => s.Id));
        Assert.Equal(42f, l.Speakers[0].Y, 3);
    }

    [Fact]
    public void IndexOfMatchesIdsIgnoringCaseAndTheIndexerClamps()
    {
        var l = new RoomLayout();
        Assert.Equal(5, l.IndexOf("br"));
        // An unknown id gives index 0, and the indexer clamps -1 to 0 and 99 to 5.
        Assert.Equal(0, l.IndexOf("nope"));
        Assert.Same(l.Speakers[0], l[-1]);
        Assert.Same(l.Speakers[5], l[99]);
    }

    [Fact]
    public void MalformedJsonThrows()
    {
        Assert.ThrowsAny<JsonException>(() => RoomLayout.FromJson("{\"LengthM\": "));
    }
}
