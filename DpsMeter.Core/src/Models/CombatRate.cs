/*
 * Converts an amount to a per-second rate, treating durations under one second as one.
 */
using System;

namespace DpsMeter.Core.Models;

public static class CombatRate
{
    public static double PerSecond(double amount, double seconds)
    {
        if (seconds < 0 || !double.IsFinite(seconds)) return 0;
        // For example, 50 over 0.5 seconds gives 50, not 100.
        return amount / Math.Max(1d, seconds);
    }
}
