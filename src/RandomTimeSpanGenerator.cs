/*
 * Draws random waits spread evenly around a given average.
 */
using System;

namespace Utilities
{
    public static class RandomTimeSpanGenerator
    {
        static Random _Random = new Random(Environment.TickCount);

        public static TimeSpan Generate(TimeSpan averageValue)
        {
            //average + [-averageValue / 2, averageValue / 2]

            int milis = (int)averageValue.TotalMilliseconds;

            // 10 s yields 5000 plus 0 to 9999 ms; zero yields zero.
            return TimeSpan.FromMilliseconds(milis / 2 + _Random.Next(milis));
        }
    }
}
