/*
 * Static helpers that take tokens or quoted values out of text.
 */
namespace TCPIP.Comms
{
    using System;

	public static class GenFunc
	{
		/// <summary>
		/// Returns text before the first del and shortens str to what follows; with no del, or null
		/// str, returns str unchanged. "a,b,c" with ',' returns "a", leaving "b,c".
		/// </summary>
		public static string GetParam(ref string str, Char del)
		{
			int i;
			string s;
			s = str;
			if (str != null)
			{
				i = str.IndexOf(del);
				if (i >= 0)
				{
					s = str.Substring(0, i);
					str = str.Substring(i + 1, str.Length - i - 1);
				};
			};
			return s;
		}

		public static class NetworkUtilities
		{
			/// <summary>
			/// Finds key=, then the next =" after it, and returns up to the next quote, or "" if
			/// any part is absent.
			/// </summary>
			public static string ProcessParameter(string strKey, string strMessage)
			{
				if (strKey.Length > 0)
				{
					strKey += "=";
				};
				String strItemText = "";
				if (strMessage.Contains(strKey))
				{
					if (strMessage.IndexOf("=\"", strMessage.IndexOf(strKey)) > -1)
					{
						int iStart = strMessage.IndexOf("=\"", strMessage.IndexOf(strKey));
						iStart = iStart + 2;
						if (strMessage.IndexOf("\"", iStart) > -1)
						{
							int iEnd = strMessage.IndexOf("\"", iStart);
							strItemText = strMessage.Substring(iStart, iEnd - iStart);
						}
					}
				};

				return strItemText;
			}
		}
	}
}
