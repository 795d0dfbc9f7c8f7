using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenbeTro.Services.History;

/// <summary>
/// A persistent, chronological record of the state changes of charging (see <see cref="ChargeEvent"/>).
///
/// Only the edges of the charge loop are recorded, and consecutive events of the same kind are coalesced:
/// charging sessions can start and end many times a day in edge-case setups, and recording every tick would be
/// unbounded growth for no additional insight. Equally, events older than <see cref="Retention"/> are discarded,
/// and the log is held to <see cref="MaxEvents"/> entries as an absolute backstop.
///
/// The type is a plain value so the policy is testable on its own.
/// </summary>
internal sealed class ChargeEventLog
{
	/// <summary>Events older than this, relative to the newest event, are pruned when an event is recorded.</summary>
	internal static readonly TimeSpan Retention = TimeSpan.FromDays(30);

	/// <summary>Hard cap on stored events, applied on record. Hitting it means the edge-event rate has exploded and old history is the right thing to shed.</summary>
	internal const int MaxEvents = 5000;

	/// <summary>
	/// Kept sorted by Date, oldest first; Record relies on this to find the insertion point by
	/// walking back from the end.
	/// </summary>
	private readonly List<ChargeEvent> events;

	internal ChargeEventLog(IEnumerable<ChargeEvent> events = null) =>
		this.events = (events ?? Enumerable.Empty<ChargeEvent>()).OrderBy(e => e.Date).ToList();

	/// <summary>Chronological events, oldest first.</summary>
	internal IReadOnlyList<ChargeEvent> Events => events;

	/// <summary>
	/// Records <paramref name="added"/> at its chronological position, unless it merely repeats the most recent
	/// event's kind, and prunes anything past the retention window and cap.
	/// </summary>
	/// <returns><see langword="true"/> when the log changed.</returns>
	internal bool Record(ChargeEvent added)
	{
		// Scan from the end because new events are usually the newest; an equal date goes after
		// the existing one, so insertion order breaks ties.
		int insertion = events.Count;
		while (insertion > 0 && events[insertion - 1].Date > added.Date)
		{
			insertion--;
		}

		// The comparison is with the event just before the insertion point, not the newest event,
		// so a late arrival is coalesced against its own neighbour.
		if (insertion > 0 && events[insertion - 1].Kind == added.Kind)
		{
			return false;
		}

		events.Insert(insertion, added);
		// The cutoff is measured from the newest stored event, not the wall clock, so inserting an
		// old event never prunes newer history.
		DateTimeOffset cutoff = events[^1].Date - Retention;
		events.RemoveAll(e => e.Date < cutoff);
		if (events.Count > MaxEvents)
		{
			// Drops the oldest entries first; with 5003 events, RemoveRange(0, 3) leaves the
			// newest 5000.
			events.RemoveRange(0, events.Count - MaxEvents);
		}

		return true;
	}

	// -- Persistence --------------------------------------------------------

	/// <summary>
	/// The on-disk shape of one event — Unix milliseconds rather than ISO text so the file stays compact.
	/// <paramref name="at"/> is deliberately a bare <see langword="long"/> rather than a
	/// <see cref="DateTimeOffset"/>: the deserializer builds this record *before* <see cref="Decode"/> filters it,
	/// so a date field would throw on a corrupted value before validation could ever see it. The string fields
	/// (<paramref name="kind"/>) are nullable for the same reason — a missing or null field deserializes to
	/// <see langword="null"/>, not a constructor failure. <paramref name="session"/> is left out of the file when absent.
	/// </summary>
	private sealed record Stored(
		long at,
		string kind,
		int level,
		int target,
		bool lowPower,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonElement? session = null);

	/// <summary>Serialises the whole log (already pruned, since it's kept pruned on every write).</summary>
	internal string Encode() =>
		JsonSerializer.Serialize(
			events.Select(e => new Stored(
				e.Date.ToUnixTimeMilliseconds(),
				e.Kind == ChargeEventKind.ChargingStarted ? "started" : "stopped",
				e.BatteryLevel,
				e.Target,
				e.LowPower,
				e.Session != null ? ChargeSessionStats.ToElement(e.Session) : null)));

	/// <summary>
	/// Restores a log, dropping anything unreadable, dated before 1970 or past year 9999, or of an unknown kind,
	/// and clamping level/target into 0–100 rather than trusting the file.
	/// </summary>
	internal static ChargeEventLog Decode(string json)
	{
		// An empty or blank file is treated as no history rather than as a parse error.
		if (string.IsNullOrWhiteSpace(json))
		{
			return new ChargeEventLog();
		}

		try
		{
			var stored = JsonSerializer.Deserialize<List<Stored>>(json);
			// A JSON literal null deserializes to a null list, which also means no history.
			return stored is null
				? new ChargeEventLog()
				: new ChargeEventLog(stored.Where(s => s is not null
						&& s.kind is "started" or "stopped"
						&& s.at >= 0
						&& s.at < 253402300799000L)
					.Select(s => new ChargeEvent(
						DateTimeOffset.FromUnixTimeMilliseconds(s.at),
						s.kind == "started" ? ChargeEventKind.ChargingStarted : ChargeEventKind.ChargingStopped,
						Math.Clamp(s.level, 0, 100),
						Math.Clamp(s.target, 0, 100),
						s.lowPower,
						s.session is { } session ? ChargeSessionStats.Read(session) : null)));
		}
#pragma warning disable CA1031 // A corrupt history file must never stop the tray from being usable — the log itself is non-critical.
		catch (JsonException)
#pragma warning restore CA1031
		{
			// Any malformed JSON discards the whole file, not just the bad entry; entries that
			// parse but fail the filter are dropped one by one.
			return new ChargeEventLog();
		}
	}
}
