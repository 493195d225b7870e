/*
 * Holds an editable, JSON-serializable model of a rectangular room for a six-channel reverb: box
 * size, listener position, surface, mix levels, filter corners and six speaker positions, with the
 * origin at the floor center. Preset and FromSize build a layout from dimensions, place speakers
 * through DefaultSpeakers, then run ClampAll. ClampAll edits the object in place, and the listener
 * and speaker bounds come from the already-clamped room size. FromJson repairs a missing or
 * wrong-length speaker array and then clamps, and Clone relies on that same round trip.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Seldenix.Dsp;

public enum RoomSurface
{
    Concrete,
    Metal,
    Wood,
    Brick,
}

/// <summary>
/// Editable warehouse model. Distances in meters at 343 m/s.
/// X left/right, Y front/back (–Y rear), Z height.
/// </summary>
public sealed class RoomLayout
{
    [JsonIgnore]
    public const int ChannelCount = 6;

    /// <summary>
    /// Round-trips through JSON, so the copy shares no SpeakerSpot objects with the source and
    /// comes back clamped and repaired like any FromJson result.
    /// </summary>
    public RoomLayout Clone() => FromJson(ToJson());

    public string Name { get; set; } = "Massive warehouse";

    public float LengthM { get; set; } = 72f;
    public float WidthM { get; set; } = 38f;
    public float HeightM { get; set; } = 14f;

    public float ListenerX { get; set; }
    public float ListenerY { get; set; }
    public float ListenerZ { get; set; } = 1.7f;

    public RoomSurface Surface { get; set; } = RoomSurface.Concrete;

    public float MasterWet { get; set; } = 1f;
    public float Decay { get; set; } = 0.72f;
    public float AirAbsorb { get; set; } = 0.55f;
    public int Grit { get; set; } = 1;

    public float ArrayGain { get; set; } = 1f;
    public float PredelayMs { get; set; } = 18f;
    public float EarlyLevel { get; set; } = 1f;
    public float TailLevel { get; set; } = 1f;
    public float CenterLevel { get; set; } = 1f;
    public float LfeLevel { get; set; } = 1f;
    public float SurroundLevel { get; set; } = 1f;
    public float SurroundExtraMs { get; set; } = 45f;

    public float HighCutHz { get; set; } = 4200f;
    public float LowCutHz { get; set; } = 90f;
    public float Diffusion { get; set; } = 0.55f;
    public float Flutter { get; set; } = 0.35f;

    public bool Bypass { get; set; }

    /// <summary>Six independent speaker spots. Index = FL FR FC LFE BL BR.</summary>
    public SpeakerSpot[] Speakers { get; set; } = DefaultSpeakers(72f, 38f, 14f);

    [JsonIgnore]
    public static readonly string[] Ids =
    {
        "FL", "FR", "FC",
        "LFE", "BL", "BR",
    };

    [JsonIgnore]
    public static readonly string[] Names =
    {
        "Left line array", "Right line array", "Center (room)", "LFE / warehouse rumble",
        "Surround Left (echo)", "Surround Right (echo)",
    };

    /// <summary>
    /// The index is clamped rather than checked, so -1 returns FL and 9 returns BR.
    /// </summary>
    public SpeakerSpot this[int i] => Speakers[Math.Clamp(i, 0, Speakers.Length - 1)];

    /// <summary>
    /// Matches Ids case-insensitively; an unknown id returns 0, the same as "FL", so a miss cannot
    /// be told apart from a match on the first speaker.
    /// </summary>
    public int IndexOf(string id)
    {
        for (int i = 0; i < Speakers.Length; i++)
            if (string.Equals(Speakers[i].Id, id, StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    /// <summary>
    /// Room dimensions are clamped first because the listener and speaker bounds are derived from
    /// them. With WidthM 38, ListenerX must fall in [-18.5, 18.5] and speaker X in [-18.7, 18.7].
    /// Even the smallest height (2.5) leaves ListenerZ a valid range of [0.4, 2.3].
    /// </summary>
    public void ClampAll()
    {
        LengthM = Math.Clamp(LengthM, 8f, 200f);
        WidthM = Math.Clamp(WidthM, 6f, 120f);
        HeightM = Math.Clamp(HeightM, 2.5f, 40f);
        ListenerZ = Math.Clamp(ListenerZ, 0.4f, HeightM - 0.2f);
        ListenerX = Math.Clamp(ListenerX, -WidthM / 2f + 0.5f, WidthM / 2f - 0.5f);
        ListenerY = Math.Clamp(ListenerY, -LengthM / 2f + 0.5f, LengthM / 2f - 0.5f);
        MasterWet = Math.Clamp(MasterWet, 0f, 2f);
        Decay = Math.Clamp(Decay, 0.05f, 0.95f);
        AirAbsorb = Math.Clamp(AirAbsorb, 0f, 1f);
        Grit = Math.Clamp(Grit, 0, 3);
        ArrayGain = Math.Clamp(ArrayGain, 0f, 2f);
        PredelayMs = Math.Clamp(PredelayMs, 0f, 250f);
        EarlyLevel = Math.Clamp(EarlyLevel, 0f, 2f);
        TailLevel = Math.Clamp(TailLevel, 0f, 2f);
        CenterLevel = Math.Clamp(CenterLevel, 0f, 2f);
        LfeLevel = Math.Clamp(LfeLevel, 0f, 2.5f);
        SurroundLevel = Math.Clamp(SurroundLevel, 0f, 2.5f);
        SurroundExtraMs = Math.Clamp(SurroundExtraMs, 0f, 400f);
        HighCutHz = Math.Clamp(HighCutHz, 400f, 14000f);
        LowCutHz = Math.Clamp(LowCutHz, 20f, 400f);
        Diffusion = Math.Clamp(Diffusion, 0f, 1f);
        Flutter = Math.Clamp(Flutter, 0f, 1f);
        foreach (SpeakerSpot s in Speakers)
        {
            s.X = Math.Clamp(s.X, -WidthM / 2f + 0.3f, WidthM / 2f - 0.3f);
            s.Y = Math.Clamp(s.Y, -LengthM / 2f + 0.3f, LengthM / 2f - 0.3f);
            s.Z = Math.Clamp(s.Z, 0.2f, HeightM - 0.2f);
            s.GainDb = Math.Clamp(s.GainDb, -18f, 12f);
            s.Wet = Math.Clamp(s.Wet, 0f, 2f);
        }
    }

    /// <summary>
    /// The match is exact and case-sensitive, and any other string, including "warehouse", falls to
    /// the default room, whose values equal the property defaults.
    /// </summary>
    public static RoomLayout Preset(string name)
    {
        return name switch
        {
            "hangar" => FromSize("Aircraft hangar", 110f, 55f, 22f, RoomSurface.Metal, 0.80f, 0.70f, 2),
            "dock" => FromSize("Loading dock", 42f, 22f, 8f, RoomSurface.Brick, 0.55f, 0.35f, 1),
            "bunker" => FromSize("Concrete bunker", 24f, 12f, 5.5f, RoomSurface.Concrete, 0.48f, 0.25f, 3),
            _ => FromSize("Massive warehouse", 72f, 38f, 14f, RoomSurface.Concrete, 0.72f, 0.55f, 1),
        };
    }

    /// <summary>
    /// Fields not set here keep their property defaults. The listener sits 5% of the length toward
    /// the rear (-Y), so a 72 m room gives ListenerY = -3.6. ClampAll runs last, so out-of-range
    /// arguments are pulled into range.
    /// </summary>
    public static RoomLayout FromSize(string name, float length, float width, float height,
        RoomSurface surface, float decay, float air, int grit)
    {
        var l = new RoomLayout
        {
            Name = name,
            LengthM = length,
            WidthM = width,
            HeightM = height,
            Surface = surface,
            Decay = decay,
            AirAbsorb = air,
            Grit = grit,
            MasterWet = 1f,
            ListenerX = 0f,
            ListenerY = -length * 0.05f,
            ListenerZ = 1.7f,
            Speakers = DefaultSpeakers(length, width, height),
        };
        l.ClampAll();
        return l;
    }

    /// <summary>
    /// Positions scale with the room and are not clamped here; callers clamp afterwards. For 72 x
    /// 38 x 14: frontY 30.24, backY -27.36, halfW 14.44, arrayZ = clamp(6.3, 4, 10) = 6.3, wall =
    /// clamp(3.08, 2, 6) = 3.08. The array order must stay FL FR FC LFE BL BR, because consumers
    /// address speakers by position.
    /// </summary>
    public static SpeakerSpot[] DefaultSpeakers(float length, float width, float height)
    {
        float wall = Math.Clamp(height * 0.22f, 2f, 6f);
        float frontY = length * 0.42f;
        float backY = -length * 0.38f;
        float halfW = width * 0.38f;
        float arrayZ = Math.Clamp(height * 0.45f, 4f, 10f);

        return new[]
        {
            new SpeakerSpot
            {
                Id = "FL", Name = "Left line array",
                X = -halfW, Y = frontY, Z = arrayZ, Wet = 0f, GainDb = 2f
            },
            new SpeakerSpot
            {
                Id = "FR", Name = "Right line array",
                X = halfW, Y = frontY, Z = arrayZ, Wet = 0f, GainDb = 2f
            },
            new SpeakerSpot
            {
                Id = "FC", Name = "Center (room)",
                X = 0f, Y = frontY * 0.55f, Z = wall, Wet = 1.10f
            },
            new SpeakerSpot
            {
                Id = "LFE", Name = "LFE / warehouse rumble",
                X = 0f, Y = 0f, Z = 0.4f, Wet = 1.25f, GainDb = 3f
            },
            new SpeakerSpot
            {
                Id = "BL", Name = "Surround Left (echo)",
                X = -halfW * 1.05f, Y = backY, Z = wall, Wet = 1.45f
            },
            new SpeakerSpot
            {
                Id = "BR", Name = "Surround Right (echo)",
                X = halfW * 1.05f, Y = backY, Z = wall, Wet = 1.45f
            },
        };
    }

    /// <summary>
    /// Only instance properties are written; the static Ids and Names arrays and the const are not
    /// part of the output.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    public static RoomLayout FromJson(string json)
    {
        // Input that deserializes to null, such as the literal "null", yields a default layout
        // instead.
        var l = JsonSerializer.Deserialize<RoomLayout>(json) ?? new RoomLayout();
        // The replacement speakers are sized from the deserialized dimensions before they are
        // clamped; ClampAll then corrects both the dimensions and the speakers.
        if (l.Speakers == null || l.Speakers.Length != ChannelCount)
            l.Speakers = DefaultSpeakers(l.LengthM, l.WidthM, l.HeightM);
        l.ClampAll();
        return l;
    }
}
