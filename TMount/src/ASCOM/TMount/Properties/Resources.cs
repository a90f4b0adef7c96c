namespace ASCOM.TMount.Properties
{
    using System.IO;
    using System.Resources;

    /// <summary>
    /// Hand-written stand-in for a generated resources class. Each property reads an embedded
    /// manifest resource of TMount.exe.
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// Icon shown next to each device in the BLE search list (a 20×20 PNG), read from the
        /// embedded resource ASCOM.TMount.Resources.Search_Ble.png.
        /// </summary>
        internal static byte[] Search_Ble
        {
            get { return GetBytes("ASCOM.TMount.Resources.Search_Ble.png"); }
        }

        /// <summary>
        /// Reads a whole manifest resource of this assembly.
        /// </summary>
        /// <param name="name">the manifest resource name</param>
        /// <returns>the resource's bytes</returns>
        /// <exception cref="MissingManifestResourceException">when the assembly has no such
        /// resource</exception>
        private static byte[] GetBytes(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    throw new MissingManifestResourceException("Embedded resource not found: " + name);
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
