using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ASCOM.DeviceInterface;
using ASCOM.TMount;

namespace MountClient
{
    /// <summary>
    /// Drives the TMount ASCOM driver the way a client program does: it creates a Mount and uses
    /// its public members, one per line of standard input, for example "Connected true",
    /// "SlewToCoordinates 5.5 20", "RightAscension", "TrackingRate driveLunar",
    /// "AxisRates axisPrimary", "RegisterASCOM" or "SetupDialog". Each line prints one line: the
    /// value read or returned, "ok" after a set or a void call, or "ExceptionType: message".
    /// </summary>
    internal static class Program
    {
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

        [STAThread]
        private static int Main()
        {
            var mount = new Mount();
            try
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].StartsWith("#"))
                    {
                        continue;
                    }
                    Console.WriteLine(Run(mount, words[0], words.Skip(1).ToArray()));
                }
            }
            finally
            {
                mount.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// A property is read, or set when a value follows (the rest of the line is the value).
        /// A method gets the words as its arguments; a Type parameter, as in RegisterASCOM(Type),
        /// takes no word and gets typeof(Mount).
        /// </summary>
        private static string Run(Mount mount, string name, string[] args)
        {
            try
            {
                var property = typeof(Mount).GetProperty(name, Members);
                if (property != null)
                {
                    if (args.Length == 0)
                    {
                        return Show(property.GetValue(mount, null));
                    }
                    property.SetValue(mount, Parse(string.Join(" ", args), property.PropertyType), null);
                    return "ok";
                }
                var method = typeof(Mount).GetMethods(Members).FirstOrDefault(m =>
                    string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    m.GetParameters().Count(p => p.ParameterType != typeof(Type)) == args.Length);
                if (method == null)
                {
                    throw new MissingMemberException("Mount has no property " + name + " and no method " + name + " taking " + args.Length + " argument(s)");
                }
                int next = 0;
                var values = method.GetParameters()
                    .Select(p => p.ParameterType == typeof(Type) ? typeof(Mount) : Parse(args[next++], p.ParameterType))
                    .ToArray();
                var result = method.Invoke(method.IsStatic ? null : mount, values);
                return method.ReturnType == typeof(void) ? "ok" : Show(result);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                return ex.GetType().Name + ": " + ex.Message;
            }
        }

        private static object Parse(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(DateTime))
            {
                // Times without a zone are taken as UTC, as UTCDate expects.
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Show(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is IRate rate)
            {
                return Show(rate.Minimum) + ".." + Show(rate.Maximum);
            }
            if (value is DateTime time)
            {
                return time.ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is IEnumerable items && !(value is string))
            {
                var shown = items.Cast<object>().Select(Show).ToArray();
                return shown.Length == 0 ? "(none)" : string.Join(", ", shown);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
