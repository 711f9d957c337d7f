using System;
using System.Collections.Generic;
using System.Management;

namespace ImageDiags
{
    /// <summary>
    /// Calls the BIOS's private WMI interface: a command (1 reads) of a command type, with an
    /// input buffer and an output buffer whose sizes the command type fixes.
    /// </summary>
    public class PrivateWMI
    {
        private const string BIOS_NAMESPACE = @"root\wmi";
        private const string BIOS_INTERFACE_CLASS = "PrivateBiosInterface";
        private const string BIOS_INTERFACE_METHOD = "Execute";

        /// <summary>
        /// Returned when the machine has no instance of the BIOS interface.
        /// </summary>
        private const uint INTERFACE_NOT_FOUND = 0xFFFFFFFF;

        /// <summary>
        /// The fan error logs, command type 0x90B.
        /// </summary>
        public static uint FanErrorCommandType = 0x90B;

        public static int FanErrorIndex = 0;

        /// <summary>
        /// Buffer sizes of the read command types, indexed as FanErrorIndex.
        /// </summary>
        public static PvtCmdType[] PvtReadTypes = { new PvtCmdType("Fan Error Logs", 4, 1024) };

        private static readonly IDictionary<uint, string> errorCodes = new Dictionary<uint, string>
        {
            { 0, "Success" },
            { INTERFACE_NOT_FOUND, "The BIOS WMI interface was not found" },
        };

        /// <summary>
        /// Runs the command and copies the returned data into outData. Returns 0 on success.
        /// </summary>
        public uint ExecuteMethod(uint command, uint commandType, byte[] inData, ref byte[] outData, out string result)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(BIOS_NAMESPACE, "SELECT * FROM " + BIOS_INTERFACE_CLASS))
            {
                foreach (ManagementObject biosInterface in searcher.Get())
                {
                    object[] args = { command, commandType, inData, null };
                    uint code = Convert.ToUInt32(biosInterface.InvokeMethod(BIOS_INTERFACE_METHOD, args));
                    byte[] data = args[3] as byte[];
                    if (code == 0 && data != null)
                        Array.Copy(data, outData, Math.Min(data.Length, outData.Length));
                    result = GetErrorCode(code);
                    return code;
                }
            }
            result = GetErrorCode(INTERFACE_NOT_FOUND);
            return INTERFACE_NOT_FOUND;
        }

        public static string GetErrorCode(uint code)
        {
            string message;
            return errorCodes.TryGetValue(code, out message) ? message : string.Format("BIOS error 0x{0:X}", code);
        }
    }
}
