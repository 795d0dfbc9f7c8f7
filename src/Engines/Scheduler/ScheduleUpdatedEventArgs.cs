/*
 * Carries one edited schedule row's values, with its weekday and a flag to apply it to every day.
 */
using System;

namespace ZenbeTro.Engines.Scheduler
{
    public class ScheduleUpdatedEventArgs : EventArgs
    {
        public DayOfWeek DayOfWeek { get; set; }
        public bool SetForEntireWeek { get; set; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int TopUpLevel { get; set; }
        public int? BaseLimit { get; set; }
        public bool OneTime { get; set; }
    }
}
