/*
 * Reconnects a user's stored network drive mappings. Given a user token and a loaded profile, it
 * opens the "Network" key under the profile's registry hive and wraps the raw handle as a managed
 * RegistryKey. It then maps each subkey name as a drive letter to that subkey's RemotePath value.
 * Errors for a single drive, and errors during enumeration, are swallowed, and both native handles
 * are then closed. The method returns false only when the token is zero.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using CSWindowsServiceRecoveryProperty;
using DalvoniaService;

namespace SessionInfo.Classes
{
    internal class MappedDrives
    {
        /// <summary>
        /// Uses reflection to call the non-public constructors of SafeRegistryHandle and
        /// RegistryKey, so that a native key handle can be read with the managed registry API. When
        /// ownsHandle is false, disposing the result does not close the native handle, so the
        /// caller must close it.
        /// </summary>
        private Microsoft.Win32.RegistryKey _pointerToRegistryKey(IntPtr hKey, Boolean writable, Boolean ownsHandle)
        {
            // Create a SafeHandles.SafeRegistryHandle from the passed IntPtr, using reflection to get non-public class and constructor.
            // Get constructor info from type.
            // The constructor is internal, need to specify flags.
            var SafeRegistryHandleConstructor = typeof(Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid).Assembly.GetType("Microsoft.Win32.SafeHandles.SafeRegistryHandle").GetConstructor(
               BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Boolean) }, null);
            // Invoke constructor to create SafeRegistryHandle instance.
            var safeRegistryHandleInstance = SafeRegistryHandleConstructor.Invoke(new object[] { hKey, ownsHandle });
            // Get constructor info from registry key type.
            // The constructor is internal, need to specify flags.
            var registryKeyConstructor = typeof(Microsoft.Win32.RegistryKey).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Microsoft.Win32.SafeHandles.SafeRegistryHandle), typeof(Boolean) }, null);
            // Invoke constructor to create RegistryKey instance.
            var registryKeyInstance = (Microsoft.Win32.RegistryKey)registryKeyConstructor.Invoke(new object[] { safeRegistryHandleInstance, writable });
            // Return initialized RegistryKey instance.
            return registryKeyInstance;
        }

        public bool ConnectAllMappedDrives(IntPtr userToken, CommonWin32.PROFILEINFO profileInfo)
        {

            if (userToken == IntPtr.Zero)
            {
                return false;
            }

            var regOpenKey = IntPtr.Zero;

            // Mapping goes ahead only when this call returns 0 and yields a non-zero handle;
            // otherwise the method returns true without mapping anything.
            var success = CommonWin32.RegOpenCurrentUser(0x20019, ref regOpenKey);

            if (success == 0 && regOpenKey != IntPtr.Zero)
            {
                const string subKeyName = "Network";
                int hNetworkKey;
                CommonWin32.RegOpenKeyEx(profileInfo.hProfile, subKeyName, 0, 0x20019, out hNetworkKey);
                // Passes ownsHandle as false, so the handle stays with this method, which closes
                // it itself after enumeration.
                var tempRegistryKey = _pointerToRegistryKey((IntPtr)hNetworkKey, false, false);

                try
                {

                    foreach (var keyName in tempRegistryKey.GetSubKeyNames())
                    {
                        var tempKey = tempRegistryKey.OpenSubKey(keyName);

                        if (tempKey != null)
                        {
                            // A subkey named "Z", for example, becomes the local device "Z:".
                            var destinationPath = string.Format(@"{0}:", keyName);
                            var remotePath = (string)tempKey.GetValue("RemotePath");
                            try
                            {
                                NetworkDrive drive = new NetworkDrive();
                                // Empty strings are passed for the user name and password.
                                int i = drive.MapNetworkDrive(remotePath, destinationPath, "", "");
                            }
                            catch (Exception)
                            {
                            }
                            tempKey.Close();
                        }
                    }
                }

                catch (Exception)
                {
                }

                CommonWin32.RegCloseKey((IntPtr)hNetworkKey);
                CommonWin32.RegCloseKey(regOpenKey);


                // Both success paths return true, so the result does not show whether any drive
                // was mapped.
                return true;
            }
            return true;
        }
    }
}
