using System;
using System.Linq;
using System.Runtime.InteropServices;   // For access to DLLs 
using System.Windows.Forms;             // For access to Message class

namespace SelsaVan
{
    /// <summary>
    /// Wraps the SetupAPI and user32 calls used for three jobs: listing present interfaces of one
    /// interface class, recognising a device path in WM_DEVICECHANGE messages, and registering or
    /// unregistering a window for those messages.
    /// </summary>
    internal sealed class DeviceManagement
    {
        //------------------------------------------------
        // Constants
        //------------------------------------------------

        // Windows messages:
        /// <summary>
        /// Device change notification message.
        /// </summary>
        internal const int WM_DEVICECHANGE = 0x0219;

        // Device types:
        /// <summary>
        /// A device interface, such as a port for a physical device.
        /// </summary>
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// A handle to a device.
        /// </summary>
        internal const int DBT_DEVTYP_HANDLE = 6;

        // Arrival/Removal event values:
        /// <summary>
        /// Device arrival event.
        /// </summary>
        internal const int DBT_DEVICEARRIVAL = 0x8000;
        /// <summary>
        /// Device removal event.
        /// </summary>
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

        // Registering notifications:
        /// <summary>
        /// Registers to receive notifications in the form where RegisterDeviceNotification is called.
        /// </summary>
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        /// <summary>
        /// Registers to receive notifications in a non-form class where RegisterDeviceNotification is called.
        /// </summary>
        internal const int DEVICE_NOTIFY_SERVICE_HANDLE = 1;

        // SetupDiGetClassDevsA flags
        /// <summary>
        /// Return info about devices present in the system.
        /// </summary>
        internal const int DIGCF_PRESENT = 2;
        /// <summary>
        /// SetupDiGetClassDevs returns a device information set containing all devices of a specified class.
        /// </summary>
        internal const int DIGCF_DEVICEINTERFACE = 16;

        // RegisterDeviceNotification flags:
        /// <summary>
        /// Notifies the recipient of device events affecting all device elements.
        /// </summary>
        internal const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4;


        // ----------------------------------------------------
        // DLL functions:
        // ----------------------------------------------------

        // Declaration for RegisterDeviceNotification for a form:
        /// <summary>
        /// Takes a handle to a form (or other class) and asks for notifications of USB events.
        /// The notifications arrive when the form receives a WM_DEVICECHANGE message. 
        /// Returns a handle to be used to stop receiving notifications.
        /// </summary>
        [DllImportAttribute("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, Int32 Flags);

        // Declaration for SetupDiCreateDeviceInfoList:
        /// <summary>
        /// Creates a new, empty device information set that is associated with the specified device setup class or interface class.
        /// </summary>
        /// <param name="ClassGuid"></param>
        /// <param name="hwndParent"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiCreateDeviceInfoList(ref System.Guid ClassGuid, Int32 hwndParent);

        // Declaration for SetupDiDestroyDeviceInfoList:
        /// <summary>
        /// Closes the Device Information Set and releases all associated memory.
        /// </summary>
        /// <param name="DeviceInfoSet"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Int32 SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        // Declaration with ref SP_DEVICE_INTERFACE_DATA and ref Guid:
        /// <summary>
        /// Enables a client to obtain information about the devices that are defined in a device information set
        /// by passing a known GUID to the system to check if any devices in the set match the GUID.
        /// </summary>
        /// <param name="DeviceInfoSet"></param>
        /// <param name="DeviceInfoData"></param>
        /// <param name="InterfaceClassGuid"></param>
        /// <param name="MemberIndex"></param>
        /// <param name="DeviceInterfaceData"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces
           (IntPtr DeviceInfoSet,
            IntPtr DeviceInfoData,
            ref System.Guid InterfaceClassGuid,
            Int32 MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);



        // Declaration for SetupDiGetClassDevs:
        /// <summary>
        /// Returns device info structure pointer.
        /// </summary>
        /// <param name="ClassGuid"></param>
        /// <param name="Enumerator"></param>
        /// <param name="hwndParent"></param>
        /// <param name="Flags"></param>
        /// <returns></returns>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref System.Guid ClassGuid, IntPtr Enumerator, IntPtr hwndParent, Int32 Flags);



        // Declaration for SetupDiGetDeviceInterfaceDetail:
        /// <summary>
        /// Returns an SP_DEVICE_INTERFACE_DETAIL_DATA structure containing information about a device interface.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail
           (IntPtr DeviceInfoSet,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData,
            Int32 DeviceInterfaceDetailDataSize,
            ref Int32 RequiredSize,
            IntPtr DeviceInfoData);

        // Declaration for UnregisterDeviceNotification:
        /// <summary>
        /// Removes the specified device notification from those in the system that are enabled to receive usb device change notifications.
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern Boolean UnregisterDeviceNotification(IntPtr Handle);


        // ----------------------------------------------------
        // Structures:
        // ----------------------------------------------------

        /// <summary>
        /// Broadcast characteristics interface.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            /// <summary>
            /// Native header fields. dbcc_name starts after 4 + 4 + 4 + 16 = 28 bytes.
            /// </summary>
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            /// <summary>
            /// The class GUID is taken as 16 raw bytes rather than a Guid; DeviceNameMatch reads
            /// only dbcc_name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
            internal Byte[] dbcc_classguid;
            /// <summary>
            /// Reads 255 characters, so a name can use at most 255. With CharSet.Auto each
            /// character is two bytes on Windows NT platforms.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
            internal char[] dbcc_name;
        }


        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            /// <summary>
            /// Filter passed to RegisterDeviceNotification. Marshal.SizeOf gives 4 + 4 + 4 + 16 + 2
            /// = 30, padded to 32 by 4-byte alignment. DeviceNameMatch subtracts the same 32.
            /// </summary>
            internal Int32 dbcc_size;
            internal Int32 dbcc_devicetype;
            internal Int32 dbcc_reserved;
            internal Guid dbcc_classguid;
            /// <summary>
            /// A single short stands in for an empty one-character name, so the filter carries no
            /// path and the class GUID alone selects notifications.
            /// </summary>
            internal short dbcc_name;
        }

        /// <summary>
        /// Broadcast header that holds next type trailing structure 
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            /// <summary>
            /// Common header of every broadcast type. dbch_devicetype tells which larger structure
            /// the pointer really holds, and dbch_size gives its full length in bytes.
            /// </summary>
            internal Int32 dbch_size;
            internal Int32 dbch_devicetype;
            internal Int32 dbch_reserved;
        }

        /// <summary>
        /// Struct SP_DEVICE_INTERFACE_DATA 
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            /// <summary>
            /// cbSize must be set to Marshal.SizeOf before each enumeration call. That is 28 bytes
            /// in a 32-bit process and 32 in a 64-bit one, because the IntPtr forces 8-byte
            /// alignment.
            /// </summary>
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }


        /// <summary>
        /// Define the structure for SetupDiGetDeviceInterfaceDetail.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;
            internal string DevicePath;
        }


        /// <summary>
        /// Define the structure for SetupDiGetDeviceInterfaceDetail.
        /// </summary>
        internal struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal Guid ClassGuid;
            internal Int32 DevInst;
            internal Int32 Reserved;
        }

        // ***
        // API function: DeviceNameMatch
        //
        // Purpose: Determine if LParam from WM_DEVICECHANGE 
        // message contains 
        // the name of a device of interest.
        //
        // Accepts:
        //  m =                     The message.
        //  mydevicePathName =      The device pathname.
        //
        // Returns:
        //  True if the message contains 
        //  the path and handle refers to an object such as a file.
        //
        // This routine serves as an example fo processing structures.
        // ***
        /// <summary>
        /// Determines if a message indicates arrival or removal of a device of interest.
        /// </summary>
        /// <param name="m"></param>
        /// <param name="mydevicePathName"></param>
        /// <returns></returns>
        internal Boolean DeviceNameMatch(Message m, String mydevicePathName)
        {
            // Precondition: m.LParam must point to a DEV_BROADCAST_HDR, as it does for
            // DBT_DEVICEARRIVAL and DBT_DEVICEREMOVECOMPLETE, so check m.WParam before calling.
            // Any device type other than DBT_DEVTYP_DEVICEINTERFACE, such as DBT_DEVTYP_HANDLE,
            // returns false.
            try
            {
                DEV_BROADCAST_DEVICEINTERFACE_1 devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE_1();
                DEV_BROADCAST_HDR devBroadcastHeader = new DEV_BROADCAST_HDR();

                // The m.LParam parameter is the address of a DEV_BROADCAST_HDR structure
                // containing information about the device. 
                // Use the Marshall.PtrToStructure routine to copy the management information from the unmanaged memory pointer
                // to the managed DEV_BROADCAST_HDR structure.
                Marshal.PtrToStructure(m.LParam, devBroadcastHeader);

                // The dbcc_name parameter of devBroadcastDeviceInterface contains the device name. 
                // Compare it with the PathName name of the myDeviceDetailData structure previously retrieved by SetupDiGetDeviceInterfaceDetail.
                if (devBroadcastHeader.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    /* Set the size of the structure devBroadcastDeviceInterface, subtract the size of the member "name", since it's a C++ construct,
                    * we do not need to include that in the size of the structure
                    */
                    int size = ((devBroadcastHeader.dbch_size - 32) / 2);

                    // The dbcc_name parameter of devBroadcastDeviceInterface contains the device name. 
                    // Compare it with the PathName name of the myDeviceDetailData structure
                    // previously retrieved by SetupDiGetDeviceInterfaceDetail.
                    devBroadcastDeviceInterface.dbcc_name = new char[size + 1];

                    // Now we've got the size, Re: Marshall the data over into something we can actually use...
                    Marshal.PtrToStructure(m.LParam, devBroadcastDeviceInterface);

                    // size is the name length in two-byte characters after a 32-byte fixed part:
                    // dbch_size 100 gives (100 - 32) / 2 = 34. If size is negative or larger than
                    // dbcc_name after marshaling, the string constructor throws and the exception
                    // propagates.
                    String tmpDevicePathName = new string(devBroadcastDeviceInterface.dbcc_name, 0, size);

                    // Compared ignoring case, so paths that differ only in letter case still
                    // match.
                    return (String.Compare(tmpDevicePathName, mydevicePathName, true) == 0);
                }
            }
            catch (Exception ex)
            {
                // A bare throw keeps the original stack trace; errors are never turned into a
                // false result.
                throw;
            }

            // Reached only for broadcast types other than a device interface.
            return false;
        }

        // ***
        // API function
        //
        // Purpose:   Retrieves the device pathname 
        // of an interface GUID.
        //
        // Accepts:
        //  myGuid =            Interface GUID. 
        //  DevicePathName =    Device pathname.
        //
        // Returns:
        //  True if at least one device was found.
        //
        // Note:      Uses P/Invoke, SetupDix API functions.
        //
        // This routine serves as an example of the use of SetupDix
        // functions and structures.
        // ***
        /// <summary>
        /// Gets the device pathname of an interface GUID.
        /// Uses P/Invoke, SetupDix API functions.
        /// </summary>
        /// <param name="myGuid"></param>
        /// <param name="devicePathName"></param>
        /// <returns></returns>
        internal Boolean FindDeviceFromGuid(System.Guid myGuid, ref String[] devicePathName)
        {
            // Stores the path of each present interface of class myGuid in devicePathName[0], [1]
            // and so on. The caller must pass an array with at least one slot per device, or the
            // next store throws IndexOutOfRangeException. Slots past the last device keep their
            // old values. Returns true if at least one path was stored.
            Int32 bufferSize = 0;
            IntPtr detailDataBuffer = IntPtr.Zero;
            IntPtr deviceInfoSet = IntPtr.Zero;
            bool lastDevice = false;
            int memberIndex = 0;
            SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();

            try
            {
                // Retrieves a device information set for the specified GUID. 
                // The information set is used to get information about all devices that have this GUID in this class.
                deviceInfoSet = SetupDiGetClassDevs
                   (ref myGuid, // ClassGuid
                   IntPtr.Zero, // Enumerator
                   IntPtr.Zero, // HwndParent
                   DIGCF_PRESENT | DIGCF_DEVICEINTERFACE); // Filter device.
                // rtn stays false when the class has no present interface, and the array is then
                // left untouched.
                bool rtn = false;
                // Each pass calls SetupDiGetDeviceInterfaceDetail twice. The first call, with a
                // null buffer, is expected to fail and only reports the required size in
                // bufferSize; the second fills a buffer of that size. The cbSize written into the
                // buffer is the native fixed part, not the buffer length: 6 in a 32-bit Unicode
                // process (4 + 2) and 8 in a 64-bit one. DevicePath starts 4 bytes in on both.
                memberIndex = 0;
                // Begin with 0 and increment until no more devices are found (lastdevice = true).
                do
                {
                    // Get information about the device interface on each iteration.
                    deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

                    // Retrieves all GUIDs in the device information set:
                    if ((SetupDiEnumDeviceInterfaces(deviceInfoSet,  // DeviceInfoSet
                                                   IntPtr.Zero,    // DeviceInfoData
                                                   ref myGuid,     // ClassGuid
                                                   memberIndex,    // MemberIndex
                                                   ref deviceInterfaceData) == false)) //ref deviceInterfaceData
                    {
                        // In a do-while, continue jumps to the loop condition, which lastDevice
                        // now ends. This is the loop's only normal exit.
                        lastDevice = true;
                        continue;
                    }

                    // Query the device to determine the buffer size:
                    SetupDiGetDeviceInterfaceDetail
                       (deviceInfoSet,               // DeviceInfoSet
                       ref deviceInterfaceData,      // DeviceInterfaceData
                       IntPtr.Zero,                  // DeviceInterfaceDetailData
                       0,                            // DeviceInterfaceDetailDataSize
                       ref bufferSize,               // RequiredSize calculated by method.
                       IntPtr.Zero);                 // DeviceInfoData


                    // Get a buffer to hold the device info data (DevicePath) in the next call to SetupDiGetDeviceInterfaceDetail.
                    detailDataBuffer = Marshal.AllocHGlobal(bufferSize);

                    // Set cbSize of the detail structure according to the platform's pointer size.
                    Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                    // Get the pathname from the device interface detail buffer. 
                    // The buffer is an SP_DEVICE_INTERFACE_DETAIL_DATA structure.
                    // Retrieve the information from the SP_DEVICE_INTERFACE_DETAIL_DATA.
                    SetupDiGetDeviceInterfaceDetail
                       (deviceInfoSet,              // DeviceInfoSet
                       ref deviceInterfaceData,     // DeviceInterfaceData
                       detailDataBuffer,                 // DeviceInterfaceDetailData
                       bufferSize,                  // DeviceInterfaceDetailDataSize
                       ref bufferSize,              // RequiredSize (calculated in the method)
                       IntPtr.Zero);                // DeviceInfoData


                    // Skip over cbsize (4 bytes) to get the address of the devicePathName.
                    IntPtr pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);

                    // Get the String containing the devicePathName.
                    devicePathName[memberIndex] = Marshal.PtrToStringAuto(pDevicePathName);

                    // Freed and zeroed inside the loop, so the finally block frees only a buffer
                    // left behind by an exception and never frees one twice.
                    Marshal.FreeHGlobal(detailDataBuffer);
                    detailDataBuffer = IntPtr.Zero;

                    rtn = true;
                    // This "per-device" index is incremented until SetupAPI indicates no more matches are found.
                    memberIndex += 1;
                } while (!(lastDevice == true));
                return rtn;
            } // End Try
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // Clean up the unmanaged pointer.
                if (detailDataBuffer != IntPtr.Zero)
                {
                    // Free the memory allocated previously by AllocHGlobal.
                    Marshal.FreeHGlobal(detailDataBuffer);
                }

                // The device information set is created and released within this call, on every
                // exit path.
                if (deviceInfoSet != IntPtr.Zero)
                {
                    // Clean up the device information set handle. 
                    SetupDiDestroyDeviceInfoList(deviceInfoSet);
                }
            }
        } // End FindDeviceFromGuid

        // ***
        // Public helper method
        //
        // Purpose: Registers an application 
        // to receive notifications when USB devices are attached or removed.
        //
        // Accepts:
        //  devicePathName =                The path name of the device. 
        //  formHandle =                    The handle of the form.
        //  classGuid =                     The device's GUID.
        //  deviceNotificationHandle =      Device removal notification handle.
        //
        // Returns:
        //  True on success.
        //
        // Note:  Uses P/Invoke, RegisterDeviceNotification API function.
        // ***
        /// <summary>
        /// Registers an application to receive notifications when a device arrives or is removed.
        /// Note:  Uses P/Invoke, RegisterDeviceNotification API function.
        /// </summary>
        /// <param name="devicePathName">Device path name.</param>
        /// <param name="formHandle">Form handle.</param>
        /// <param name="classGuid">Class GUID of the device.</param>
        /// <param name="deviceNotificationHandle">Device removal notification handle.</param>
        /// <returns>True on success.</returns>
        internal Boolean RegisterForDeviceNotifications
           (String devicePathName,
            IntPtr formHandle,
            Guid classGuid,
            ref IntPtr deviceNotificationHandle)
        {
            // Asks for WM_DEVICECHANGE messages on formHandle for interfaces of classGuid. The
            // handle returned in deviceNotificationHandle belongs to the caller and must be passed
            // to StopReceivingDeviceNotifications to end them.
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer = IntPtr.Zero;
            Int32 size = 0;

            try
            {
                // Set the parameters in devBroadcastDeviceInterface:
                size = Marshal.SizeOf(devBroadcastDeviceInterface);
                devBroadcastDeviceInterface.dbcc_size = size;
                // This type, together with dbcc_classguid, makes the registration filter by
                // interface class.
                devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
                devBroadcastDeviceInterface.dbcc_reserved = 0;
                devBroadcastDeviceInterface.dbcc_classguid = classGuid;

                // Allocate memory for the notification structure:
                devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);

                // Copy the DEV_BROADCAST_DEVICEINTERFACE structure to the buffer. 
                Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

                // Register for notifications:
                deviceNotificationHandle = RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);

                // Copy the buffer back into the managed structure.
                Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);


                // A zero handle means the registration failed.
                if (deviceNotificationHandle == IntPtr.Zero)
                {
                    // SetLastError is set on the import, so Marshal.GetLastWin32Error gives the
                    // cause right after this false result.
                    return false;
                }
                // Returns true on success.
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                // The filter buffer is freed on every exit, after RegisterDeviceNotification and
                // the copy back have used it.
                if (devBroadcastDeviceInterfaceBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
                } // End If
            } // End Try
        } // End RegisterForDeviceNotifications


        /// <summary>
        /// Stops the application from receiving USB notifications.
        /// </summary>
        /// <param name="deviceNotificationHandle"></param>
        internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            try
            {
                // Takes a handle returned by RegisterForDeviceNotifications; after this call the
                // window gets no more messages for that registration.
                UnregisterDeviceNotification(deviceNotificationHandle);
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
