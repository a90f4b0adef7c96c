// Stand-in for the ASCOM platform written for this project. It declares only the exceptions
// that ASCOM.TMount's Mount throws.
using System;

namespace ASCOM
{
    /// <summary>Base of every driver error.</summary>
    public class DriverException : Exception
    {
        public DriverException() : base("Driver error") { }
        public DriverException(string message) : base(message) { }
        public DriverException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The device is not connected; the message names the member that needed it.</summary>
    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message) { }
    }

    /// <summary>A value passed to the driver is out of range or otherwise invalid.</summary>
    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string message) : base(message) { }
    }

    /// <summary>A value was read before it had been set.</summary>
    public class ValueNotSetException : DriverException
    {
        public ValueNotSetException(string message) : base(message) { }
    }

    /// <summary>The operation is not allowed while the mount is parked.</summary>
    public class ParkedException : DriverException
    {
        public ParkedException(string message) : base(message) { }
    }

    /// <summary>
    /// The operation is not valid in the device's current state. Distinct from
    /// System.InvalidOperationException; code in namespace ASCOM.* binds to this one.
    /// </summary>
    public class InvalidOperationException : DriverException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    /// <summary>An Action name the driver does not know. The caller passes the full message.</summary>
    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message) { }
    }

    /// <summary>A method the driver does not implement; the argument is the method's name.</summary>
    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method)
            : base("Method " + method + " is not implemented in this driver.") { }
    }

    /// <summary>A property accessor the driver does not implement.</summary>
    public class PropertyNotImplementedException : DriverException
    {
        public PropertyNotImplementedException(string property, bool accessorSet)
            : base("Property " + (accessorSet ? "write " : "read ") + property + " is not implemented in this driver.") { }
    }
}
