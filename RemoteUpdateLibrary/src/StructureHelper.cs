using System;
using System.Runtime.InteropServices;
namespace RemoteUpdateLibrary
{
    /// <summary>
    /// Stateless marshaling helpers; NiosFwUpdate has an identical copy of StructureToByteArray,
    /// and its ByteArrayToStructure hands on to this one.
    /// </summary>
    public class StructureHelper
    {
        public static byte[] StructureToByteArray(object obj)
        {
            int length = Marshal.SizeOf(obj);
            byte[] array = new byte[length];
            IntPtr pointer = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(obj, pointer, true);
            Marshal.Copy(pointer, array, 0, length);
            Marshal.FreeHGlobal(pointer);
            return array;
        }

        /// <summary>
        /// Throws if the array is shorter than the structure size. obj supplies both the size and
        /// the type.
        /// </summary>
        public static void ByteArrayToStructure(byte[] bytearray, ref object obj)
        {
            int len = Marshal.SizeOf(obj);
            IntPtr i = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(bytearray, 0, i, len);
                obj = Marshal.PtrToStructure(i, obj.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(i);
            }
        }
    }
}
