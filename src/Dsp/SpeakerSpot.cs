/*
 * Holds one speaker's mutable settings: id, display name, X/Y/Z position, gain, mute and wet
 * level, defaulting to front left.
 */
namespace Seldenix.Dsp;

public sealed class SpeakerSpot
{
    public string Id { get; set; } = "FL";
    public string Name { get; set; } = "Front Left";
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; } = 2.4f;
    public float GainDb { get; set; } = 0f;
    public bool Mute { get; set; }
    public float Wet { get; set; } = 1f;
}
