using Obdevel.Platform.Calendar;

namespace Obdevel.Calendar;

/// <summary>
/// The pictures a CSS grid used to draw, worked out in advance: where every
/// timed occurrence sits, how thick it is in minutes, and which slot of its
/// column it takes when two overlap.
/// </summary>
sealed class TimeGridLayout
{
	/// <summary>A piece of an occurrence that sits in one column.</summary>
	/// <remarks>
	/// An occurrence can spill across midnight, so its piece in one column
	/// is not its whole start and end. The packing runs per column, on those
	/// pieces: two events that never meet on screen are not fighting over a
	/// slot, and do not look like being.
	/// </remarks>
	public sealed class Block
	{
		public required CalendarOccurrence Occurrence { get; init; }
		public int Column { get; init; }
		public double StartMinutes { get; init; }
		public double EndMinutes { get; init; }

		/// <summary>The slot this block took in its column, decided by <see cref="Pack"/>.</summary>
		public int Slot { get; set; }

		/// <summary>How many slots its cluster settled on; its width is this thin a column.</summary>
		public int Slots { get; set; } = 1;
	}

	/// <summary>A piece of an occurrence across a run of days, held at one height.</summary>
	/// <remarks><paramref name="First"/> and <paramref name="Last"/> are the shown columns
	/// it spans; an end cut off the grid is the occurrence itself running past it.</remarks>
	public sealed record Bar(CalendarOccurrence Occurrence, int First, int Last, int Lane, bool ContinuesBefore, bool ContinuesAfter);

	/// <summary>The bars, in the order they were laid out.</summary>
	public List<Bar> Bars { get; } = [];

	/// <summary>
	/// Rows in use in the all-day band: 0 when there is no bar, otherwise one more
	/// than the highest lane any bar took.
	/// </summary>
	public int Lanes { get; private set; }

	/// <summary>The pieces, in layout order: per column, cluster by cluster, by start within a cluster.</summary>
	public List<Block> Blocks { get; } = [];

	public TimeGridLayout(List<System.DateTime> days, List<CalendarOccurrence> occurrences, double minimumMinutes)
	{
		if (days.Count == 0)
		{
			return;
		}

		// An occurrence that stretches across days is an all-day bar above the grid,
		// not one block per column. Bars are laid out before the pieces below, so the
		// grid never sees a spanning bit; whether the occurrence is "all day" (stored
		// as such, or lasting a full day or longer) decides the band.
		double minuteSpan(CalendarOccurrence o) => (o.End ?? o.Start).Subtract(o.Start).TotalSeconds;
		// 86,400 is seconds in a day, since minuteSpan returns TotalSeconds despite its name; a
		// timed event of 24 hours or more becomes a bar.
		bool showsAsBar(CalendarOccurrence o) => o.Event.IsAllDay || minuteSpan(o) >= 86_400;

		var last = days.Count - 1;
		// One set of taken lanes per shown column; a bar takes its lane in every column it covers.
		var taken = Enumerable.Range(0, days.Count).Select(_ => new HashSet<int>()).ToArray();
		var timed = new List<CalendarOccurrence>();
		var spans = new List<(CalendarOccurrence Occurrence, int First, int Last)>();
		foreach (var occurrence in occurrences)
		{
			if (showsAsBar(occurrence))
			{
				var span = new CalendarSpan(occurrence);
				var first = FirstColumn(days, span.First);
				var lastColumn = LastColumn(days, span.Last);
				// A span wholly before or after the shown days is dropped: LastColumn gives -1
				// when it ended earlier, FirstColumn gives days.Count when it starts later.
				if (lastColumn >= 0 && first <= last && lastColumn >= first)
				{
					spans.Add((occurrence, first, lastColumn));
				}
			}
			else
			{
				timed.Add(occurrence);
			}
		}

		// Lane-pack by first column, the longest first among equals, so shorter ones settle into the free spots.
		foreach (var (occurrence, first, lastColumn) in spans
			.OrderBy(s => Math.Max(s.First, 0))
			.ThenByDescending(s => Math.Min(s.Last, last) - Math.Max(s.First, 0))
			.ThenBy(s => s.Occurrence.Start))
		{
			// A span that began before the grid reports First as -1, so it is clamped to the shown
			// columns before lanes are checked.
			var from = Math.Max(first, 0);
			var to = Math.Min(lastColumn, last);
			var lane = 0;
			// Takes the lowest lane free across every covered column, so a bar never shares a row
			// with another bar on any of its days.
			while (Enumerable.Range(from, to - from + 1).Any(c => taken[c].Contains(lane)))
			{
				lane++;
			}

			for (var c = from; c <= to; c++)
			{
				taken[c].Add(lane);
			}

			var span = new CalendarSpan(occurrence);
			// The continuation flags compare the span's own days with the grid's ends, not the
			// clamped columns, so a cut end is known from the occurrence itself.
			Bars.Add(new Bar(occurrence, from, to, lane, span.First < days[0], span.Last > days[^1]));
			Lanes = Math.Max(Lanes, lane + 1);
		}

		// Place each grid day's occurrences by plain time arithmetic, then clamp to the day.
		for (var column = 0; column < days.Count; column++)
		{
			var dayStart = CalendarTime.StartOfDay(days[column]);
			var dayEnd = CalendarTime.StartOfDay(days[column].AddDays(1));
			var pieces = new List<Block>();

			foreach (var occurrence in timed)
			{
				// A missing or backward end is treated as the start, making a zero-length
				// occurrence that still lands in the day containing its start.
				var end = occurrence.End is { } e && e > occurrence.Start ? e : occurrence.Start;
				// A zero-length occurrence at midnight would otherwise meet neither the day before
				// nor the day itself, so it is tested by its start alone.
				if (!(end > occurrence.Start ? occurrence.Start < dayEnd && end > dayStart
					: occurrence.Start >= dayStart && occurrence.Start < dayEnd))
				{
					continue;
				}

				// A piece that began on an earlier day starts at minute 0; one running past this
				// day ends at 1440, the minutes in a day.
				var from = occurrence.Start <= dayStart ? 0 : CalendarTime.Minutes(occurrence.Start);
				var to = end >= dayEnd ? 1440 : CalendarTime.Minutes(end);
				// Math.Max keeps the end from falling before the start when the clock minutes of
				// the end read lower.
				pieces.Add(new Block { Occurrence = occurrence, Column = column, StartMinutes = from, EndMinutes = Math.Max(from, to) });
			}

			Blocks.AddRange(Pack(pieces, minimumMinutes));
		}
	}

	/// <summary>The first shown column a span reaches: -1 when it already ran on before them.</summary>
	static int FirstColumn(List<System.DateTime> days, System.DateTime day)
		=> day < days[0] ? -1 : days.FindIndex(d => d >= day) is >= 0 and var i ? i : days.Count;

	/// <summary>The last shown column a span reaches, or -1 when it all ended before they began.</summary>
	static int LastColumn(List<System.DateTime> days, System.DateTime day)
		=> day > days[^1] ? days.Count : days.FindLastIndex(d => d <= day);

	/// <summary>Hands every piece a slot, packing only the ones that genuinely meet.</summary>
	/// <remarks>
	/// A piece has the column to itself unless another overlaps it: that is
	/// one slot, the full width. Pieces that merely share a day, without
	/// meeting, are not squeezed together.
	/// </remarks>
	static List<Block> Pack(List<Block> pieces, double minimumMinutes)
	{
		// By start, the longer of two first, so the long one is dealt the lower
		// slot and the short one sits beside it.
		var ordered = pieces
			.OrderBy(p => p.StartMinutes)
			.ThenByDescending(p => p.EndMinutes)
			.ToList();

		var result = new List<Block>();
		var cluster = new List<Block>();
		var slotEnds = new List<double>();

		void Flush()
		{
			foreach (var block in cluster)
			{
				block.Slots = Math.Max(slotEnds.Count, 1);
				result.Add(block);
			}
			cluster.Clear();
			slotEnds.Clear();
		}

		// Where the cluster being built ends; a piece starting at or after it cannot meet any.
		var clusterEnd = double.NegativeInfinity;
		foreach (var block in ordered)
		{
			// A short piece is widened to minimumMinutes for overlap tests only; its stored
			// EndMinutes stay as they were. With a 30-minute minimum, a 10:00–10:05 piece counts
			// as reaching 10:30.
			var end = Math.Max(block.EndMinutes, block.StartMinutes + minimumMinutes);

			// The first piece always flushes an empty cluster, because clusterEnd starts at
			// negative infinity.
			if (block.StartMinutes >= clusterEnd)
			{
				// A gap already clears the ones built, so it is not crowded with them.
				Flush();
			}

			// Reuses the lowest slot already free by this start, so pieces that follow one another
			// in a cluster share a slot.
			var slot = slotEnds.FindIndex(e => e <= block.StartMinutes);
			if (slot is >= 0)
			{
				block.Slot = slot;
				slotEnds[slot] = end;
			}
			else
			{
				block.Slot = slotEnds.Count;
				slotEnds.Add(end);
			}

			// Every piece in the cluster gets the same Slots, the number of slot ends opened,
			// which is the most that ran side by side.
			clusterEnd = cluster.Count is 0 ? end : Math.Max(clusterEnd, end);
			cluster.Add(block);
		}

		Flush();
		return result;
	}
}
