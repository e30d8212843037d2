/*
 * Turns a free/busy string into merged time blocks for a requested range. The string holds one
 * status code per fixed interval, counted from availabilityStart. Build finds the slot where the
 * request begins and reads one code per interval, for as many slots as the request needs or the
 * string still has. The current block is extended while consecutive codes map to the same status.
 * The result reports slots wanted versus slots covered, so a short string gives a truncated answer
 * rather than an error.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    internal static class FreeBusyBlockBuilder
    {
        public static FreeBusyBuildResult Build(DateTimeOffset availabilityStart, DateTimeOffset requestedStart, DateTimeOffset requestedEnd, int intervalMinutes, string availabilityString)
        {
            if (requestedEnd < requestedStart)
            {
                throw new ArgumentOutOfRangeException(nameof(requestedEnd));
            }

            if (intervalMinutes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(intervalMinutes));
            }

            if (availabilityStart > requestedStart)
            {
                throw new ArgumentOutOfRangeException(nameof(availabilityStart));
            }

            var safeAvailabilityString = availabilityString ?? string.Empty;
            // Example: availability from 08:00, a request at 09:10 and 30-minute intervals give 70
            // / 30, floored to slot 2.
            var firstRequestedSlotIndex = (int)Math.Floor((requestedStart - availabilityStart).TotalMinutes / intervalMinutes);
            if (firstRequestedSlotIndex < 0)
            {
                firstRequestedSlotIndex = 0;
            }

            // Partial intervals round up, so 09:10–10:00 is 50 minutes, two slots. A zero-length
            // request needs no slots and returns no blocks without being truncated.
            var requestedSlotCount = (int)Math.Ceiling((requestedEnd - requestedStart).TotalMinutes / intervalMinutes);
            // If the string has only 3 codes, slot 2 leaves one, so one slot is covered,
            // CoveredEnd is 09:40 and IsTruncated is true.
            var availableSlotsAfterStart = Math.Max(0, safeAvailabilityString.Length - firstRequestedSlotIndex);
            var coveredSlotCount = Math.Min(requestedSlotCount, availableSlotsAfterStart);
            var blocks = new List<FreeBusyBlock>();
            FreeBusyBlock currentBlock = null;

            for (var index = 0; index < coveredSlotCount; index++)
            {
                var busyStatus = MapBusyStatus(safeAvailabilityString[firstRequestedSlotIndex + index]);
                // Block times step from requestedStart, not from slot boundaries. In the example
                // above, the first block runs 09:10–09:40 although its code came from the 09:00
                // slot.
                var blockStart = requestedStart.AddMinutes(index * intervalMinutes);
                var blockEnd = blockStart.AddMinutes(intervalMinutes);

                if (currentBlock != null && string.Equals(currentBlock.BusyStatus, busyStatus, StringComparison.Ordinal))
                {
                    currentBlock.End = blockEnd;
                    continue;
                }

                currentBlock = new FreeBusyBlock
                {
                    Start = blockStart,
                    End = blockEnd,
                    BusyStatus = busyStatus
                };
                blocks.Add(currentBlock);
            }

            return new FreeBusyBuildResult
            {
                RequestedSlotCount = requestedSlotCount,
                CoveredSlotCount = coveredSlotCount,
                CoveredEnd = requestedStart.AddMinutes(coveredSlotCount * intervalMinutes),
                IsTruncated = coveredSlotCount < requestedSlotCount,
                Blocks = blocks
            };
        }

        private static string MapBusyStatus(char code)
        {
            switch (code)
            {
                case '0':
                    return "free";
                case '1':
                    return "tentative";
                case '2':
                    return "busy";
                case '3':
                    return "out_of_office";
                case '4':
                    return "working_elsewhere";
                default:
                    return "unknown";
            }
        }
    }

    internal sealed class FreeBusyBuildResult
    {
        public int RequestedSlotCount { get; set; }

        public int CoveredSlotCount { get; set; }

        public DateTimeOffset CoveredEnd { get; set; }

        public bool IsTruncated { get; set; }

        public List<FreeBusyBlock> Blocks { get; set; } = new List<FreeBusyBlock>();
    }

    internal sealed class FreeBusyBlock
    {
        public DateTimeOffset Start { get; set; }

        public DateTimeOffset End { get; set; }

        public string BusyStatus { get; set; }
    }
}
