// Stand-in for FMOD's core API (namespace FMOD): results, GUIDs, 3D attributes and the core system's sounds.
// No sound device: a created sound is only a handle with the name it was made from.
using System;
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT { OK, ERR_INVALID_HANDLE, ERR_INVALID_PARAM, ERR_EVENT_NOTFOUND, ERR_FILE_NOTFOUND }

    [Flags]
    public enum MODE : uint
    {
        LOOP_NORMAL = 1, CREATECOMPRESSEDSAMPLE = 2, NONBLOCKING = 4,
    }

    [Serializable]
    public struct GUID : IEquatable<GUID>
    {
        public int Data1, Data2, Data3, Data4;

        public GUID(Guid guid)
        {
            var b = guid.ToByteArray();
            Data1 = BitConverter.ToInt32(b, 0); Data2 = BitConverter.ToInt32(b, 4);
            Data3 = BitConverter.ToInt32(b, 8); Data4 = BitConverter.ToInt32(b, 12);
        }

        public static GUID Parse(string s) => new GUID(new Guid(s));
        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;
        public bool Equals(GUID o) => Data1 == o.Data1 && Data2 == o.Data2 && Data3 == o.Data3 && Data4 == o.Data4;
        public override bool Equals(object o) => o is GUID g && Equals(g);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);

        public override string ToString()
        {
            var b = new byte[16];
            BitConverter.GetBytes(Data1).CopyTo(b, 0); BitConverter.GetBytes(Data2).CopyTo(b, 4);
            BitConverter.GetBytes(Data3).CopyTo(b, 8); BitConverter.GetBytes(Data4).CopyTo(b, 12);
            return "{" + new Guid(b) + "}";
        }
    }

    public struct VECTOR { public float x, y, z; }

    public struct ATTRIBUTES_3D { public VECTOR position, velocity, forward, up; }

    public struct CREATESOUNDEXINFO { public int cbsize; public uint length; public uint fileoffset; public int numsubsounds; }

    public struct Sound
    {
        internal static readonly Dictionary<IntPtr, string> Names = new();
        static long _next;

        public IntPtr handle;
        public Sound(IntPtr ptr) { handle = ptr; }

        internal static Sound Create(string name)
        {
            var sound = new Sound((IntPtr)(++_next));
            Names[sound.handle] = name;
            return sound;
        }

        public RESULT release() => Names.Remove(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public void clearHandle() => handle = IntPtr.Zero;
    }

    /// <summary>The core system: makes sounds (programmer sounds) from a file name or an audio table's entry.</summary>
    public struct System
    {
        public IntPtr handle;

        /// <summary>
        /// The mode and any exinfo are unused and no file or data is opened, so every name gives OK
        /// here; FMOD loads the sound and returns an error such as ERR_FILE_NOTFOUND when it
        /// cannot.
        /// </summary>
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = Sound.Create(name);
            return RESULT.OK;
        }

        public RESULT createSound(string name, MODE mode, ref CREATESOUNDEXINFO exinfo, out Sound sound) =>
            createSound(name, mode, out sound);
    }
}
