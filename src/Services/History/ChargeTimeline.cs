using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Services.History;

/// <summary>
/// Pure layout math turning charge events into a 0-1 strip over a window that ends now.
/// </summary>
internal static class ChargeTimeline
{
	/// <param name="Position">0 = the window start, 1 = now.</param>
	internal sealed record Marker(double Position, ChargeEvent Event);

	/// <summary>A stretch between markers: <c>Charging</c> is the state then — true for charging, false for resting — or <see langword="null"/> when it's unknown.</summary>
	internal sealed record Segment(double Start, double End, bool? Charging);

	/// <summary>
	/// The start of the window maps to 0 and now maps to 1; a 24-hour span with an event 6 hours
	/// ago gives 0.75.
	/// </summary>
	private static double PositionOf(DateTimeOffset date, DateTimeOffset now, TimeSpan span) =>
		(date - (now - span)).TotalSeconds / span.TotalSeconds;

	/// <summary>Events within the window, oldest first.</summary>
	private static List<ChargeEvent> InWindow(IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span)
	{
		var windowStart = now - span;
		// Both ends are inclusive, so an event exactly at the window start or at now gets a
		// marker.
		return events.Where(e => e.Date >= windowStart && e.Date <= now).OrderBy(e => e.Date).ToList();
	}

	internal static List<Marker> Markers(IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span) =>
		InWindow(events, now, span).Select(e => new Marker(PositionOf(e.Date, now, span), e)).ToList();

	/// <summary>
	/// The strip between the markers: one <see cref="Segment"/> per stretch, charging or not, starting from the
	/// state in force at the window start (from the last event before it, or else the opposite of the first event
	/// in the window). Empty history is one unknown segment.
	/// </summary>
	internal static List<Segment> Segments(IEnumerable<ChargeEvent> events, DateTimeOffset now, TimeSpan span)
	{
		var all = events.OrderBy(e => e.Date).ToList();
		List<ChargeEvent> inWindow = InWindow(all, now, span);
		// The empty check uses all events, not just those in the window; history entirely before
		// the window still yields a known state.
		if (all.Count == 0)
		{
			return [new Segment(0, 1, null)];
		}

		var windowStart = now - span;
		// With no earlier event, the state is inferred as the opposite of the first in-window
		// event; with neither, it stays null.
		bool? state = all.LastOrDefault(e => e.Date < windowStart) is { } before
			? before.Kind == ChargeEventKind.ChargingStarted
			: inWindow.Count > 0 ? inWindow[0].Kind == ChargeEventKind.ChargingStopped : null;

		var segments = new List<Segment>();
		var cursor = 0.0;
		foreach (Marker marker in Markers(inWindow, now, span))
		{
			// Events at the same position add no zero-width segment, but each one still updates
			// the state, so the last of them wins.
			if (marker.Position > cursor)
			{
				segments.Add(new Segment(cursor, marker.Position, state));
			}

			cursor = Math.Max(cursor, marker.Position);
			state = marker.Event.Kind == ChargeEventKind.ChargingStarted;
		}

		// Closes the strip up to now; when the last event sits exactly at 1 nothing is added.
		if (cursor < 1)
		{
			segments.Add(new Segment(cursor, 1, state));
		}

		return segments;
	}

	/// <param name="Position">0-1 over the window.</param>
	internal sealed record Tick(double Position, DateTimeOffset Date);

	/// <summary>
	/// The hour boundaries (every <paramref name="every"/> hours, in <paramref name="zone"/> time — clock-aligned
	/// lines would be wrong in another zone), the in-window ticks for the axis. Returns empty when <paramref name="every"/>
	/// is not positive rather than looping forever.
	/// </summary>
	internal static List<Tick> HourTicks(DateTimeOffset now, TimeSpan span, int every, TimeZoneInfo zone = null)
	{
		var ticks = new List<Tick>();
		if (every <= 0)
		{
			return ticks;
		}

		zone ??= TimeZoneInfo.Local;
		var windowStart = now - span;
		DateTimeOffset local = TimeZoneInfo.ConvertTime(windowStart, zone);
		// Truncating to the local hour can land before the window start, which the following check
		// moves forward by one hour.
		var boundary = new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0, DateTimeKind.Unspecified);
		// The offset is taken for the boundary itself, which may differ from the window start's
		// offset across a daylight saving change.
		var date = new DateTimeOffset(boundary, zone.GetUtcOffset(boundary));
		if (date < windowStart)
		{
			date = date.AddHours(1);
		}

		for (; date <= now; date = date.AddHours(1))
		{
			// The hour is tested in zone time, so with every = 3 the ticks fall at 0:00, 3:00,
			// 6:00 local time and not UTC.
			if (TimeZoneInfo.ConvertTime(date, zone).Hour % every == 0)
			{
				ticks.Add(new Tick(PositionOf(date, now, span), date));
			}
		}

		return ticks;
	}
}
