/*
 * Maps rows of the Events table and their Reminders rows to CalendarEvent objects. Lookups go
 * through BuildCursor on the Events URI and RetrieveFromDb, which also loads reminder minutes into
 * Alarms when the row's HasAlarm flag is set. Create writes an event row, then one reminder row
 * per alarm, then reads the event back by its new id; Delete removes reminders before the event.
 * Times are stored as Unix milliseconds and read back as offsets from the Unix epoch.
 */
using Android.Content;
using Android.Database;
using Android.Provider;
using System;
using System.Collections.Generic;
using System.Linq;
using Java.Util;
using GalreBex;
using GalreBex.Utilities.Calendar;

namespace PriviNix.ServiceImplementations.Calendar.Models
{
    /// <summary>
    /// Adds the owning calendar's id to CalendarEvent so ACCalendar can scope lookups to its own
    /// events.
    /// </summary>
    public class ACEvent : CalendarEvent
    {

        private static Android.Content.Context Context => Android.App.Application.Context;

        /// <summary>
        /// Reminder columns fetched per event; RetrieveFromDb uses only Minutes from them.
        /// </summary>
        private static readonly string[] AlarmProjection =
        {
            CalendarContract.Reminders.InterfaceConsts.EventId,
            CalendarContract.Reminders.InterfaceConsts.Minutes,
            CalendarContract.Reminders.InterfaceConsts.Method
        };
        private static readonly string[] EventProjection =
        {
            CalendarContract.Events.InterfaceConsts.Id,
            CalendarContract.Events.InterfaceConsts.CalendarId,
            CalendarContract.Events.InterfaceConsts.Title,
            CalendarContract.Events.InterfaceConsts.Description,
            CalendarContract.Events.InterfaceConsts.Dtstart,
            CalendarContract.Events.InterfaceConsts.Dtend,
            CalendarContract.Events.InterfaceConsts.EventTimezone,
            CalendarContract.Events.InterfaceConsts.EventEndTimezone,
            CalendarContract.Events.InterfaceConsts.HasAlarm
        };

        /// <summary>
        /// Compared as a string with ACCalendar.Id in TryGetEvent.
        /// </summary>
        public string CalendarId { get; set; }

        private ACEvent() { }

        /// <summary>
        /// The id goes in as a selection argument and deleted events are excluded; the first
        /// matching row is returned.
        /// </summary>
        internal static bool TryGetById(string id, out ACEvent evt)
        {
            using (var cursor = BuildCursor($"{CalendarContract.Events.InterfaceConsts.Id} = ? AND {CalendarContract.Events.InterfaceConsts.Deleted} = 0", new[] { id }))
            {
                if (cursor.MoveToFirst())
                {
                    evt = RetrieveFromDb(cursor);
                    return true;
                }
                evt = null;
                return false;
            }
        }

        /// <summary>
        /// Lazy iterator; the calendar id is written directly into the selection text, and the
        /// cursor stays open until enumeration finishes.
        /// </summary>
        internal static IEnumerable<ACEvent> GetAllForCalendar(string calendarId)
        {
            using (var cursor = BuildCursor($"{CalendarContract.Events.InterfaceConsts.CalendarId}={calendarId} AND {CalendarContract.Events.InterfaceConsts.Deleted} = 0"))
            {
                while (cursor.MoveToNext())
                {
                    yield return RetrieveFromDb(cursor);
                }
            }
        }

        internal static ACEvent Create(ACCalendar appCal, CalendarEvent calEvent)
        {
            var cv = new ContentValues();
            cv.Put(CalendarContract.Events.InterfaceConsts.CalendarId, appCal.Id);
            cv.Put(CalendarContract.Events.InterfaceConsts.Title, calEvent.Subject);
            cv.Put(CalendarContract.Events.InterfaceConsts.Description, calEvent.Note);
            // Stored as Unix milliseconds; a Start one hour after the epoch becomes 3600000.
            cv.Put(CalendarContract.Events.InterfaceConsts.Dtstart, calEvent.Start.ToUnixTimeMilliseconds());
            cv.Put(CalendarContract.Events.InterfaceConsts.Dtend, calEvent.End.ToUnixTimeMilliseconds());
            // Both start and end zones use the device's default time zone id.
            cv.Put(CalendarContract.Events.InterfaceConsts.EventTimezone, Java.Util.TimeZone.Default.ID);
            cv.Put(CalendarContract.Events.InterfaceConsts.EventEndTimezone, Java.Util.TimeZone.Default.ID);
            // The flag is stored as 1 or 0.
            cv.Put(CalendarContract.Events.InterfaceConsts.HasAlarm, Convert.ToInt32(calEvent.HasAlarm));
            // The last segment of the inserted row's URI is the new event id, reused as EventId
            // for each reminder row.
            var evtId = Context.ContentResolver.Insert(CalendarContract.Events.ContentUri, cv).LastPathSegment;
            foreach (var alarm in calEvent.Alarms)
            {
                var alarmCv = new ContentValues();
                // Convert.ToInt64 rounds the fractional minutes to the nearest whole number, so a
                // 90-second alarm (1.5 minutes) is stored as 2.
                var minutes = Convert.ToInt64(alarm.TotalMinutes);
                alarmCv.Put(CalendarContract.Reminders.InterfaceConsts.EventId, evtId);
                alarmCv.Put(CalendarContract.Reminders.InterfaceConsts.Method, (int)RemindersMethod.Alert);
                alarmCv.Put(CalendarContract.Reminders.InterfaceConsts.Minutes, minutes);
                Context.ContentResolver.Insert(CalendarContract.Reminders.ContentUri, alarmCv);
            }
            // Returns the event as re-read from the provider, or null if that lookup fails.
            TryGetById(evtId, out ACEvent evt);
            return evt;
        }

        private static ICursor BuildCursor(string query = null, string[] args = null)
        {
            return Context.ContentResolver.Query(CalendarContract.Events.ContentUri, EventProjection, query, args, null);
        }

        private static ACEvent RetrieveFromDb(ICursor cursor)
        {
            // Dtstart and Dtend hold Unix milliseconds and are turned back into UTC times relative
            // to DateTime.UnixEpoch.
            var start = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Dtstart));
            var end = cursor.GetLong(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Dtend));
            var converted = new ACEvent
            {
                Id = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Id)),
                CalendarId = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.CalendarId)),
                Subject = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Title)),
                Note = cursor.GetString(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.Description)),
                Start = DateTime.UnixEpoch.AddMilliseconds(start),
                End = DateTime.UnixEpoch.AddMilliseconds(end),
            };

            // Reminders are queried only when HasAlarm is nonzero; each reminder row adds one
            // TimeSpan, so a Minutes value of 15 becomes 00:15:00.
            if (Convert.ToBoolean(cursor.GetInt(cursor.GetColumnIndex(CalendarContract.Events.InterfaceConsts.HasAlarm))))
            {
                //Check if an reminder exists
                var where = $"{CalendarContract.Reminders.InterfaceConsts.EventId}=" + converted.Id;
                using (var alarmCursor = Context.ContentResolver.Query(CalendarContract.Reminders.ContentUri, AlarmProjection, where, null, null))
                {
                    while (alarmCursor.MoveToNext())
                    {
                        var span = TimeSpan.FromMinutes(alarmCursor.GetLong(alarmCursor.GetColumnIndex(CalendarContract.Reminders.InterfaceConsts.Minutes)));
                        converted.Alarms.Add(span);
                    }
                }
            }
            return converted;
        }

        internal static void Delete(ACEvent evt)
        {
            // Reminder rows for the event are removed first, then the event row itself, both
            // matched by event id.
            Context.ContentResolver.Delete(CalendarContract.Reminders.ContentUri, $"{CalendarContract.Reminders.InterfaceConsts.EventId}=" + evt.Id, null);
            Context.ContentResolver.Delete(CalendarContract.Events.ContentUri, $"{CalendarContract.Events.InterfaceConsts.Id}=" + evt.Id, null);
        }

    }
}
