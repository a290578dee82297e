/*
 * Serializable Unity Localization reference that resolves a TextAsset per active locale.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class LocalizedSrtFile : LocalizedAsset<TextAsset> { }
