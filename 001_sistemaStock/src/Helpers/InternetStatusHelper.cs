/*
 * Asks a COM object, created from a fixed CLSID, whether the machine is online, and returns null
 * whenever no answer can be obtained.
 */
using System;
using System.Runtime.InteropServices;

namespace sistemaStock.Helpers
{
    internal static class InternetStatusHelper
    {
        public static bool? IsConnected()
        {
            dynamic? instance = null;
            try
            {
                var type = Type.GetTypeFromCLSID(
                    new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
                if (type == null)
                    return null;

                instance = Activator.CreateInstance(type);
                // Null means unknown (class missing, creation or late-bound property read failed),
                // so callers must handle it apart from false.
                return instance != null ? (bool)instance.IsConnectedToInternet : null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every path, releasing the COM object without waiting for the finalizer.
                if (instance != null && Marshal.IsComObject(instance))
                    Marshal.FinalReleaseComObject(instance);
            }
        }
    }
}
