/*
 * Parses SubRip subtitle text into cues sorted by start time. It skips blocks that have no
 * timecode in their first two lines or no text after it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

public static class SrtParser
{
	/// <summary>
	/// Hours may have any number of digits, and the millisecond separator may be a comma or a
	/// period.
	/// </summary>
	private static readonly Regex TimecodeLine = new Regex(
		@"(\d+):(\d{2}):(\d{2})[,.](\d{3})\s*-->\s*(\d+):(\d{2}):(\d{2})[,.](\d{3})");

	public static List<SubtitleCueData> Parse(string srtText)
	{
		var cues = new List<SubtitleCueData>();

		if (string.IsNullOrWhiteSpace(srtText))
			return cues;

		// Blocks are split on a blank or whitespace-only line, with either \n or \r\n line
		// endings.
		var blocks = Regex.Split(srtText.Trim(), @"\r?\n\s*\r?\n");

		foreach (var block in blocks)
		{
			var lines = Regex.Split(block.Trim(), @"\r?\n");
			if (lines.Length < 2)
				continue;

			var timecodeLineIndex = 0;
			var match = TimecodeLine.Match(lines[0]);
			if (!match.Success && lines.Length > 1)
			{
				timecodeLineIndex = 1;
				match = TimecodeLine.Match(lines[1]);
			}

			if (!match.Success)
				continue;

			var start = ToSeconds(match, 1);
			var end = ToSeconds(match, 5);

			var textLines = new List<string>();
			for (var i = timecodeLineIndex + 1; i < lines.Length; i++)
				textLines.Add(lines[i]);

			if (textLines.Count == 0)
				continue;

			cues.Add(new SubtitleCueData(start, end, string.Join("\n", textLines)));
		}

		cues.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
		return cues;
	}

	/// <summary>
	/// Example: 00:01:02,500 gives 0·3600 + 1·60 + 2 + 500/1000 = 62.5 s.
	/// </summary>
	private static float ToSeconds(Match match, int groupOffset)
	{
		int hours = int.Parse(match.Groups[groupOffset].Value, CultureInfo.InvariantCulture);
		int minutes = int.Parse(match.Groups[groupOffset + 1].Value, CultureInfo.InvariantCulture);
		int seconds = int.Parse(match.Groups[groupOffset + 2].Value, CultureInfo.InvariantCulture);
		int millis = int.Parse(match.Groups[groupOffset + 3].Value, CultureInfo.InvariantCulture);

		return hours * 3600f + minutes * 60f + seconds + millis / 1000f;
	}
}
