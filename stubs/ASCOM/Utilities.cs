// Stand-in for the ASCOM platform written for this project. Util and Profile hold only what
// ASCOM.TMount uses. Profile keeps driver registrations in a plain text file, where the real
// platform keeps them in the registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ASCOM.Utilities
{
    /// <summary>Helper object a driver creates on construction and disposes with itself.</summary>
    public class Util : IDisposable
    {
        public Util() { }

        public void Dispose() { }
    }

    /// <summary>
    /// The list of registered drivers. Each line of ASCOM/Profile.txt under the roaming
    /// application-data folder is "DeviceType&lt;TAB&gt;DriverId&lt;TAB&gt;Description".
    /// </summary>
    public class Profile
    {
        private readonly string filePath_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM", "Profile.txt");

        public Profile()
        {
            DeviceType = "Telescope";
        }

        /// <summary>Device type that Register, Unregister and IsRegistered work on.</summary>
        public string DeviceType { get; set; }

        /// <summary>Adds driverId under DeviceType, replacing its description if already there.</summary>
        public void Register(string driverId, string description)
        {
            var lines = ReadOthers(driverId);
            lines.Add(DeviceType + "\t" + driverId + "\t" + Clean(description));
            Save(lines);
        }

        /// <summary>Removes driverId from DeviceType; unknown ids are ignored.</summary>
        public void Unregister(string driverId)
        {
            Save(ReadOthers(driverId));
        }

        public bool IsRegistered(string driverId)
        {
            return ReadLines().Any(l => IsEntry(l, driverId));
        }

        private List<string> ReadLines()
        {
            return File.Exists(filePath_) ? File.ReadAllLines(filePath_).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        /// <summary>Every line except the one for driverId under DeviceType.</summary>
        private List<string> ReadOthers(string driverId)
        {
            return ReadLines().Where(l => !IsEntry(l, driverId)).ToList();
        }

        private bool IsEntry(string line, string driverId)
        {
            var parts = line.Split('\t');
            return parts.Length >= 2 && parts[0] == DeviceType && string.Equals(parts[1], driverId, StringComparison.OrdinalIgnoreCase);
        }

        private void Save(List<string> lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath_));
            File.WriteAllLines(filePath_, lines);
        }

        private static string Clean(string text)
        {
            return (text ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
