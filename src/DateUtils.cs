using System;
using System.Globalization;

/// <summary>
/// Reads the dates kept as text in the savegame and in offer settings.
/// </summary>
public static class DateUtils
{
	public static DateTime ConvertToDate(string date)
	{
		return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
	}
}
