/*
 * Forwards log messages from web scripts to the app Logger at one of four levels, chosen by the
 * call name. Every recognised call returns a completed task with a null result.
 */
namespace GalreBex.WebJSAPI;

using System.Collections.Specialized;

public class LoggingAPI : IJSInvokeable
{
	public void Fatal(string msg)
	{
		Logger.Fatal(msg);
	}

	public void Error(string msg)
	{
		Logger.Error(msg);
	}

	public void Debug(string msg)
	{
		Logger.Debug(msg);
	}

	public void Information(string msg)
	{
		Logger.Information(msg);
	}

	public Task<JSResult> HandleRequest(Queue<String> invocationList, NameValueCollection args, MimetraAPI? caller = null)
	{
		JSResult? result = null;

		invocationList.TryDequeue(out String? nextCall);

		switch(nextCall)
		{
			case "fatal":
				// The msg value is passed as is, so a missing msg reaches the logger as null.
				Fatal(args["msg"]!);
				break;

			case "error":
				Error(args["msg"]!);
				break;

			case "debug":
				Debug(args["msg"]!);
				break;

			case "information":
				Information(args["msg"]!);
				break;

			default:
				throw new MissingMemberException($"LoggingAPI does not contain member: {nextCall}");
		} 

		return Task.FromResult(result)!;
	}
}
