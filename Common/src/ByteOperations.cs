using System;
using System.Runtime.InteropServices;

namespace Common
{
    public static class ByteOperations
    {
        /// <summary>
        /// Reads the struct T from the start of bytes, with the layout its marshalling attributes
        /// give. Bytes past the struct's size are ignored; fewer bytes than its size throw.
        /// </summary>
        public static T fromBytes<T>(byte[] bytes) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (bytes.Length < size)
                throw new ArgumentException(String.Format("{0} needs {1} bytes, got {2}", typeof(T).Name, size, bytes.Length), "bytes");

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
