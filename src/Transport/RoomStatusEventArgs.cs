/*
 * Carries one status snapshot: run state, input rate, channels, video size, message, and peak
 * levels per output channel.
 */
using System;
using Seldenix.Dsp;

namespace Seldenix.Transport;

public sealed class RoomStatusEventArgs : EventArgs
{
    public bool Running { get; init; }
    public int InRate { get; init; }
    public int InChannels { get; init; }
    public int VideoW { get; init; }
    public int VideoH { get; init; }
    public string Message { get; init; } = "";
    public float[] Peaks { get; init; } = new float[WarehouseProcessor.OutChannels];
}
