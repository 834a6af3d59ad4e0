/*
 * Values over uint that combine with bitwise OR. Mask, 32767, covers the fifteen bits ReadBack
 * through Measure, while the last three values lie above it.
 */
using System;

namespace galsaRen.Models
{
    public enum Flags : uint
    {
        None = 0,
        ReadBack = 1,
        Pos = 2,
        Direction = 4,
        Scale = 8,
        Speed = 16,
        BaseScale = 32,
        AppName = 64,
        Laser = 128,
        ClipPlane = 256,
        AppView = 512,
        FlyMode = 1024,
        FlagContainer = 2048,
        Visible = 4096,
        ActiveLayer = 8192,
        Measure = 16384,
        Mask = 32767,
        FlagAverage = 32768,
        FlagHighlight = 65536,
        ReadScreenShots = 131072,
    }
}
