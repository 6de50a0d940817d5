/*
 * Reads two appSettings values, returning an empty path or a padding of 10 when a value is
 * missing.
 */
using System.Configuration;

namespace Common.Configuration
{
	public class AppConfig
	{
		public static string GetMediaDirectoryPath()
		{
			if (ConfigurationManager.AppSettings["MediaDirectoryPath"] == null)
			{
				return string.Empty;
			}
			return ConfigurationManager.AppSettings["MediaDirectoryPath"];
		}

		public static int AccountNumberPaddingCount()
		{
			int defaultPad = 10;
			if (ConfigurationManager.AppSettings["AccountNumberPadding"] == null)
			{
				return defaultPad;
			}
			int parsedPad;
			// A non-numeric value such as "abc" fails parsing, so 10 is kept.
			if (int.TryParse(ConfigurationManager.AppSettings["AccountNumberPadding"], out parsedPad))
			{
				defaultPad = parsedPad;
			}
			return defaultPad;
		}
	}
}
