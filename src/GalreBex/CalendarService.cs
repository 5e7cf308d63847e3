namespace GalreBex.Utilities.Calendar
{
    /// <summary>
    /// The phone's calendar, holding the app's own calendar (implemented by the platform project).
    /// </summary>
    public interface ICalendarService
    {
        Task<string> AddEvent(CalendarEvent calEvent);
        Task<IEnumerable<CalendarEvent>> GetCalendar();
        Task<CalendarEvent> GetEvent(string id);
        Task DeleteEvent(string id);
    }

    /// <summary>
    /// Facade over ICalendarService; every call first asks for calendar access, as the app calendar is read and,
    /// when missing, created.
    /// </summary>
    public static class CalendarService
    {
        private static async Task<ICalendarService> Service()
        {
            await PermissionService.Require<Permissions.CalendarRead>();
            await PermissionService.Require<Permissions.CalendarWrite>();
            return DependencyService.Get<ICalendarService>();
        }

        public static async Task<string> AddEvent(CalendarEvent calEvent) => await (await Service()).AddEvent(calEvent);

        public static async Task<IEnumerable<CalendarEvent>> GetCalendar() => await (await Service()).GetCalendar();

        public static async Task<CalendarEvent> GetEvent(string id) => await (await Service()).GetEvent(id);

        public static async Task DeleteEvent(string id) => await (await Service()).DeleteEvent(id);
    }
}
