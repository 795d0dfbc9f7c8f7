using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenbeTro.Settings;

namespace ZenbeTro.Engines.Scheduler
{
    /// <summary>
    /// One editor row. Index is the entry's position within its persisted day; Id, when present, is
    /// what identifies the row across re-sorting.
    /// </summary>
    public readonly record struct ScheduleRowState(
        int Day,
        int Index,
        Guid? Id,
        int Hour,
        int Minute,
        int TopUpLevel,
        int? BaseLimit,
        bool OneTime,
        bool Active = true
    )
    {
        public ScheduleSlot ToSlot()
        {
            return new ScheduleSlot(Day, Index, Hour, Minute);
        }

        /// <summary>
        /// Index is deliberately left out, so a row that only moved within its day still counts as
        /// the same content.
        /// </summary>
        public bool HasSameContent(ScheduleRowState other)
        {
            return Day == other.Day
                && Id == other.Id
                && Hour == other.Hour
                && Minute == other.Minute
                && TopUpLevel == other.TopUpLevel
                && BaseLimit == other.BaseLimit
                && OneTime == other.OneTime
                && Active == other.Active;
        }
    }

    public readonly record struct ScheduleSaveRequest(
        int ValidationDay,
        int Hour,
        int Minute,
        bool ApplyToAllDays,
        bool IsDelete
    );

    /// <summary>
    /// SourceIndex is -1 whenever no source row was located, including every failed check.
    /// </summary>
    public readonly record struct ScheduleSaveCheck(
        ScheduleSaveVerdict Verdict,
        int Day,
        int SourceIndex,
        bool AddedSinceOpened
    )
    {
        public bool IsSaveable => Verdict == ScheduleSaveVerdict.Saveable;
    }

    /// <summary>
    /// The decisions made at the moment Save is pressed, recomputed from the
    /// current profile instead of remembered when the panel was opened. A
    /// background persist or an external edit to the profile while the panel
    /// is open can invalidate what the editor believes, so the editor never
    /// acts on its opening snapshot alone.
    /// </summary>
    public static class ScheduleEditRevalidation
    {
        private const int DaysInWeek = 7;

        /// <summary>
        /// Computes and guards the replacement for one local profile document.
        /// The write is refused as stale when the stored scheduler state no
        /// longer matches what the editor expected. Every root key this client
        /// does not model is carried over untouched; only changed scheduler
        /// keys are rewritten.
        /// </summary>
        internal static LocalProfileWriteOutcome PlanStoredScheduleWrite(
            string json,
            DeviceSettingsStructure edited,
            bool expectedEnabled,
            JToken expectedWeek,
            out string updatedJson)
        {
            updatedJson = null;
            // Anything not classified as Genuine is refused before parsing, so no write is planned
            // over a profile this client does not recognise.
            if (OfflineLocalProfilePolicy.Classify(json, edited.DeviceAddress)
                != StoredProfileStatus.Genuine)
            {
                return LocalProfileWriteOutcome.Corrupt;
            }

            try
            {
                var root = JObject.Parse(json);
                var current = root.ToObject<DeviceSettingsStructure>();
                if (current.ChargingSchedulerEnabled != expectedEnabled)
                    return LocalProfileWriteOutcome.Stale;

                // Stays null when the caller passes no expected week; the stored week is then
                // neither checked nor rewritten, and only the enabled flag can change.
                JToken expectedWeekDocument = null;
                if (expectedWeek != null)
                {
                    if (current.WeekScheduleArray == null
                        || !JToken.DeepEquals(expectedWeek, JToken.FromObject(current.WeekScheduleArray)))
                    {
                        return LocalProfileWriteOutcome.Stale;
                    }
                    // The edited week is serialized the same way as the stored one, so DeepEquals
                    // compares like with like.
                    expectedWeekDocument = JToken.FromObject(edited.WeekScheduleArray);
                }

                var enabledChanged = current.ChargingSchedulerEnabled != edited.ChargingSchedulerEnabled;
                var weekChanged = expectedWeekDocument != null
                    && !JToken.DeepEquals(expectedWeek, expectedWeekDocument);
                // Nothing differs, so updatedJson stays null and no write is needed.
                if (!enabledChanged && !weekChanged)
                    return LocalProfileWriteOutcome.Unchanged;

                // Assigned even when unchanged; the root is only re-serialized because the week or
                // the flag differs.
                root["ChargingSchedulerEnabled"] = edited.ChargingSchedulerEnabled;
                // Switching the scheduler on or off clears any snooze left over
                // from the previous setting.
                if (current.ChargingSchedulerEnabled != edited.ChargingSchedulerEnabled)
                    root["SchedulerPauseUntil"] = JValue.CreateNull();
                if (weekChanged)
                    root["WeekScheduleArray"] = expectedWeekDocument;

                updatedJson = root.ToString(Formatting.Indented);
                return LocalProfileWriteOutcome.Changed;
            }
            catch (JsonException)
            {
                // A profile that classifies as Genuine can still fail to
                // deserialize. Report it as corrupt so the caller can reload
                // and explain, never a crash of the Save button.
                return LocalProfileWriteOutcome.Corrupt;
            }
        }

        /// <summary>
        /// Rechecks one save against the current rows. The source row is located first, then delete
        /// is handled, then slot conflicts, and last every occupied minute is checked against the
        /// opened snapshot.
        /// </summary>
        public static ScheduleSaveCheck Verify(
            ScheduleSaveRequest request,
            ScheduleRowState? source,
            IReadOnlyList<ScheduleRowState> opened,
            IReadOnlyList<ScheduleRowState> current)
        {
            var sourceIndex = -1;

            // A row that disappeared, or is no longer the row that was opened,
            // belongs to a profile the editor has not been shown. Every action,
            // including Delete, is checked against the current profile, so a
            // row removed or changed since opening is never acted on through
            // the stale snapshot.
            if (source is ScheduleRowState origin)
            {
                var located = FindSource(origin, current);
                // Returns the source row's day rather than the requested day, so the report points
                // at where the row used to be.
                if (located is not ScheduleRowState row)
                    return Fail(ScheduleSaveVerdict.SourceRemoved, origin.Day);

                if (!row.HasSameContent(origin))
                    return Fail(ScheduleSaveVerdict.SourceChanged, origin.Day);

                sourceIndex = row.Index;
            }

            if (request.IsDelete)
            {
                // A delete with no source row has nothing to remove and is reported as removed.
                if (source is not ScheduleRowState target)
                    return Fail(ScheduleSaveVerdict.SourceRemoved, request.ValidationDay);

                return new ScheduleSaveCheck(ScheduleSaveVerdict.Saveable, target.Day, sourceIndex, false);
            }

            // Passing the source's own slot lets the conflict rules ignore the row being edited
            // instead of reporting it as clashing with itself.
            ScheduleEditOrigin? dayOrigin = source is ScheduleRowState edited
                ? new ScheduleEditOrigin(edited.Day, sourceIndex, edited.Hour, edited.Minute)
                : null;

            var currentSlots = current.Select(row => row.ToSlot()).ToList();
            var conflictDay = ScheduleConflictRules.FindConflictDay(
                request.ValidationDay,
                request.Hour,
                request.Minute,
                request.ApplyToAllDays,
                currentSlots,
                dayOrigin);

            if (conflictDay != null)
            {
                // A conflict with a row the editor already showed when it was
                // opened is reported as such; one with a row that was not in
                // the opened profile is flagged as added since opening.
                var shown = opened.Any(row => row.Day == conflictDay.Value
                        && row.Hour == request.Hour
                        && row.Minute == request.Minute);
                return new ScheduleSaveCheck(ScheduleSaveVerdict.Conflict, conflictDay.Value, sourceIndex, !shown);
            }

            // Every minute the write will occupy must currently be free or hold
            // a row the editor already saw, otherwise the write is not what
            // the panel now shows.
            var producedTimes = new List<(int Hour, int Minute)> { (request.Hour, request.Minute) };
            // When applied to all days, the source's old time is also written on other days, so
            // rows there at that time are checked too.
            if (source is ScheduleRowState original && request.ApplyToAllDays)
                producedTimes.Add((original.Hour, original.Minute));

            foreach (var row in current)
            {
                // The source row itself was already checked against the opened snapshot above.
                if (source is ScheduleRowState sourceRow
                    && row.Day == sourceRow.Day
                    && row.Index == sourceIndex)
                    continue;

                if (!request.ApplyToAllDays && row.Day != request.ValidationDay)
                    continue;

                if (!producedTimes.Contains((row.Hour, row.Minute)))
                    continue;

                // Content must equal some opened row, on any day. For example, a 07:30 row added
                // on Tuesday since opening fails here with RowChanged.
                if (!opened.Any(seen => seen.HasSameContent(row)))
                    return Fail(ScheduleSaveVerdict.RowChanged, row.Day);
            }

            return new ScheduleSaveCheck(ScheduleSaveVerdict.Saveable, request.ValidationDay, sourceIndex, false);
        }

        /// <summary>
        /// The persisted schedule flattened into the editor's own row identity:
        /// day, position within the day, and the id that survives re-sorting.
        /// </summary>
        public static IReadOnlyList<ScheduleRowState> WeekOf(DeviceSettingsStructure settings)
        {
            // Null rather than empty, so a missing schedule stays distinguishable from a schedule
            // with no rows.
            if (settings?.WeekScheduleArray == null)
                return null;

            var rows = new List<ScheduleRowState>();
            // Days past the seventh are ignored, and a shorter array yields fewer days without
            // error.
            var days = Math.Min(DaysInWeek, settings.WeekScheduleArray.Length);
            for (var day = 0; day < days; day++)
            {
                var daily = settings.WeekScheduleArray[day];
                if (daily == null)
                    continue;
                // Index must equal the entry's position in the persisted day,
                // including the gaps left by skipped entries, so that a save
                // finds the persisted row it replaces.
                for (var position = 0; position < daily.Count; position++)
                {
                    var entry = daily[position];
                    if (entry == null)
                        continue;

                    // Rows with an invalid time are skipped.
                    if (!ScheduleTimeRules.IsValidTime(entry.Hour, entry.Minute))
                        continue;

                    rows.Add(new ScheduleRowState(
                        day,
                        position,
                        entry.Id,
                        entry.Hour,
                        entry.Minute,
                        entry.TopupLevel,
                        entry.BaseLimit,
                        entry.OneTime,
                        entry.Active));
                }
            }

            return rows;
        }

        private static ScheduleRowState? FindSource(ScheduleRowState original, IReadOnlyList<ScheduleRowState> current)
        {
            foreach (var row in current)
            {
                if (row.Day != original.Day)
                    continue;

                // A source with an id only ever matches the row with that id, never a content
                // look-alike.
                if (original.Id is Guid id)
                {
                    if (row.Id == id)
                        return row;
                    continue;
                }

                // A source row without an id is matched by content alone,
                // against rows that have no id either.
                if (row.Id == null && row.Hour == original.Hour
                    && row.Minute == original.Minute && row.TopUpLevel == original.TopUpLevel)
                    return row;
            }

            return null;
        }

        private static ScheduleSaveCheck Fail(ScheduleSaveVerdict verdict, int day)
        {
            return new ScheduleSaveCheck(verdict, day, -1, false);
        }
    }
}
