using System;
using System.Globalization;

namespace DravaZo.Extension
{
	/// <summary>RFC 822 dates and log-line times (invariant culture).</summary>
	public static class DateTimeExtenstions
	{
		public static string Rfc822UtcNow()
		{
			return DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture);
		}

		public static string Rfc822LocalNow()
		{
			DateTimeOffset now = DateTimeOffset.Now;
			return now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + now.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "");
		}

		public static string ToTms(DateTime value)
		{
			return value.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
		}
	}
}
