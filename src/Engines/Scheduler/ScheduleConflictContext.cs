/*
 * Captures the week's schedule rows when a schedule editor opens, optionally tied to the item
 * being edited. Later, it re-checks a save request against either that snapshot or a freshly
 * loaded week. ForNew and ForEdit build the context, and RequestFor turns editor event args into a
 * request. VerifyCurrent picks which row list to compare against, and Verify passes the opened
 * snapshot, the source row and the current rows to ScheduleEditRevalidation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenbeTro.Engines.Scheduler;

public sealed class ScheduleConflictContext
{
    /// <summary>
    /// Fixed at construction. VerifyCurrent falls back to this list when no loader was supplied, so
    /// both sides of the comparison are then the same list.
    /// </summary>
    private readonly IReadOnlyList<ScheduleRowState> opened;
    private readonly Func<IReadOnlyList<ScheduleRowState>>
        loadStoredWeek;

    private ScheduleConflictContext(
        DayOfWeek validationDay,
        IReadOnlyList<ScheduleRowState> opened,
        ScheduleRowState? source,
        Func<IReadOnlyList<ScheduleRowState>> loadStoredWeek)
    {
        ValidationDay = validationDay;
        this.opened = opened;
        Source = source;
        this.loadStoredWeek = loadStoredWeek;
    }

    public DayOfWeek ValidationDay { get; }

    public ScheduleRowState? Source { get; }

    public static ScheduleConflictContext ForNew(
        DayOfWeek day,
        IEnumerable<SchedulerModel> weekModels,
        Func<IReadOnlyList<ScheduleRowState>> loadStoredWeek = null) =>
        new(day, Snapshot(weekModels), null, loadStoredWeek);

    /// <summary>Binds identity and day/index, not mutable time fields.</summary>
    public static ScheduleConflictContext ForEdit(
        DayOfWeek day,
        ScheduleItem item,
        IEnumerable<SchedulerModel> weekModels,
        Func<IReadOnlyList<ScheduleRowState>> loadStoredWeek = null)
    {
        var models = weekModels.ToList();
        // The index is taken from the full, unfiltered Schedules list, which matches how Snapshot
        // numbers its rows. It is -1 when no model has this day or the item is not in its list.
        var index = IndexOf(models, day, item);
        var source = new ScheduleRowState(
            (int)day,
            index,
            item.Id,
            item.Hour,
            item.Minute,
            item.TopUpLevel,
            item.BaseLimit,
            item.OneTime,
            item.Active);
        return new ScheduleConflictContext(
            day, Snapshot(models), source, loadStoredWeek);
    }

    /// <summary>
    /// The day always comes from the context, not from args. A negative hour or minute sets the
    /// request's last flag.
    /// </summary>
    public ScheduleSaveRequest RequestFor(ScheduleUpdatedEventArgs args) =>
        new((int)ValidationDay,
            args.Hour,
            args.Minute,
            args.SetForEntireWeek,
            args.Hour < 0 || args.Minute < 0);

    /// <summary>Verifies against the live profile when available.</summary>
    public ScheduleSaveCheck VerifyCurrent(
        ScheduleSaveRequest request) =>
        Verify(request, loadStoredWeek == null ? opened : loadStoredWeek.Invoke());

    public ScheduleSaveCheck Verify(
        ScheduleSaveRequest request,
        IReadOnlyList<ScheduleRowState> current)
    {
        // A null row list, such as a loader returning null, yields Unavailable with index -1
        // instead of a comparison.
        if (current == null)
        {
            return new ScheduleSaveCheck(
                ScheduleSaveVerdict.Unavailable,
                (int)ValidationDay,
                -1,
                false);
        }
        return ScheduleEditRevalidation.Verify(
            request, Source, opened, current);
    }

    /// <summary>
    /// Each row's index is its position in its day's list, assigned before invalid times are
    /// filtered out, so the filtered rows can leave gaps in the indices.
    /// </summary>
    private static List<ScheduleRowState> Snapshot(
        IEnumerable<SchedulerModel> weekModels) =>
        weekModels
            .SelectMany(model => model.Schedules.Select((item, index) =>
                new ScheduleRowState(
                    (int)model.Day,
                    index,
                    item.Id,
                    item.Hour,
                    item.Minute,
                    item.TopUpLevel,
                    item.BaseLimit,
                    item.OneTime,
                    item.Active)))
            .Where(row => ScheduleTimeRules.IsValidTime(row.Hour, row.Minute))
            .ToList();

    private static int IndexOf(
        IEnumerable<SchedulerModel> weekModels,
        DayOfWeek day,
        ScheduleItem item)
    {
        var model = weekModels.FirstOrDefault(candidate => candidate.Day == day);
        return model?.Schedules.IndexOf(item) ?? -1;
    }
}
