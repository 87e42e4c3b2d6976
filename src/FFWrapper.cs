/*
 * Gives each FFmpeg wrapper a native pointer plus a marshaled copy of the struct it points to, and
 * a bare exception type for failed calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ResyncMpeg2Audio
{
    public class FFException : Exception
    {
    }

    public abstract class AVBase<T>
    {
        private IntPtr _ptr;

        static AVBase()
        {
            Tao.FFmpeg.FFmpeg.av_register_all();
        }

        public IntPtr Ptr
        {
            get { return _ptr; }

            set
            {
                _ptr = value;
                PtrChanged();
            }
        }

        public void PtrChanged()
        {
            // Raw is a copy, so call this again after native code changes the struct.
            Raw = (T) Marshal.PtrToStructure(_ptr, typeof (T));
        }

        public T Raw { get; private set; }
    }
}
