using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ResyncMpeg2Audio
{
    static class Ut
    {
        /// <summary>
        /// A zero-filled block of unmanaged memory, to be freed with Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr AllocHGlobalZeroed(int size)
        {
            var ptr = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, ptr, size);
            return ptr;
        }

        /// <summary>
        /// Pins the array until the result is disposed.
        /// </summary>
        public static Pinned<T> Pin<T>(this T[] array)
        {
            return new Pinned<T>(array);
        }

        /// <summary>
        /// The object, then each next one, until null.
        /// </summary>
        public static IEnumerable<T> SelectChain<T>(this T obj, Func<T, T> next) where T : class
        {
            for (; obj != null; obj = next(obj))
                yield return obj;
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key)
        {
            TValue value;
            return dict.TryGetValue(key, out value) ? value : default(TValue);
        }
    }

    sealed class Pinned<T> : IDisposable
    {
        private GCHandle _handle;

        public Pinned(T[] array)
        {
            _handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        }

        public T[] Object { get { return (T[]) _handle.Target; } }

        public static explicit operator IntPtr(Pinned<T> pinned)
        {
            return pinned._handle.AddrOfPinnedObject();
        }

        public void Dispose()
        {
            _handle.Free();
        }
    }
}
