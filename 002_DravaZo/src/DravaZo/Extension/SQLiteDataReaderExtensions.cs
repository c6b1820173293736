/*
 * Adds null-tolerant column readers to SQLiteDataReader, mapping database nulls to an empty
 * string, zero or DateTime.MinValue; the date and int readers build on the string and long ones.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace DravaZo.Extension
{
	public static class SQLiteDataReaderExtensions
	{
		public static string GetString(this SQLiteDataReader reader, string columnName)
		{
			return reader[columnName] is DBNull ? string.Empty : (string)reader[columnName];
		}
		public static DateTime GetDateTime(this SQLiteDataReader reader, string columnName)
		{
			DateTime result;
			// Null columns arrive as empty text, which fails to parse, so they also give MinValue.
			if (DateTime.TryParse(reader.GetString(columnName), out result))
			{
				return result;
			}
			return DateTime.MinValue;
		}

		public static long GetLong(this SQLiteDataReader reader, string columnName)
		{
			return reader[columnName] is DBNull ? 0 : (long)reader[columnName];
		}

		public static long GetLong(this SQLiteDataReader reader, int columnOrdinal)
		{
			return reader[columnOrdinal] is DBNull ? 0 : (long)reader[columnOrdinal];
		}
		public static int GetInt(this SQLiteDataReader reader, string columnName)
		{
			return (int)reader.GetLong(columnName);
		}
	}
}
