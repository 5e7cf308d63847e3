/*
 * Lazily binds the service to one device calendar and routes every event operation through it.
 * Each public method first awaits Initialize, which reuses the calendar whose id was saved under
 * CALENDAR_KEY, or else creates one named after the app and saves its new id. The calendar is
 * cached in AppCalendar for later calls. Events read from the device are copied into plain
 * CalendarEvent objects by ConvertEvent before they are returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriviNix.ServiceImplementations.Calendar.Models;
using GalreBex;
using GalreBex.Utilities.Calendar;

namespace PriviNix.ServiceImplementations.Calendar
{
    public class CalendarServiceImplementation : ICalendarService
    {

        /// <summary>
        /// Key under which the calendar id is kept in Parameters; nameof makes it the dotted
        /// namespace and type path followed by CALENDAR_KEY.
        /// </summary>
        private const string CALENDAR_KEY = $"{nameof(PriviNix)}.{nameof(ServiceImplementations)}.{nameof(Calendar)}.{nameof(CalendarServiceImplementation)}." + nameof(CALENDAR_KEY);

        private ACCalendar AppCalendar;
        /// <summary>
        /// Initialization state comes only from the cached calendar, so a failed attempt leaves it
        /// false and the next public call tries again.
        /// </summary>
        private bool Initialized { get => AppCalendar != null; }

        /// <summary>
        /// Runs synchronously and hands back a completed task. A saved id that no longer resolves,
        /// such as a calendar deleted on the device, falls through to creating a new calendar.
        /// </summary>
        private Task Initialize()
        {
            if (!Initialized)
            {
                // try to retrieve a previously created application calendar
                string calendarId = Parameters.GetParameter(CALENDAR_KEY);
                if (!string.IsNullOrEmpty(calendarId))
                {
                    // The boolean result is discarded because AppCalendar itself being null
                    // decides whether a new calendar is created.
                    _ = ACCalendar.TryGetById(calendarId, out AppCalendar);
                }
                // if that doesn't work, create a new one
                if (AppCalendar == null)
                {
                    try
                    {
                        AppCalendar = ACCalendar.Create(AppSettings.AppName);
                        if (AppCalendar == null)
                        {
                            Logger.Error($"Android Calendar Error: calendar could not be found or created while trying to initialize application calendar.");
                            throw new JSException(ErrorType.CalendarCreationError);
                        }
                        // save calendar id for future use
                        Parameters.SaveParameter(CALENDAR_KEY, AppCalendar.Id);
                    }
                    catch (System.Exception e)
                    {
                        // Every failure lands here, including the exception thrown just above for
                        // a null result; the saved id is cleared and the caller always receives
                        // CalendarCreationError.
                        Logger.Error($"Android Calendar Error: \"{e.Message}\" - occurred while trying to initialize application calendar.");
                        Parameters.SaveParameter(CALENDAR_KEY, null);
                        throw new JSException(ErrorType.CalendarCreationError);
                    }

                }
            }
            return Task.CompletedTask;
        }


        public async Task<string> AddEvent(CalendarEvent calEvent)
        {
            await Initialize();
            return AppCalendar.AddEvent(calEvent).Id;
        }

        public async Task<IEnumerable<CalendarEvent>> GetCalendar()
        {
            await Initialize();
            return AppCalendar.Events.Select(e => ConvertEvent(e));
        }

        public async Task<CalendarEvent> GetEvent(string id)
        {
            await Initialize();
            // TryGetEvent also checks the owning calendar, so an id belonging to another calendar
            // is reported as NoEventFound.
            if (!AppCalendar.TryGetEvent(id, out ACEvent evt)) throw new JSException(ErrorType.NoEventFound);
            return ConvertEvent(evt);
        }

        public async Task DeleteEvent(string id)
        {
            await Initialize();
            // An unknown id, or one from another calendar, is ignored without an error.
            AppCalendar.RemoveEvent(id);
        }

        private CalendarEvent ConvertEvent(ACEvent evt)
        {
            // A null event is logged and mapped to null rather than throwing.
            if (evt == null)
            {
                Logger.Error($"Android: ConvertEvent -> passed a null ACEvent");
                return null;
            }
            return new CalendarEvent
            {
                Alarms = evt.Alarms,
                End = evt.End,
                Id = evt.Id,
                Note = evt.Note,
                Start = evt.Start,
                Subject = evt.Subject
            };
        }
    }
}
