// Stand-in for the IL2CPP interop runtime. No IL2CPP runtime runs here: class pointers are zero,
// so code that reads native memory finds itself unavailable, and arrays wrap managed arrays.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next;
        // Unique to each object, as a native pointer would be.
        public IntPtr Pointer { get; } = new(Interlocked.Add(ref _next, 16));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase where T : struct
    {
        private readonly T[] _items;
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => IntPtr.Zero;
    }

    public static class IL2CPP
    {
        private static Exception None() => new NotSupportedException("no IL2CPP runtime");
        public static int il2cpp_class_value_size(IntPtr klass, ref uint align) => throw None();
        public static IntPtr GetIl2CppField(IntPtr klass, string fieldName) => throw None();
        public static uint il2cpp_field_get_offset(IntPtr field) => throw None();
    }
}
