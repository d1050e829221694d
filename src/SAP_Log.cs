/*
 * Sends info and error messages to one BepInEx log source named for the ammo patch.
 */
using BepInEx.Logging;

internal static class SAP_Log
{
	public static void Info(string s)
	{
		_log.LogInfo(s);
	}

	public static void Err(string s)
	{
		_log.LogError(s);
	}

	private static readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("SlingshotAmmoPatch");
}
