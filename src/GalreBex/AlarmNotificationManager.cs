#nullable enable
using System;
namespace GalreBex;
/// <summary>
/// Alarm records are saved locally and mirrored to the platform notification service; each ID
/// doubles as the notification ID.
/// </summary>
public class AlarmNotificationManager : MutableDBCollection<AlarmNotification>
{
    private readonly object CreateLock = new object();

    /// <summary>
    /// Standalone alarm. This alarm does not repeat, so Once it is shown, 
    /// it disappears forever until you re-schedule it again.
    /// </summary>
    public AlarmNotification ScheduleOneTimeAlarm(string title, string body, DateTime scheduledTime)
    {
        // The lock keeps two callers from taking the same next ID.
        lock (CreateLock)
        {
            // Local and UTC times are allowed; an unspecified kind cannot be placed in time.
            if (scheduledTime.Kind == DateTimeKind.Unspecified)
                // It is impossible to exclude this possibility, so we force to throw an exception.
                throw new JSException(ErrorType.InvalidTimeZone);
            AlarmNotification alarm = new()
            {
                Id = GetNextId(),
                Title = title,
                Body = body,
                Interval = AlarmInterval.None,
                FirstOccurrence = scheduledTime,
                dateTimeCreated = DateUtil.ServerNowString,
                dateTimeModified = DateUtil.ServerNowString,
            };
            // Saved and cached before sending; if sending fails the record is removed again and
            // the exception rethrown.
            SaveRecord(alarm);
            CacheObject(alarm);
            try
            {
                LocalNotificationService.Send(alarm);
            }
            catch (Exception)
            {
                Logger.Error($"AlarmNotificationManager.ScheduleOneTimeAlarm(title, body, {scheduledTime}): Error occurred while setting the alarm");
                DeleteObject(alarm);
                throw;
            }
            return alarm;
        }
    }

    /// <summary>
    /// Standalone alarm that repeats forever.
    /// </summary>
    public AlarmNotification ScheduleRecurringAlarm(string title, string body, DateTime scheduledTime, AlarmInterval interval, DateTime? endTime = null)
    {
        // Same locking and rollback as the one-time alarm; a null endTime means no end.
        lock (CreateLock)
        {
            if (scheduledTime.Kind == DateTimeKind.Unspecified)
                // It is impossible to exclude this possibility, so we force to throw an exception.
                throw new JSException(ErrorType.InvalidTimeZone);
            AlarmNotification alarm = new()
            {
                Id = GetNextId(),
                Title = title,
                Body = body,
                FirstOccurrence = scheduledTime,
                EndsAt = endTime,
                Interval = interval,
                dateTimeCreated = DateUtil.ServerNowString,
                dateTimeModified = DateUtil.ServerNowString,
            };
            SaveRecord(alarm);
            CacheObject(alarm);
            try
            {
                LocalNotificationService.Send(alarm);
            }
            catch (Exception)
            {
                Logger.Error($"AlarmNotificationManager.ScheduleRecurringAlarm(title, body, {scheduledTime}, {interval}): Error occurred while setting the alarm");
                DeleteObject(alarm);
                throw;
            }
            return alarm;
        }
    }

    /// <summary>
    /// Cancels an alarm either standalone by Database Id.
    /// </summary>
    public void CancelAlarm(AlarmNotification alarm)
    {
        CancelAlarm(alarm.Id);
    }
    public void CancelAlarm(int id)
    {
        try
        {
            // The row is deleted whether cancelling succeeds or fails; on failure the exception
            // still reaches the caller.
            LocalNotificationService.Cancel(id);
            //only delete from table if local notification was ok
            DeleteFromTable(id);
        }
        catch (Exception)
        {
            Logger.Error($"AlarmNotificationManager.CancelAlarm({id}): Couldnt cancel the alarm.");
            DeleteFromTable(id); //delete from table anyway to prevent orphaned records
            throw;
        }
    }

    /// <summary>
    /// Cancel all the scheduled notifications.
    /// </summary>
    public void CancelAll()
    {
        var alarmList = GetAllObjects();
        // Walks backwards so cancellations that remove items do not shift the ones still to visit.
        for (int i = alarmList.Count() - 1; i >= 0; i--)
        {
            CancelAlarm(alarmList.ElementAt(i));
        }
    }

    /// <summary>
    /// Determines the next Alarm ID.
    /// </summary>
    private int GetNextId()
    {
        // Max existing ID plus one, or 1 when empty; IDs freed at the top are reused.
        return (GetAllObjectIDs().Any() ? GetAllObjectIDs().Max(longId => (int)longId) : 0) + 1;
    }
}
