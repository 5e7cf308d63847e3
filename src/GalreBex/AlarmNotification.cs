/*
 * Holds a stored alarm and works out when it fires. NextOccurrence returns FirstOccurrence for a
 * one-off or not-yet-reached alarm, otherwise the first interval step at or after now, capped at
 * EndsAt. IsCompleted treats deletion, a past one-off or a passed EndsAt as done.
 */
using System;
using SQLite;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace GalreBex
{
	[DBTableSchema ("alarmNotification")]
	public class AlarmNotification : MutableDBObject
	{
		public override long ID => Id;

		[DBColumnSchema (primaryKey: true)]
		public int Id { get; set; }

		[DBColumnSchema]
		public string Title { get; set; }
		
		[DBColumnSchema]
		public string Body { get; set; }
		
		[DBColumnSchema]
		public string Action { get; set; }

		[DBColumnSchema]
		public DateTimeOffset FirstOccurrence { get; set; }
		
		[DBColumnSchema]
		public DateTimeOffset? EndsAt { get; set; }
		
		[DBColumnSchema]
		public AlarmInterval Interval { get; set; }

		[JsonIgnore]
		public bool IsRecurring => Interval != AlarmInterval.Unspecified;

		[JsonIgnore]
		public bool IsCompleted {
			get {
				// && binds tighter than ||, so a past FirstOccurrence completes only a
				// non-recurring alarm, while a deleted alarm is completed regardless.
				if (deleted || FirstOccurrence < DateTime.UtcNow && !IsRecurring) {
					return true;
				}
				if (EndsAt != null && EndsAt < DateTime.UtcNow) {
					return true;
				}
				return false;
			}
		}

		[JsonIgnore]
		public DateTimeOffset NextOccurrence {
			get {
				var now = DateTime.UtcNow;
				if (!IsRecurring || FirstOccurrence > now) {
					return FirstOccurrence;
				}
				var next = FindNext();
				if (EndsAt == null || EndsAt > next) {
					return next;
				}
				return EndsAt.Value;
			}
		}

		DateTimeOffset FindNext()
		{
			var next = FirstOccurrence;
			switch (Interval) {
				case AlarmInterval.Minutely:
					next = FindNext (TimeSpan.FromMinutes (1));
					break;
				case AlarmInterval.Hourly:
					next = FindNext (TimeSpan.FromHours (1));
					break;
				case AlarmInterval.Daily:
					next = FindNext (TimeSpan.FromDays (1));
					break;
				case AlarmInterval.Weekly:
					next = FindNext (TimeSpan.FromDays (7));
					break;
				case AlarmInterval.Monthly:
					// Months and years vary in length, so they are stepped one at a time until
					// reaching now; AddMonths clamps the day, so a Jan 31 start moves to Feb 28
					// and then stays on the 28th.
					while (next < DateTime.UtcNow) {
						next = next.AddMonths (1);
					}
					break;
				case AlarmInterval.Annually:
					while (next < DateTime.UtcNow) {
						next = next.AddYears (1);
					}
					break;
			}
			return next;
		}

		DateTimeOffset FindNext (TimeSpan interval)
		{
			var timeElapsed = DateTime.UtcNow - FirstOccurrence;
			// Rounding up gives the first step at or after now: with a 10:00 start, hourly, and
			// now 12:30, 2.5 intervals have elapsed, rounded to 3, so the result is 13:00.
			var intervalsElapsed = Math.Ceiling (timeElapsed.TotalMilliseconds / interval.TotalMilliseconds);
			return FirstOccurrence + TimeSpan.FromMilliseconds (intervalsElapsed * interval.TotalMilliseconds);
		}
	}
}
