/*
 * Shows the cue that covers the current video time in a single TMP label. SetCues installs a
 * sorted list. Tick is called with the video time while a video plays, and rewrites the label only
 * when the active cue changes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

[System.Serializable]
public struct SubtitleCueData
{
	public float StartTime;
	public float EndTime;
	public string Text;

	public SubtitleCueData(float startTime, float endTime, string text)
	{
		StartTime = startTime;
		EndTime = endTime;
		Text = text;
	}
}

public class SubtitleDisplay : MonoBehaviour
{
	[SerializeField] private TMP_Text _label;

	private List<SubtitleCueData> _cues = new List<SubtitleCueData>();
	private int _activeIndex = -1;

	public void SetCues(List<SubtitleCueData> cues)
	{
		// The passed list is kept by reference and sorted in place, not copied.
		_cues = cues ?? new List<SubtitleCueData>();
		_cues.Sort((a, b) => a.StartTime.CompareTo(b.StartTime));
		_activeIndex = -1;
		Clear();
	}

	public void Clear()
	{
		_activeIndex = -1;
		if (_label != null)
			_label.text = string.Empty;
	}

	/// <summary>
	/// With no cues it returns without touching the label; SetCues has already cleared it.
	/// </summary>
	public void Tick(double videoTime)
	{
		if (_cues.Count == 0)
			return;

		var index = FindCueIndex(videoTime);
		if (index == _activeIndex)
			return;

		_activeIndex = index;

		if (_label != null)
			_label.text = index >= 0 ? _cues[index].Text : string.Empty;
	}

	/// <summary>
	/// Both ends are inclusive, and the first match in start order wins. For cues 1–3 s and 2.5–4
	/// s, time 2.8 picks the first. Gaps return -1, which blanks the label.
	/// </summary>
	private int FindCueIndex(double videoTime)
	{
		// Linear scan: cue counts are small and Tick only runs while a video plays.
		for (var i = 0; i < _cues.Count; i++)
		{
			var cue = _cues[i];
			if (videoTime >= cue.StartTime && videoTime <= cue.EndTime)
				return i;
		}

		return -1;
	}
}
