using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace ASCOM.TMount
{
    /// <summary>
    /// Helpers for the Bluetooth part: turning command text into bytes for the BLE link, and
    /// finding assemblies that sit next to the program.
    /// </summary>
    public static class BluetoothUtility
    {
        /// <summary>
        /// Converts text to the bytes sent over the link.
        /// </summary>
        /// <param name="text">the text; null is treated as empty</param>
        /// <param name="isHex">false: the text's ASCII bytes (characters above 127 become '?');
        /// true: the text read as hex pairs such as "3A 47 52 23", spaces ignored</param>
        /// <returns>the bytes, never null</returns>
        /// <exception cref="FormatException">with isHex, when the digits are not whole pairs or a
        /// character is not a hex digit</exception>
        public static byte[] GetStringToByteArray(string text, bool isHex)
        {
            if (string.IsNullOrEmpty(text))
            {
                return new byte[0];
            }

            if (!isHex)
            {
                return Encoding.ASCII.GetBytes(text);
            }

            string hex = text.Replace(" ", "");
            if (hex.Length % 2 != 0)
            {
                throw new FormatException("Hex text must hold whole byte pairs: \"" + text + "\"");
            }

            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)((HexValue(hex[2 * i]) << 4) | HexValue(hex[2 * i + 1]));
            }

            return data;
        }

        /// <summary>
        /// AppDomain.AssemblyResolve handler: loads the requested assembly from the program's folder
        /// (AppDomain.CurrentDomain.BaseDirectory) when a file named after it exists there.
        /// </summary>
        /// <param name="sender">the AppDomain</param>
        /// <param name="args">the name of the assembly that could not be found</param>
        /// <returns>the loaded assembly, or null when there is no such file or it cannot be
        /// loaded, so the runtime goes on with its normal failure</returns>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string fileName = new AssemblyName(args.Name).Name + ".dll";
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            catch
            {
            }

            return null;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9')
            {
                return c - '0';
            }

            if (c >= 'a' && c <= 'f')
            {
                return c - 'a' + 10;
            }

            if (c >= 'A' && c <= 'F')
            {
                return c - 'A' + 10;
            }

            throw new FormatException("Not a hex digit: '" + c + "'");
        }
    }
}
