/*
 * Serializable Unity Localization reference that resolves a VideoClip per active locale.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Video;

[Serializable]
public class LocalizedVideoClip : LocalizedAsset<VideoClip> { }
