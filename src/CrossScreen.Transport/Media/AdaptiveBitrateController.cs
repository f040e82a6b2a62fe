/*
 * Adjusts a bitrate in bits per second from receiver loss reports and picture-loss notices, always
 * keeping it between a floor and a ceiling. OnReceiverReport cuts the rate by 25% for heavy loss
 * or 10% for moderate loss, and adds 1,000,000 after three low-loss reports in a row.
 * OnPliReceived cuts it by 15% and restarts that count. Both return the new rate only when it
 * changed, else null.
 */
using System;
using CrossScreen.Core;

namespace CrossScreen.Transport.Media;

public sealed class AdaptiveBitrateController
{
    public int MinBitrateBps { get; }
    public int MaxBitrateBps { get; }
    public int CurrentBitrateBps { get; private set; }
    public int CleanIntervals { get; private set; }

    public AdaptiveBitrateController(int initialBitrateBps = CrossScreenDefaults.InitialBitrateBps, int minBitrateBps = CrossScreenDefaults.MinBitrateBps, int maxBitrateBps = 20_000_000)
    {
        // The floor is at least 1,000,000 whatever is passed, and the ceiling is never below the
        // floor.
        MinBitrateBps = Math.Max(1_000_000, minBitrateBps);
        MaxBitrateBps = Math.Max(MinBitrateBps, maxBitrateBps);
        CurrentBitrateBps = Math.Clamp(initialBitrateBps, MinBitrateBps, MaxBitrateBps);
    }

    public int? OnReceiverReport(byte fractionLost)
    {
        // fractionLost is a loss fraction scaled to 256, so 13 gives about 5.08% (heavy), 4 gives
        // about 1.56% (moderate) and 3 about 1.17% (clean).
        double lossPercent = fractionLost * 100d / 256d;
        int previous = CurrentBitrateBps;

        if (lossPercent >= 5)
        {
            CleanIntervals = 0;
            CurrentBitrateBps = Math.Max(MinBitrateBps, (int)(CurrentBitrateBps * 0.75));
        }
        else if (lossPercent >= 1.5)
        {
            CleanIntervals = 0;
            CurrentBitrateBps = Math.Max(MinBitrateBps, (int)(CurrentBitrateBps * 0.90));
        }
        else
        {
            CleanIntervals++;
            if (CleanIntervals >= 3 && CurrentBitrateBps < MaxBitrateBps)
            {
                CleanIntervals = 0;
                CurrentBitrateBps = Math.Min(MaxBitrateBps, CurrentBitrateBps + 1_000_000);
            }
        }

        // Example: at 8,000,000 with 6% loss the rate becomes 6,000,000 and is returned; already
        // at the floor, a cut leaves it unchanged and null comes back.
        return CurrentBitrateBps == previous ? null : CurrentBitrateBps;
    }

    public int? OnPliReceived()
    {
        CleanIntervals = 0;
        int previous = CurrentBitrateBps;
        CurrentBitrateBps = Math.Max(MinBitrateBps, (int)(CurrentBitrateBps * 0.85));
        return CurrentBitrateBps == previous ? null : CurrentBitrateBps;
    }
}
