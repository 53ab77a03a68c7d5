/*
 * Converts a string of hexadecimal digit pairs into the bytes they encode, two characters per
 * byte.
 */
namespace RemoteUpdateLibrary
{
    internal class StringConvert
    {
        /// <summary>   Converts the hex string to a byte array. </summary>
        ///
        /// <param name="hex">  The hexadecimal. </param>
        ///
        /// <returns>   hex  as a byte[] </returns>
        public static byte[] StringToByteArray(string hex)
        {
            int length = hex.Length;
            byte[] bytes = new byte[length / 2];
            for (int i = 0; i < length; i += 2)
            {
                // Each pair is parsed in base 16, so "1F" at i = 2 fills bytes[1] with 31.
                bytes[i / 2] = System.Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
    }//StringConvert
}//namespace
