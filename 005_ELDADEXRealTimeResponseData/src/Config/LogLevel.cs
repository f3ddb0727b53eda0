/*
 * Log levels from most to least verbose, with numbers rising alongside severity from 3 to 9, where
 * 4 is skipped, so comparing the numbers orders the levels.
 */
using System.ComponentModel;

namespace ELDADEXRealTimeResponseData.Config
{
	public enum LogLevel
	{
		[Description("TRACE: Log more detailed debugging information")]
		Trace = 3,

		[Description("DEBUG: Log debugging information")]
		Debug = 5,

		[Description("INFO: Log information")]
		Information = 6,

		[Description("WARN: Log warning messages")]
		Warning = 7,

		[Description("ERROR: Log error messages")]
		Error = 8,

		[Description("FATAL: Log fatal error messages")]
		Fatal = 9
	}
}
