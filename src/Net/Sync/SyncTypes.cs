/*
 * Declares the shapes shared by clock and weather sync: a flag set, a frame of clock steps, and
 * two interfaces through which the clock and the weather are read and changed. Each change method
 * on the interfaces returns a bool, and each interface exposes Ready next to its state.
 */
using System;
using System.Collections.Generic;

namespace Net.Sync
{
    /// <summary>
    /// Paused and Racing are separate bits, so both set at once gives 3.
    /// </summary>
    [Flags]
    public enum ClockFlags : byte
    {
        None = 0,
        Paused = 1,
        Racing = 2,
    }

    public struct ClockFrame
    {
        public bool Restore;
        public double RestoreTo;
        public double Jump;
        public double Run;
    }

    public interface IClockHand
    {
        bool Ready { get; }
        double Minutes { get; }
        float Speed { get; }
        float PerSecond { get; }
        bool Paused { get; }
        bool Jump(double minutes);
        bool SetSpeed(float speed);
        bool SetPaused(bool paused);
    }

    public interface IWeatherHand
    {
        bool Ready { get; }
        string Current { get; }
        bool Locked { get; }
        IReadOnlyList<string> Names { get; }
        bool Set(string name, bool lockIt);
        bool Release();
    }

    public enum WeatherApply : byte
    {
        Join = 0,
        Turn = 1,
        Same = 2,
    }
}
