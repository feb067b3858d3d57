/*
 * Computes drawing positions for one seven-column week row: bars for all-day or multi-day
 * occurrences, pills for timed single-day ones, and per-column overflow markers. The constructor
 * works in order: it stacks spans into the lowest line free across their columns, then stacks
 * single-day occurrences below the bars in each column, then sets each column's visible capacity
 * from lines. Bars are cut into segments around columns where their line is hidden, and every
 * hidden item is counted into that column's MoreItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obdevel.Platform.Calendar;
namespace Obdevel.Calendar
{
    /// <summary>
    /// Lays out one week row of a calendar month: the spanning bars, the
    /// placed pills and the overflow markers. Testable, no WinUI needed.
    /// </summary>
    internal sealed class WeekLayout
    {
        public List<BarItem> Bars { get; } = new();
        public List<PillItem> Pills { get; } = new();
        public List<MoreItem> More { get; } = new();

        public WeekLayout(List<DateTime> days,
                          List<CalendarOccurrence> occurrences, int lines)
        {
            // Only the first day is read; columns are day offsets 0 to 6 from it, and an empty
            // list leaves all three lists empty.
            if (days.Count == 0) return;
            DateTime weekStart = days[0];
            // Per column, the line indices already occupied by bars.
            System.Collections.Generic.HashSet<int>[] taken =
                Enumerable.Range(0, 7).Select(_ =>
                    new System.Collections.Generic.HashSet<int>()).ToArray();

            // ---- all-day and several-days spans: one line per span --------
            var spansClipped = occurrences
                .Select(o => (o, s: new CalendarSpan(o)))
                .Where(s => s.o.Event.IsAllDay || s.s.IsSeveralDays)
                .Select(s =>
                {
                    // Offsets may fall outside 0 to 6 for spans crossing the week's edges; they
                    // stay raw so the continuation flags can be set later.
                    int f = CalendarTime.DaysBetween(weekStart, s.s.First);
                    int l = CalendarTime.DaysBetween(weekStart, s.s.Last);
                    return (s.o, first: f, last: l);
                })
                .OrderBy(x => Math.Max(x.first, 0))
                .ThenByDescending(x => Math.Min(x.last, 6) - Math.Max(x.first, 0))
                .ThenBy(x => x.o.Start)
                .ToList();

            List<(CalendarOccurrence o, int first, int last, int line,
                  bool before, bool after)> placed =
                new List<(CalendarOccurrence o, int first, int last, int line,
                          bool before, bool after)>();
            // Sorted by clipped start column, then longest visible span first, then start time, so
            // long bars claim low lines first.
            foreach (var (o, rawFirst, rawLast) in spansClipped)
            {
                int first = Math.Max(rawFirst, 0);
                int last = Math.Min(rawLast, 6);
                // Spans wholly outside the week clip to last < first and are dropped.
                if (last < first) continue;
                int line = 0;
                while (Enumerable.Range(first, last - first + 1)
                           .Any(c => taken[c].Contains(line)))
                    line++;
                for (int c = first; c <= last; c++) taken[c].Add(line);
                placed.Add((o, first, last, line, rawFirst < 0, rawLast > 6));
            }

            // ---- single-day timed events, in start order, below the bars ---
            var singles = new List<(CalendarOccurrence o, int col, int line)>();
            int[] singleLines = taken.Select(t => t.Count == 0
                ? 0 : t.Max() + 1).ToArray();

            foreach (var o in occurrences.OrderBy(o => o.Start))
            {
                var s = new CalendarSpan(o);
                if (o.Event.IsAllDay || s.IsSeveralDays) continue;
                int col = CalendarTime.DaysBetween(weekStart, s.First);
                if (col < 0 || col > 6) continue;
                singles.Add((o, col, singleLines[col]));
                singleLines[col]++;
            }

            int[] decidedLines = singleLines.Select(u =>
                u <= lines ? lines : Math.Max(lines - 1, 0)).ToArray();

            // slice a multi-day span into segments wherever a column is full
            // rather than drawing over the middle of a pill
            int[] moreCounts = new int[7];

            void emit((CalendarOccurrence o, int first, int last, int line,
                       bool before, bool after) a,
                      List<int> run)
            {
                // Empty runs, from consecutive hidden columns, produce no bar.
                if (run.Count == 0) return;
                // A segment continues before if it starts after the span's first visible column or
                // the span began before the week; likewise for after.
                Bars.Add(new BarItem(a.o, run[0], run[^1], a.line,
                                         run[0] > a.first || a.before,
                                         run[^1] < a.last || a.after));
                run.Clear();
            }

            foreach (var a in placed)
            {
                var run = new List<int>();
                for (int c = a.first; c <= a.last; c++)
                {
                    // A span hidden only in column 3 of columns 2 to 4 becomes two bars, with
                    // column 3 counted for the marker.
                    if (a.line >= decidedLines[c])
                    {
                        moreCounts[c]++;
                        // flush the segment so it doesn't draw past here
                        emit(a, run);
                        continue;
                    }
                    run.Add(c);
                }
                emit(a, run);
            }

            // pills drawn where one will actually be
            foreach (var (o, col, line) in singles)
            {
                // Pills past the column's capacity only add to the overflow count.
                if (line >= decidedLines[col]) moreCounts[col]++;
                else Pills.Add(new PillItem(o, col, line));
            }

            // One marker per column with hidden items, placed on the first hidden line.
            for (int c = 0; c < 7; c++)
                if (moreCounts[c] > 0)
                    More.Add(new MoreItem(c, decidedLines[c], moreCounts[c]));
        }

        public sealed record BarItem(CalendarOccurrence Occurrence,
                                     int First, int Last, int Line,
                                     bool ContinuesBefore, bool ContinuesAfter);
        public sealed record PillItem(CalendarOccurrence Occurrence,
                                      int Column, int Line);
        public sealed record MoreItem(int Column, int Line, int Count);
    }
}
