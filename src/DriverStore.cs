/*
 * Builds a table of driver packages and writes it to the log. GetDrivers first asks CfgMgr32 for
 * every device instance ID, including non-present ones, and reads each device's INF path and
 * display name. It then lists driver packages of the running system through DISM and joins each
 * package to the first device whose INF file name equals the package's published name. Run calls
 * GetDrivers, walks the DriverStore FileRepository subdirectories newest first, pairs each with
 * the first package whose INF path starts with that directory, stamps its last write time and
 * writes the rows as a table. Both static lists are only ever appended to, so records persist
 * across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Dism;

namespace ImageDiags
{
    class DriverStore
    {
        /// <summary>
        /// One record per DISM driver package, filled by GetDrivers and searched by Run.
        /// </summary>
        private static List<Device> devices = new List<Device>();

        /// <summary>
        /// Flag values passed to CM_Get_Device_ID_List(_Size); only NONE is used, which asks for
        /// every device instance ID.
        /// </summary>
        [FlagsAttribute]
        internal enum CM_GETIDLIST_FILTER : uint
        {
            /// <summary>
            /// none
            /// </summary>
            NONE = 0x00000000,
            /// <summary>
            /// Enumerator
            /// </summary>
            ENUMERATOR = 0x00000001,
            /// <summary>
            /// Service
            /// </summary>
            SERVICE = 0x00000002,
            ///<summary> 
            /// EjectRelations
            ///</summary> 
            EJECTRELATIONS = 0x00000004,
            ///<summary>
            /// RemovalRelations
            ///</summary>
            REMOVALRELATIONS = 0x00000008,
            ///<summary> 
            /// PowerRelations
            ///</summary> 
            POWERRELATIONS = 0x00000010,
            ///<summary> 
            /// BusRelations
            ///</summary> 
            BUSRELATIONS = 0x00000020,
            ///<summary> 
            /// Do not generate
            ///</summary> 
            DONOTGENERATE = 0x10000040,
            ///<summary> 
            /// TransportRelations
            ///</summary> 
            TRANSPORTRELATIONS = 0x00000080,
            ///<summary> 
            /// Present
            ///</summary> 
            PRESENT = 0x00000100,
            ///<summary> 
            /// ClassDevices
            ///</summary> 
            CLASS = 0x00000200,
            ///<summary> 
            /// Bits
            ///</summary> 
            BITS = 0x100003FF
        };

        /// <summary>
        /// PHANTOM lets CM_Locate_DevNode find devices that are not currently present, so drivers
        /// of unplugged devices still get a device name.
        /// </summary>
        internal enum CM_LOCATE_DEVNODE_FLAG : uint
        {
            CM_LOCATE_DEVNODE_NORMAL = 0x000,
            CM_LOCATE_DEVNODE_PHANTOM = 0x001,
            CM_LOCATE_DEVNODE_CANCELREMOVE = 0x002,
            CM_LOCATE_DEVNODE_NOVALIDATION = 0x004,
            CM_LOCATE_DEVNODE_BITS = 0x007
        };

        /// <summary>
        /// Type codes the property call reports through its out parameter; GetProperty ignores the
        /// code and reads every value as a UTF-16 string.
        /// </summary>
        internal enum DevPropType : uint
        {
            Empty = 0,    // nothing, ignore
            Null = 1,    // null property data
            Sbyte = 2,    // 8-bit signed int (SBYTE)
            Byte = 3,    // 8-bit unsigned int (BYTE)
            Int16 = 4,    // 16-bit signed int (SHORT)
            Uint16 = 5,    // 16-bit unsigned int (USHORT)
            Int32 = 6,    // 32-bit signed int (LONG)
            Uint32 = 7,    // 32-bit unsigned int (ULONG)
            Int64 = 8,    // 64-bit signed int (LONG64)
            Uint64 = 9,    // 64-bit unsigned int (ULONG64)
            Float = 10,   // 32-bit floating-point (FLOAT)
            Double = 11,   // 64-bit floating-point (DOUBLE)
            Decimal = 12,   // 128-bit floating-point (DECIMAL)
            Guid = 13,   // 128-bit unique identifier (GUID)
            Currency = 14,   // 64 bit signed int currency value (CURRENCY)
            Date = 15,   // date (DATE)
            FileTime = 16,   // file time (FILETIME)
            Boolean = 17,   // 8-bit boolean (DEVPROP_BOOLEAN)
            String = 18    // null-terminated string
        };

        /// <summary>
        /// Field order must stay GUID then pid, because the struct is passed by reference to native
        /// code as a property key.
        /// </summary>
        internal struct DevPropKey
        {
            public Guid fmtid;
            public uint pid;
            public DevPropKey(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k, uint pid)
            {
                fmtid = new Guid(a, b, c, d, e, f, g, h, i, j, k);
                this.pid = pid;
            }
        }

        /// <summary>
        /// FriendlyName and DeviceDesc share one property set and differ only in pid.
        /// </summary>
        internal static readonly DevPropKey DEVPKEY_Device_FriendlyName = new DevPropKey(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 14);
        internal static readonly DevPropKey DEVPKEY_Device_DeviceDesc = new DevPropKey(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 2);
        internal static readonly DevPropKey DEVPKEY_Device_DriverInfPath = new DevPropKey(0xa8b865dd, 0x2e3d, 0x4094, 0xad, 0x97, 0xe5, 0x93, 0xa7, 0x0c, 0x75, 0xd6, 5);

        /// <summary>
        /// Properties start as a single space rather than null.
        /// </summary>
        public class Device : CollectionObjectBase
        {
            public string DeviceName { get; set; } = " ";
            public string PublishedName { get; set; } = " ";
            public string InfName { get; set; } = " ";
            public string DriverClass { get; set; } = " ";
            public string Version { get; set; } = " ";
            public string LastModified { get; set; } = " ";
        }

        /// <summary>
        /// length receives the required list size in characters, counting the NUL separators and
        /// terminator.
        /// </summary>
        [DllImport("CfgMgr32.dll", EntryPoint = "CM_Get_Device_ID_List_Size", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List_Size(
            ref int length, string filter, CM_GETIDLIST_FILTER flags);

        /// <summary>
        /// bufferLength is in characters while buffer is a byte array, so callers must size the
        /// array at two bytes per character.
        /// </summary>
        [DllImport("CfgMgr32.dll", EntryPoint = "CM_Get_Device_ID_List", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_Device_ID_List(
            string filter, byte[] buffer, int bufferLength, CM_GETIDLIST_FILTER flags);

        [DllImport("CfgMgr32.dll", EntryPoint = "CM_Locate_DevNode", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Locate_DevNode(
            ref uint devInst, string deviceID, CM_LOCATE_DEVNODE_FLAG flags);

        /// <summary>
        /// bufferSize is in bytes on input and is overwritten by the call; flags is passed as zero.
        /// </summary>
        [DllImport("CfgMgr32.dll", EntryPoint = "CM_Get_DevNode_Property", CharSet = CharSet.Unicode)]
        internal static extern uint CM_Get_DevNode_Property(
            uint devInst, ref DevPropKey propertyKey,
            out DevPropType propertyType,
            IntPtr buffer, ref uint bufferSize, uint flags);

        /// <summary>
        /// Rows for the table, filled by Run; static, so rows from earlier calls stay.
        /// </summary>
        private static List<CollectionObjectBase> deviceCollection = new List<CollectionObjectBase>();

        /// <summary>
        /// Any exception from GetDrivers or the directory walk ends the walk and is written into
        /// the same text as the table.
        /// </summary>
        public static void Run()
        {
            StringWriter writer = new StringWriter();
            try
            {
                GetDrivers();

                // Each subdirectory of FileRepository holds one staged package.
                var driverDirs = Directory.EnumerateDirectories(Path.Combine(Environment.SystemDirectory, @"DriverStore\FileRepository")).ToList();
                // Newest last write time first, so the table lists recently changed packages at
                // the top.
                var orderedBy = driverDirs.OrderByDescending(x => Directory.GetLastWriteTimeUtc(x));

                foreach (var dir in orderedBy)
                {
                    try
                    {
                        // A directory with no matching record yields null, and the property access
                        // below then throws into the empty catch, skipping that directory.
                        var device = devices.Where(e => e.InfName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)).Select(e => e).FirstOrDefault();
                        if (device.DriverClass == null && device.PublishedName == null && device.DeviceName == null && device.InfName == null && device.Version == null)
                        {
                            continue;
                        }
                        // This shortens the shared record's InfName to a file name, so the same
                        // record cannot match a later directory.
                        device.InfName = Path.GetFileName(device.InfName);
                        // Formatted with the current culture.
                        device.LastModified = Directory.GetLastWriteTimeUtc(dir).ToString();
                        deviceCollection.Add(device);
                    }
                    catch (Exception) { }
                }
                // The string array fixes which Device properties become columns and in what order.
                Util.WriteListToTable(writer, deviceCollection, new string[] { "PublishedName", "InfName", "LastModified", "Version", "DeviceName", "DriverClass" });
            }
            catch (Exception ex) { writer.WriteLine(ex.Message); }
            // Written even if enumeration failed, so the log then gets whatever partial table the
            // writer holds, and the error.
            Log.Write(writer.ToString());
        }

        /// <summary>
        /// Device lookups and the DISM listing fail independently: errors in the first leave
        /// nodeDevices partly filled, and packages are then added without device names.
        /// </summary>
        private static void GetDrivers()
        {
            var nodeDevices = new List<Device>();
            try
            {

                int len = 0;
                // Zero is CR_SUCCESS; on any other code the device list stays empty.
                if (CM_Get_Device_ID_List_Size(ref len, null, CM_GETIDLIST_FILTER.NONE) == 0)  //CR_Success
                {

                    // Two bytes per character plus one spare character, e.g. len 1000 gives 2002
                    // bytes.
                    byte[] buffer = new byte[len * 2 + 2];
                    if (CM_Get_Device_ID_List(null, buffer, len, CM_GETIDLIST_FILTER.NONE) == 0)
                    {
                        // The list is NUL-separated with a NUL terminator; dropping empty entries
                        // removes the trailing and spare ones, so A\0B\0\0 yields A and B.
                        string[] ids = Encoding.Unicode.GetString(buffer).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string id in ids)
                        {
                            uint devInst = 0;
                            if (CM_Locate_DevNode(ref devInst, id, CM_LOCATE_DEVNODE_FLAG.CM_LOCATE_DEVNODE_PHANTOM) == 0)
                            {
                                try
                                {
                                    Device device = new Device();
                                    device.InfName = GetProperty(devInst, DEVPKEY_Device_DriverInfPath);
                                    // GetProperty returns null when a value is absent, too large
                                    // or unreadable, so the description is used when there is no
                                    // friendly name.
                                    device.DeviceName = GetProperty(devInst, DEVPKEY_Device_FriendlyName) ?? GetProperty(devInst, DEVPKEY_Device_DeviceDesc);
                                    nodeDevices.Add(device);
                                }
                                catch (Exception) { }

                            }
                        }
                    }
                }
            }
            catch (Exception) { }


            // Initialize must precede opening a session; Shutdown in finally pairs with it even
            // when enumeration throws.
            Microsoft.Dism.DismApi.Initialize(DismLogLevel.LogErrors);
            try
            {
                using (Microsoft.Dism.DismSession session = Microsoft.Dism.DismApi.OpenOnlineSession())
                {
                    // The false argument tells DISM not to include every driver, leaving out inbox
                    // drivers.
                    foreach (Microsoft.Dism.DismDriverPackage driver in Microsoft.Dism.DismApi.GetDrivers(session, false))
                    {
                        var className = driver.ClassDescription;
                        var inf = driver.OriginalFileName;
                        var driverOem = driver.PublishedName;
                        var version = driver.Version.ToString();
                        // The devnode INF path is reduced to its file name, e.g. oem12.inf, to
                        // compare with the published name; with several devices on one package
                        // only the first's name is kept.
                        var mydevice = nodeDevices.Where(e => string.Equals(Path.GetFileName(e.InfName), driverOem, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        Device driverDevice = new Device();

                        driverDevice.DriverClass = className;
                        driverDevice.PublishedName = driverOem;
                        driverDevice.Version = version;
                        // An empty string when no device uses the package.
                        driverDevice.DeviceName = mydevice?.DeviceName ?? "";
                        driverDevice.InfName = inf;
                        // The check reads driverDevice.DeviceName, which is set even when no
                        // device uses the package.
                        if (className == null && driverOem == null && driverDevice.DeviceName == null && inf == null && version == null)
                        {
                            continue;
                        }

                        devices.Add(driverDevice);
                    }
                }

            }
            catch (Exception) { }
            finally
            {
                Microsoft.Dism.DismApi.Shutdown();
            }
        }

        /// <summary>
        /// Reads one device property into a fixed 2048-byte native buffer; a value that does not
        /// fit makes the call fail, and null is returned.
        /// </summary>
        private static string GetProperty(uint devInst, DevPropKey pKey)
        {
            IntPtr buffer = Marshal.AllocHGlobal(2048);
            uint bufferSize = 2048;
            try
            {

                DevPropType propertyType;
                if (CM_Get_DevNode_Property(devInst, ref pKey, out propertyType, buffer, ref bufferSize, 0) == 0)
                {
                    // The value is read as a NUL-terminated UTF-16 string whatever its reported
                    // type.
                    if (bufferSize != 0)
                        return Marshal.PtrToStringUni(buffer);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // Freed on every path, including the early return above.
                Marshal.FreeHGlobal(buffer);
            }
            return null;
        }
    }
}
