// Stand-in for the AOT.MonoPInvokeCallbackAttribute that marks native callbacks (FMOD's event callbacks) for IL2CPP.
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { }
    }
}
