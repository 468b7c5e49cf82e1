// Stand-in for Il2CppInterop and the Il2Cpp base library: plain managed objects, no native side.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Stands in for the wrapper of a native Il2Cpp object: each object gets its own Pointer.</summary>
    public class Il2CppObjectBase
    {
        static long next;

        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref next);

        // Nothing here is ever collected behind the program's back.
        public bool WasCollected => false;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Managed types need no registration here.
        public static void RegisterTypeInIl2Cpp<T>() { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
}
