// Stand-in for FMOD for Unity's StudioBankLoader (FMODUnity): loading a bank records its names as loaded in the
// stand-in's RuntimeManager; no sound device, nothing is heard.
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    public partial class StudioBankLoader : MonoBehaviour
    {
        public List<string> Banks = new List<string>();
        public void Load() { foreach (var bank in Banks) RuntimeManager.LoadedBanks.Add(bank); }
        /// <summary>
        /// Unlike FMOD for Unity, loads are not counted here, so one Unload drops a bank shared by
        /// several loaders.
        /// </summary>
        public void Unload() { foreach (var bank in Banks) RuntimeManager.LoadedBanks.Remove(bank); }
    }

    public static partial class RuntimeManager
    {
        internal static readonly HashSet<string> LoadedBanks = new HashSet<string>();
    }
}
