/*
 * One weekday's working window for a staff member, with start and end kept as HH:mm text.
 */
using System;

namespace PraxismanagerV2.Core.Models
{
    public class ServiceStaffDay
    {
        public int DayOfWeek { get; set; }
        public string StartTime { get; set; } = "09:00"; // HH:mm
        public string EndTime { get; set; } = "17:00";   // HH:mm
    }
}
