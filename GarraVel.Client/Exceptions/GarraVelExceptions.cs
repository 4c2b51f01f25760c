namespace GarraVel.Client.Exceptions;

/// <summary>
/// Exception wenn Gerät nicht registriert ist
/// </summary>
public class DeviceNotRegisteredException : Exception
{
    /// <summary>
    /// Kept as its own type so callers can tell an unregistered device from a blocked one by catch
    /// clause alone.
    /// </summary>
    public DeviceNotRegisteredException() : base() { }
    public DeviceNotRegisteredException(string message) : base(message) { }
    public DeviceNotRegisteredException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Exception wenn Gerät gesperrt/blockiert ist
/// </summary>
public class DeviceBlockedException : Exception
{
    public DeviceBlockedException() : base() { }
    public DeviceBlockedException(string message) : base(message) { }
    public DeviceBlockedException(string message, Exception innerException) : base(message, innerException) { }
}
