using System;
using System.Runtime.InteropServices;

namespace NexTexC
{
    /// <summary>
    /// Copies a blittable struct to or from raw bytes through unmanaged memory. The layout comes
    /// from the struct's StructLayout attribute.
    /// </summary>
    public static class StructHelper
    {
        public static T DeserializeMsg<T>(byte[] data) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));

            // allocate memory and copy structure
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // The data must hold at least Marshal.SizeOf(T) bytes, or Marshal.Copy throws and the
            // block is never freed.
            Marshal.Copy(data, 0, ptr, size);

            // copy pointer from unmanaged memory to structure
            T obj = (T)Marshal.PtrToStructure(ptr, typeof(T));

            // free memory
            Marshal.FreeHGlobal(ptr);

            return obj;
        }

        public static byte[] SerializeMsg<T>(T msg) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));

            // create byte array and allocate memory
            byte[] message = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);

            // copy structure and copy pointer from unmanaged memory to byte array
            Marshal.StructureToPtr(msg, ptr, true);
            Marshal.Copy(ptr, message, 0, size);

            // free memory
            Marshal.FreeHGlobal(ptr);

            return message;
        }
    }
}
