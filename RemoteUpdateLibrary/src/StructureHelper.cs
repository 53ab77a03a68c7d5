/*
 * Copies values between structures and byte arrays through a block of unmanaged memory sized by
 * Marshal.SizeOf, so field order and packing follow the structure's layout attributes.
 */
using System;
using System.Runtime.InteropServices;
namespace RemoteUpdateLibrary
{
    /// <summary>
    /// Stateless marshaling helpers; NiosFwUpdate's methods of the same names hand on to these.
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
        /// Reads exactly Marshal.SizeOf(obj) bytes from the start of the array and ignores the
        /// rest; obj must hold a boxed struct, which is replaced by a newly decoded instance.
        /// </summary>
        public static void ByteArrayToStructure(byte[] bytearray, ref object obj)
        {
            int length = Marshal.SizeOf(obj);
            IntPtr pointer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(bytearray, 0, pointer, length);
                obj = Marshal.PtrToStructure(pointer, obj.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(pointer);
            }
        }
    }
}
