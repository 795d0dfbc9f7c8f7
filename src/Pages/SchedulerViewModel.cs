using System;
using System.Collections.ObjectModel;
using System.IO;
using ZenbeTro.Engines.Scheduler;
using ZenbeTro.Helpers;
using ZenbeTro.Settings.Structures;

namespace ZenbeTro.Pages
{
    /// <summary>
    /// The Schedule page's week: one <see cref="SchedulerModel"/> per day, Sunday to Saturday,
    /// each holding the stored rows of that day in stored order (the conflict context takes a
    /// row's list index as its position in the stored week).
    /// </summary>
    public class SchedulerViewModel
    {
        private readonly ulong address;
        private readonly SettingsManager settingsManager;
        private readonly Func<DeviceSettingsStructure>? freshReader;

        public ObservableCollection<SchedulerModel> Schedules { get; } = new ObservableCollection<SchedulerModel>();

        public SchedulerViewModel(ulong address, SettingsManager settingsManager, Func<DeviceSettingsStructure>? freshReader)
        {
            this.address = address;
            this.settingsManager = settingsManager;
            this.freshReader = freshReader;

            foreach (DayOfWeek day in Enum.GetValues<DayOfWeek>())
            {
                Schedules.Add(new SchedulerModel { Day = day });
            }
            RefreshUI();
        }

        /// <summary>
        /// The stored settings of this page's target (the fresh local schedule when a reader was
        /// given); null when the file cannot be read.
        /// </summary>
        public DeviceSettingsStructure ReadSettings()
        {
            try
            {
                return freshReader is not null ? freshReader() : settingsManager.LoadSettingsReadOnly(address);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Newtonsoft.Json.JsonException)
            {
                LoggingHelper.Log("SchedulerViewModel: could not read the schedule: " + ex.Message);
                return null;
            }
        }

        /// <summary>Refills each day's rows from the stored week.</summary>
        public void RefreshUI()
        {
            var week = ReadSettings()?.WeekScheduleArray;
            foreach (var model in Schedules)
            {
                model.Schedules.Clear();
                var rows = week is { Length: ScheduleConflictRules.DaysInWeek } ? week[(int)model.Day] : null;
                if (rows is null)
                {
                    continue;
                }
                foreach (var row in rows)
                {
                    model.Schedules.Add(new ScheduleItem
                    {
                        Id = row.Id,
                        Hour = row.Hour,
                        Minute = row.Minute,
                        TopUpLevel = row.TopupLevel,
                        BaseLimit = row.BaseLimit,
                        OneTime = row.OneTime,
                        Active = row.Active,
                        EngagedOccurrence = row.EngagedOccurrence
                    });
                }
            }
        }
    }
}
