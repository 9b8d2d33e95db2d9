/*
 * Indents nested property-list output.
 */
using System;

namespace SymeZa.AirTunes.Server.PList
{
	public class Utilities
	{
		public Utilities()
		{
		}

		private static string GetSpaces(int chars)
		{
			string spaces = string.Empty;
			for (int i = 0; i < chars; i++)
				spaces += ' ';
			return spaces;
		}

		public static string IndentAllLines(string lines)
		{
			return IndentAllLines(lines, 4);
		}

		/// <summary>
		/// Indents the first line and every line after a NewLine, then trims trailing spaces so
		/// text ending in NewLine has no dangling indent. For example, "a⏎b⏎" with 4 becomes "
		/// a⏎    b⏎".
		/// </summary>
		public static string IndentAllLines(string lines, int chars)
		{
			string indented = GetSpaces(chars);
			indented += lines.Replace(System.Environment.NewLine, System.Environment.NewLine + GetSpaces(chars));
			return indented.TrimEnd(' ');
		}
	}
}
