/*
 * Lets web scripts send local notifications and manage scheduled alarms. Immediate sends go
 * straight to LocalNotificationService. Scheduled, recurring, cancel and lookup calls go through
 * the alarm store of Authentication.CurrentAccount, which is read afresh on each call.
 * HandleRequest validates the string arguments and turns missing or malformed ones into
 * JSException codes. It returns alarm ids, or plain objects built by MapAlarm.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;

public class NotificationAPI : IJSInvokeable
{
    public void SendImmediate(string title, string body)
    {
        LocalNotificationService.Send(title, body);
    }
    public AlarmNotification SendScheduled(string title, string body, DateTime time)
    {
        // The account is read at call time, so the alarm is stored with whichever account is
        // current at that moment.
        var acc = Authentication.CurrentAccount;
        return acc.Alarms.ScheduleOneTimeAlarm(title, body, time);
    }
    public AlarmNotification SendRecurring(string title, string body, DateTime time, AlarmInterval interval)
    {
        var acc = Authentication.CurrentAccount;
        return acc.Alarms.ScheduleRecurringAlarm(title, body, time, interval);
    }
    public void Cancel(AlarmNotification alarm)
    {
        var acc = Authentication.CurrentAccount;
        acc.Alarms.CancelAlarm(alarm);
    }
    public void Cancel(int id)
    {
        var acc = Authentication.CurrentAccount;
        acc.Alarms.CancelAlarm(id);
    }
    public void CancelAll()
    {
        var acc = Authentication.CurrentAccount;
        acc.Alarms.CancelAll();
    }
    public IEnumerable<AlarmNotification> GetAll()
    {
        var acc = Authentication.CurrentAccount;
        return acc.Alarms.GetAllObjects();
    }
    public AlarmNotification Get(int id)
    {
        var acc = Authentication.CurrentAccount;
        // The null-forgiving operator lets a null through when no alarm has this id.
        return acc.Alarms.GetObjectByID(id)!;
    }

    public Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
    {
        JSResult? result = null;

        invocationList.TryDequeue(out string? nextCall);

        switch(nextCall)
        {
            case "sendImmediate":
                SendImmediate(args["title"]!, args["body"]!);
                break;
            case "sendScheduled":
                var timeStr = args["time"];

                if(String.IsNullOrEmpty(timeStr))
                    throw new JSException(ErrorType.MissingArgs);

                // The text may carry an offset, which the UTC conversion below applies, so
                // 09:00+02:00 is scheduled at 07:00 UTC. Text without an offset is read as local
                // time.
                if(!DateTimeOffset.TryParse(timeStr, out var scheduledTime))
                    throw new JSException(ErrorType.InvalidDateTime);

                // Only the new alarm's Id goes back to the script, for later use with cancel or
                // get.
                result = SendScheduled(args["title"]!, args["body"]!, scheduledTime.UtcDateTime).Id.ToJSResult();
                break;
            case "sendRecurring":
                var recurringTimeStr = args["time"];
                var intervalStr = args["interval"];

                if(String.IsNullOrEmpty(recurringTimeStr) || String.IsNullOrEmpty(intervalStr))
                    throw new JSException(ErrorType.MissingArgs);

                if(!DateTimeOffset.TryParse(recurringTimeStr, out var time))
                    throw new JSException(ErrorType.InvalidDateTime);

                // Enum.TryParse here matches member names case-sensitively. A numeric string also
                // parses.
                if(!Enum.TryParse<AlarmInterval>(intervalStr, out var interval))
                    throw new JSException(ErrorType.InvalidIntervalValue);

                result = SendRecurring(args["title"]!, args["body"]!, time.UtcDateTime, interval).Id.ToJSResult();
                break;
            case "cancel":
                var idStr = args["id"];

                if(String.IsNullOrEmpty(idStr))
                    throw new JSException(ErrorType.MissingArgs);

                if(!int.TryParse(idStr, out var delID))
                    throw new JSException(ErrorType.InvalidIntegerFormat);

                Cancel(delID);
                break;
            case "cancelAll":
                CancelAll();
                break;
            case "get":
                var getIdStr = args["id"];

                if(String.IsNullOrEmpty(getIdStr))
                    throw new JSException(ErrorType.MissingArgs);

                if(!int.TryParse(getIdStr, out var getID))//Don't get exception thrown for invalid id b/c we're returning a blank object if it doesn't exist.
                    throw new JSException(ErrorType.InvalidIntegerFormat);

                // MapAlarm turns a missing alarm into null, so an unknown id yields a null result
                // rather than an error.
                result = MapAlarm(Get(getID)).ToJSResult();
                break;
            case "getAll":
                // Each alarm is mapped to the same plain shape as a single get.
                result = GetAll().Select(a => MapAlarm(a)).ToJSResult();
                break;

            default:
                throw new MissingMemberException($"LocationAPI does not contain member: {nextCall}");
        }

        return Task.FromResult(result)!;
    }

    /// <summary>
    /// The anonymous object limits what the script receives to these fields. It also sends Interval
    /// as its enum name instead of a number.
    /// </summary>
    private object? MapAlarm(AlarmNotification? alarm)
    {
        if(alarm == null)
            return null;

        return new
        {
            alarm.Id,
            alarm.FirstOccurrence,
            alarm.NextOccurrence,
            alarm.EndsAt,
            alarm.Title,
            alarm.Body,
            alarm.Action,
            Interval = alarm.Interval.ToString(),
            alarm.IsRecurring,
            alarm.IsCompleted
        };
    }
}
