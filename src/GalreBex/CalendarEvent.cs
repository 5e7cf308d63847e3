namespace GalreBex.Utilities.Calendar
{
    /// <summary>
    /// An event of the app's calendar; each alarm is how long before Start it fires.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public string Note { get; set; }
        public DateTimeOffset Start { get; set; }
        public DateTimeOffset End { get; set; }
        public List<TimeSpan> Alarms { get; set; } = new List<TimeSpan>();
        public bool HasAlarm => Alarms?.Count > 0;
    }
}
