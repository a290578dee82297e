/*
 * Holds subtitle cues authored in the inspector whose text comes from localized strings.
 * ResolveCues turns them into plain cues sorted by start time for SubtitleDisplay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[CreateAssetMenu(fileName = "SubtitleTrack", menuName = "ScriptableObjects/GALBELIA/Video/SubtitleTrack")]
public class SubtitleTrack : ScriptableObject
{
	[Serializable]
	public class Entry
	{
		public float startTime;
		public float endTime;
		public LocalizedString text;
	}

	public List<Entry> entries = new List<Entry>();

	public List<SubtitleCueData> ResolveCues()
	{
		var cues = new List<SubtitleCueData>(entries.Count);

		foreach (var entry in entries)
		{
			// Entries with a missing or empty localized string are dropped. Text is looked up when
			// ResolveCues runs, so the cues carry the locale active at that moment.
			if (entry.text == null || entry.text.IsEmpty)
				continue;

			cues.Add(new SubtitleCueData(entry.startTime, entry.endTime, entry.text.GetLocalizedString()));
		}

		cues.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
		return cues;
	}
}
