/*
 * Pairs a time span with a count, read as a throttle rule's limit.
 */
using System;

namespace AntiFloodSettings
{
    public class Throttle
    {
        public TimeSpan Time { get; set; }

        public int Count { get; set; }
    }
}
