/*
 * Routes a calendar call from a web script to CalendarService. HandleRequest takes the next name
 * off the invocation queue, reads its arguments from the query collection, awaits the matching
 * wrapper and converts the returned value to a JSResult. For "addEvent", the private parsers first
 * turn the "start", "end" and "alarm" strings into the typed fields of a new CalendarEvent.
 */
namespace GalreBex.WebJSAPI;

using GalreBex.Utilities.Calendar;
using System.Collections.Specialized;

public class CalendarAPI : IJSInvokeable
{
    public async Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
    {
        JSResult? result		= null;
        // An empty queue leaves nextCall null, which matches no case and reaches the default
        // throw.
        invocationList.TryDequeue(out string? nextCall);

        switch(nextCall)
        {
            case "addEvent":
                var evt = new CalendarEvent
                {
                    Subject     = args["subject"]!,
                    Note        = args["note"]!,
                    Start       = ParseDateTime(args["start"]!),
                    End         = ParseDateTime(args["end"]!),
                    Alarms      = ParseAlarms(args["alarm"]!)
                };
                // The string returned by CalendarService.AddEvent becomes the script's result.
                result = (await SaveEvent(evt)).ToJSResult();
                break;
            case "deleteEvent":
                // No result is set here, so this call returns the null result.
                await DeleteEvent(args["id"]!);
            	break;
            case "getEvent":
                result = (await GetEvent(args["id"]!)).ToJSResult();
                break;
            case "getAllEvents":
                result = (await GetCalendar()).ToJSResult();
                break;

            default:
                throw new MissingMemberException($"LocationAPI does not contain member: {nextCall}");
        }
        return result!;
    }

    private List<TimeSpan> ParseAlarms(String alarmsStr)
    {
        var result = new List<TimeSpan>();
        // A missing or empty alarm string gives an empty list. Otherwise each comma-separated
        // piece is read as milliseconds, so "600000,60000" gives alarms of 10 minutes and 1
        // minute.
        if(!String.IsNullOrEmpty(alarmsStr))
        {
            var alarmsRaw = alarmsStr.Split(',');
            // Any piece that is not an integer, including the blank piece left by a trailing comma
            // in "1000,", makes ParseTimeSpan throw.
            foreach(var alarm in alarmsRaw)
                result.Add(ParseTimeSpan(alarm));
        }
        return result;
    }

    private DateTimeOffset ParseDateTime(String dateStr)
    {
        // A missing date and an unparseable one both surface as MissingArgs. No format provider is
        // given, so the current culture decides how the date is read.
        if(String.IsNullOrEmpty(dateStr) || !DateTimeOffset.TryParse(dateStr, out var date))
            throw new JSException(ErrorType.MissingArgs);

        return date;
    }

    private TimeSpan ParseTimeSpan(String millisStr)
    {
        if(!long.TryParse(millisStr, out var millis))
            throw new JSException(ErrorType.InvalidIntegerFormat);

        // Negative numbers parse as well and give a negative offset.
        return TimeSpan.FromMilliseconds(millis);
    }

    public async Task<string> SaveEvent(CalendarEvent evt)
    {
        return await CalendarService.AddEvent(evt);
    }

    public async Task DeleteEvent(string id)
    {
        await CalendarService.DeleteEvent(id);
    }

    public async Task<CalendarEvent?> GetEvent(string id)
    {
        return await CalendarService.GetEvent(id);
    }

    public async Task<IEnumerable<CalendarEvent>> GetCalendar()
    {
        return await CalendarService.GetCalendar();
    }
}
