// The schedule *hold* state machine, pure: the caller owns the clock, the
// queue and the schedule store, and hands in everything this needs. A hold is
// where the machine is: holding at the active entry's target. The machine
// steps one hold at a time - it takes the entry holding now, or starts the
// next hold when one is due.
using System;
using System.Collections.Generic;

namespace ZenbeTro.Engines
{
    internal static class SchedulerHold
    {
        internal enum Trigger { None, Start, Switch }
        internal enum Ended { None, Recurring, OneTime }

        internal readonly record struct State(bool Active, bool OneTime, DateTime? RecurringTarget, int? Level);

        internal readonly record struct Selection(
            DeviceSettingsStructure.ScheduleTimeStructure? Row, DateTime? At, int Level, long SecondsToCharge,
            List<DeviceSettingsStructure.ScheduleTimeStructure> Expired);

        internal readonly record struct Outcome(
            State State, DeviceSettingsStructure.ScheduleTimeStructure? Row, DateTime? At, int Level,
            DateTime? HoldEnd, DateTime? Retired, Trigger Trigger, Ended Ended, bool Pinned,
            List<DeviceSettingsStructure.ScheduleTimeStructure> Expired);

        /// <summary>
        /// Clears every field; a state already stopped comes back unchanged, so callers may apply
        /// it freely.
        /// </summary>
        internal static State Stopped(State s)
        {
            return s with
            {
                Active = false,
                OneTime = false,
                RecurringTarget = null,
                Level = null
            };
        }

        // ── Selection: the occurrence holding, else the next one due ──────

        internal static Selection Select(
            IReadOnlyList<(int Day, DeviceSettingsStructure.ScheduleTimeStructure Row)> rows,
            DateTime now, uint battery, int graceSeconds, int bufferSeconds,
            DateTime? finished, Func<int, long> secondsToLevel)
        {
            var grace = TimeSpan.FromSeconds(graceSeconds);
            var expired = new List<DeviceSettingsStructure.ScheduleTimeStructure>();
            DeviceSettingsStructure.ScheduleTimeStructure? holding = null;
            DateTime? holdingAt = null;
            DeviceSettingsStructure.ScheduleTimeStructure? upcoming = null;
            DateTime? upcomingAt = null;

            foreach (var (day, row) in rows)
            {
                // A one-time whose occurrence has passed and whose topup it
                // satisfied retires before it can be scheduled; one still
                // waiting aims at its real occurrence, not the next week's.
                if (row.OneTime && row.EngagedOccurrence is { } engaged)
                {
                    // Retirement is checked before the Active and hour/minute filters, so a
                    // disabled or malformed one-time still expires once finished.
                    var finish = DesktopChargingPolicy.ReadPinnedScheduleTime(engaged, now);
                    if (DesktopChargingPolicy.OneTimeScheduleFinished(now, finish, battery, row.TopupLevel, grace))
                    {
                        expired.Add(row);
                        continue;
                    }
                }

                if (!row.Active || row.Hour is < 0 or > 23 || row.Minute is < 0 or > 59)
                    continue;

                var at = row.EngagedOccurrence is { } engagedAt
                    ? DesktopChargingPolicy.ReadPinnedScheduleTime(engagedAt, now)
                    : DesktopChargingPolicy.NextWeeklyOccurrence(now, day, row.Hour, row.Minute, graceSeconds);

                if (row.EngagedOccurrence is null)
                {
                    // A recurring entry whose occurrence the engine finished
                    // aims at next week; the soonest raw occurrence is kept
                    // as the upcoming one.
                    if (!row.OneTime && finished is { } finishedAt && at == finishedAt)
                        at = DesktopChargingPolicy.NextWeeklyOccurrence(at.AddTicks(1), day, row.Hour, row.Minute);
                    // Taken from now with no grace, unlike the hold time above, so an occurrence
                    // already passed never counts as upcoming.
                    var rawNext = DesktopChargingPolicy.NextWeeklyOccurrence(now, day, row.Hour, row.Minute);
                    if (upcomingAt is null || rawNext < upcomingAt.Value)
                    {
                        upcomingAt = rawNext;
                        upcoming = row;
                    }
                }

                // Among occurrences holding at now prefer an engaged one over
                // a definition's, then the soonest; on a tie the first row
                // listed keeps the hold.
                if (holding is not null && holding.EngagedOccurrence is not null
                    && row.EngagedOccurrence is null)
                    continue;
                // Entering the first row, or an engaged row displacing a definition's hold, clears
                // the held time so the comparison below cannot keep the older pick.
                if (holding is null || (holding.EngagedOccurrence is null && row.EngagedOccurrence is not null))
                    holdingAt = null;
                // Strict less-than: an equal occurrence leaves the earlier-listed row holding.
                if (holdingAt.HasValue && at >= holdingAt.Value)
                    continue;
                holdingAt = at;
                holding = row;
            }

            // A definition's hold whose occurrence has passed yields to the
            // upcoming one when that one, still below its level, preempts it.
            if (holding is not null && holding.EngagedOccurrence is null && holdingAt is { } passedAt
                && passedAt < now && upcoming is not null && upcomingAt is { } nextAt)
            {
                // Levels are clamped to 1..100, so a level of 0 or above 100 still yields a usable
                // target.
                var upcomingLevel = Math.Clamp(upcoming.TopupLevel, 1, 100);
                // Preemption needs the battery below the upcoming entry's own level; at or above
                // it the passed hold stays.
                if (battery < upcomingLevel
                    && DesktopChargingPolicy.UpcomingPreempts((passedAt - now).TotalSeconds, (nextAt - now).TotalSeconds,
                        secondsToLevel(upcomingLevel), bufferSeconds, graceSeconds))
                {
                    holding = upcoming;
                    holdingAt = nextAt;
                }
            }

            // With nothing holding, Level is -1, so no battery reading passes the below-level
            // check in Evaluate.
            if (holding is null || holdingAt is not { } holdAt)
                return new Selection(null, null, -1, 0, expired);

            var level = Math.Clamp(holding.TopupLevel, 1, 100);
            return new Selection(holding, holdAt, level, secondsToLevel(level), expired);
        }

        // ── One pass of the state machine ─────────────────────────────────

        internal static Outcome Evaluate(
            IReadOnlyList<(int Day, DeviceSettingsStructure.ScheduleTimeStructure Row)> rows,
            State state, DateTime now, uint battery,
            int graceSeconds, int bufferSeconds, DateTime? finished,
            bool forcedStopped, bool forcedStart, bool scheduleEdited, Func<int, long> secondsToLevel)
        {
            var sel = Select(rows, now, battery, graceSeconds, bufferSeconds, finished, secondsToLevel);
            var s = state;
            DateTime? retired = null;
            var trigger = Trigger.None;
            var ended = Ended.None;
            var pinned = false;

            // Retire a holding one-time whose window has closed.
            if (sel.Expired.Count > 0 && s.OneTime)
                (s, ended) = (Stopped(s), Ended.OneTime);

            // Cap gate and end of a recurring hold: hand its engagement to the
            // next hold, or end on target plus grace. A selected one-time that
            // is already pinned weighs in on the step.
            if (s.Active && !s.OneTime && s.RecurringTarget is { } target)
            {
                // Only a one-time already pinned to a date counts here; an unpinned one-time is
                // treated like any other next hold.
                var pinnedOneTime = sel.Row is { OneTime: true } r && r.EngagedOccurrence is not null;
                switch (DesktopChargingPolicy.StepRecurringHold(now, target, sel.At, pinnedOneTime, graceSeconds))
                {
                    case DesktopChargingPolicy.RecurringHoldAction.Switch:
                        (s, retired, trigger) = (Engage(sel, out pinned), target, Trigger.Switch);
                        break;
                    case DesktopChargingPolicy.RecurringHoldAction.End:
                        (s, retired, ended) = (Stopped(s), target, Ended.Recurring);
                        break;
                }
            }

            // Any schedule edit retires every running hold on this pass; with
            // no running hold this pass no-ops.
            if (scheduleEdited)
                s = Stopped(s);

            // Engage the selected occurrence: a pinned one-time engages
            // whatever the level; otherwise only below the level, with the
            // start gate open or - for a forced start - no further than the
            // grace behind the occurrence.
            if (!s.Active && !forcedStopped && sel.Row is not null && sel.At is { } startAt)
            {
                // Seconds until the occurrence: positive ahead of it, negative once it has passed;
                // a forced start accepts down to minus the grace.
                var secondsToStart = (startAt - now).TotalSeconds;
                var gate = DesktopChargingPolicy.ShouldStartTopUp(secondsToStart, sel.SecondsToCharge, bufferSeconds, graceSeconds);
                // && binds tighter than ||: a pinned one-time engages without the level or gate
                // check.
                if (sel.Row.OneTime && sel.Row.EngagedOccurrence is not null
                    || battery < sel.Level && (gate || (forcedStart && secondsToStart >= -graceSeconds)))
                    (s, trigger) = (Engage(sel, out pinned), Trigger.Start);
            }

            DateTime? holdEnd = null;
            if (s.Active)
            {
                // A one-time hold ends from the pinned row's date; if the selection moved off that
                // row, no end is reported.
                if (s.OneTime && sel.Row?.EngagedOccurrence is { } engaged)
                    holdEnd = DesktopChargingPolicy.HoldEnd(
                        DesktopChargingPolicy.ReadPinnedScheduleTime(engaged, now), graceSeconds);
                else if (!s.OneTime && s.RecurringTarget is { } t)
                    holdEnd = DesktopChargingPolicy.HoldEnd(t, graceSeconds);
            }

            return new Outcome(s, sel.Row, sel.At, sel.Level, holdEnd, retired, trigger, ended, pinned, sel.Expired);
        }

        private static State Engage(Selection sel, out bool pinned)
        {
            pinned = false;
            // The null-forgiving read relies on callers passing only a selection with a row;
            // Evaluate checks Row before each call.
            if (!sel.Row!.OneTime)
                return new State(true, false, sel.At, sel.Level);

            // The once-a-day: the occurrence engaged pins to its calendar date.
            if (sel.Row.EngagedOccurrence is null)
            {
                // Pinning mutates the shared row, so later passes read this occurrence instead of
                // the next weekly one.
                sel.Row.EngagedOccurrence = sel.At;
                pinned = true;
            }
            // A one-time state keeps no recurring target; its end comes from the pinned
            // occurrence.
            return new State(true, true, null, sel.Level);
        }
    }
}
