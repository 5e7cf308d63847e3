/*
 * Wraps rows of the Android calendar provider's Calendars table. Static lookups query that table
 * through BuildCursor with the shared Projection and turn each row into an instance with
 * RetrieveFromDb; the private constructor means instances only come from those lookups or from
 * Create. Create inserts a new local calendar that borrows the account name and owner of an
 * existing calendar, then reads it back by the id the provider returns. Event access is delegated
 * to ACEvent and scoped to this calendar's Id.
 */
using Android.Content;
using Android.Database;
using Android.Net;
using Android.Provider;
using System.Collections.Generic;
using System.Linq;
using GalreBex;
using GalreBex.Utilities.Calendar;

namespace PriviNix.ServiceImplementations.Calendar.Models
{
    public class ACCalendar
    {

        /// <summary>
        /// Columns requested by every calendar query; RetrieveFromDb looks columns up by name, so
        /// any column it reads must be listed here.
        /// </summary>
        private static readonly string[] Projection =
        {
            CalendarContract.Calendars.InterfaceConsts.Id,
            CalendarContract.Calendars.InterfaceConsts.AccountType,
            CalendarContract.Calendars.InterfaceConsts.AccountName,
            CalendarContract.Calendars.InterfaceConsts.OwnerAccount,
            CalendarContract.Calendars.InterfaceConsts.Name,
            CalendarContract.Calendars.InterfaceConsts.CalendarDisplayName,
            CalendarContract.Calendars.InterfaceConsts.CalendarColor,
            CalendarContract.Calendars.InterfaceConsts.AllowedReminders,
            CalendarContract.Calendars.InterfaceConsts.CalendarAccessLevel
    };

        /// <summary>
        /// Raw column name used both when inserting a calendar and when reading Name back.
        /// </summary>
        private const string NAME_COLUMN = "name";

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string DisplayName { get; private set; }
        public long Color { get; private set; }
        public string AccountName { get; private set; }
        public string AccountType { get; private set; }
        public string Owner { get; private set; }

        /// <summary>
        /// Each read runs a fresh provider query and builds a new list, so events added or removed
        /// through this object show up on the next read.
        /// </summary>
        public List<ACEvent> Events
        {
            get => ACEvent.GetAllForCalendar(Id).ToList();
        }

        private static Context Context => Android.App.Application.Context;

        private ACCalendar() { }

        /// <summary>
        /// Succeeds only for a non-deleted event whose CalendarId equals this calendar's Id; events
        /// in other calendars behave as not found.
        /// </summary>
        public bool TryGetEvent(string id, out ACEvent evt)
        {
            if (ACEvent.TryGetById(id, out var found)
                && found.CalendarId == Id)
            {
                evt = found;
                return true;
            }
            evt = null;
            return false;
        }

        public ACEvent AddEvent(CalendarEvent calEvent)
        {
            return ACEvent.Create(this, calEvent);
        }

        public void RemoveEvent(string id)
        {
            // Does nothing when the event is missing or belongs to another calendar.
            if (TryGetEvent(id, out var evt))
            {
                ACEvent.Delete(evt);
            }
        }

        /// <summary>
        /// The id is passed as a selection argument and rows flagged Deleted are excluded; only the
        /// first matching row is read.
        /// </summary>
        public static bool TryGetById(string id, out ACCalendar calendar)
        {
            using (var cursor = BuildCursor($"{CalendarContract.Calendars.InterfaceConsts.Id}=? AND {CalendarContract.Calendars.InterfaceConsts.Deleted} = 0", new[] { id }))
            {
                if (cursor.MoveToFirst())
                {
                    calendar = RetrieveFromDb(cursor);
                    return true;
                }
                calendar = null;
                return false;
            }
        }

        /// <summary>
        /// Iterator: the query runs when enumeration starts, has no selection, and keeps the cursor
        /// open until enumeration ends or is disposed.
        /// </summary>
        public static IEnumerable<ACCalendar> GetAll(string id)
        {
            using (var cursor = BuildCursor(null))
            {
                while (cursor.MoveToNext())
                {
                    yield return RetrieveFromDb(cursor);
                }
            }
        }

        public static ACCalendar Create(string name)
        {
            ACCalendar defaultCal = null;
            using (var hasUserCalCursor = BuildCursor("account_name LIKE '%@gmail%'"))
            {
                if (hasUserCalCursor.MoveToFirst())
                {
                    // it's a google account
                    defaultCal = RetrieveFromDb(hasUserCalCursor);
                }
            }
            if (defaultCal == null)
            {
                // maybe it's an account they added for a different email app
                TryGetById("1", out defaultCal);
            }
            if (defaultCal == null)
            {
                throw new JSException(ErrorType.NoDefaultCalendar);
            }
            // The new row is typed LOCAL but copies account name and owner from the template
            // calendar.
            var cv = new ContentValues();
            cv.Put(NAME_COLUMN, name);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.AccountType, "LOCAL");
            cv.Put(CalendarContract.Calendars.InterfaceConsts.AccountName, defaultCal.AccountName);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.OwnerAccount, defaultCal.Owner);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.CalendarDisplayName, name);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.CalendarColor, 4285739641);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.CalendarAccessLevel, 700);
            cv.Put(CalendarContract.Calendars.InterfaceConsts.Visible, 1);

            //it's considered a local synced calendar
            var contentUri = CalendarContract.Calendars.ContentUri.BuildUpon().AppendQueryParameter(Android.Provider.CalendarContract.CallerIsSyncadapter, "true").AppendQueryParameter(CalendarContract.Calendars.InterfaceConsts.AccountName, defaultCal.AccountName).AppendQueryParameter(CalendarContract.Calendars.InterfaceConsts.AccountType, "LOCAL").Build();
            // The insert uses the sync-adapter URI carrying the account name and type; the
            // returned URI's last segment is the new id, which is re-read so the caller gets a
            // fully populated object, or null if that lookup fails.
            TryGetById(Context.ContentResolver.Insert(contentUri, cv).LastPathSegment, out ACCalendar calendar);
            return calendar;
        }

        /// <summary>
        /// A null query selects every calendar row; no sort order is applied.
        /// </summary>
        private static ICursor BuildCursor(string query = null, string[] args = null)
        {
            return Context.ContentResolver.Query(CalendarContract.Calendars.ContentUri, Projection, query, args, null);
        }

        private static ACCalendar RetrieveFromDb(ICursor cursor)
        {
            return new ACCalendar
            {
                Id = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.Id)),
                Name = cursor.GetString(cursor.GetColumnIndex(NAME_COLUMN)),
                DisplayName = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.CalendarDisplayName)),
                Color = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.CalendarColor)),
                AccountName = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.AccountName)),
                AccountType = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.AccountType)),
                Owner = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Calendars.InterfaceConsts.OwnerAccount))
            };
        }

    }
}
