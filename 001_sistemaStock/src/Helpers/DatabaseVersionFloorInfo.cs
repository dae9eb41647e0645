using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Immutable value that pairs a required version with a device name and an optional update
    /// time.
    /// </summary>
    public readonly record struct DatabaseVersionFloorInfo
        (Version RequiredVersion, string DeviceName, DateTime? UpdatedAt);
}
