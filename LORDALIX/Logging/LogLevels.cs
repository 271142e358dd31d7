/*
 * Severity levels numbered so higher values mean more severe messages.
 */
using LORDALIX.Logging;

namespace LORDALIX.Logging
{
	public enum LogLevels
	{
		Debug = 0,
		Info = 1,
		Warning = 2,
		Error = 3,
		Fatal = 4
	}
}
