/*
 * Reads the raw SMBIOS table from the WMI class MSSmBios_RawSMBiosTables and logs it as a hex
 * dump. Run asks for the table size, allocates a buffer of that size, then queries WMI again for
 * the bytes. It prints them 16 to a row with a hex offset and a text column. Both query helpers
 * catch their own exceptions and report a size of zero, so a failed query logs only the size line.
 */
using System;
using System.IO;
using System.Management;

namespace ImageDiags
{
    public class SMBIOS : ToolBase
    {
        public SMBIOS()
            : base("SMBIOS", "SMBIOS Table")
        {
            enabled = true;
            description = "Interprets the contents of the WMI provider MSSmBios_RawSMBiosTables";
        }

        public override void Run( )
        {
            int iSMBIOSSize = 0;
            StringWriter msg = new StringWriter();
            try
            {
                iSMBIOSSize = GetSMBIOSSize();
                msg.WriteLine("SMBIOS Table Size = {0:X4}h", iSMBIOSSize);
                if (iSMBIOSSize > 0)
                {
                    byte[] arrSMBIOSData = new byte[iSMBIOSSize];
                    int iSMBiosSizeRead = 0;

                    // The call may replace arrSMBIOSData with the array WMI returns, and the loop
                    // below walks whichever array is left in place.
                    GetSMBIOSTable( ref iSMBiosSizeRead, ref arrSMBIOSData);

                    if (iSMBiosSizeRead > 0)
                    {
                        int offset = 0;
                        int i = 0;
                        char[] chars = new char[16];
                        foreach (byte data in arrSMBIOSData)
                        {
                            // Each row starts with its hex offset, so the second row shows 0010.
                            if (i==0) msg.Write(" {0:X4} ", offset);
                            msg.Write("{0:X2}", data);
                            // The row's bytes are kept here for the text column, where any byte
                            // below a space prints as a dot.
                            chars[i] = (char)data;
                            i++;
                            // A dash follows the eighth byte and a space follows the others,
                            // giving rows like "00 01 … 07-08 …".
                            if (i == 8) msg.Write("-"); else msg.Write(" ");
                            if (i == 16)
                            {
                                msg.Write(" ");
                                for (int j = 0; j < 16; j++)
                                {
                                    if (chars[j] < ' ') msg.Write(".");
                                    else msg.Write(chars[j]);
                                }
                                msg.WriteLine();
                                msg.Flush();
                                // Resetting i and adding 16 to offset keeps offset + i equal to
                                // the count of bytes printed so far.
                                i = 0;
                                offset += 16;
                                // Blanking the buffer makes the unused slots of a short last row
                                // print as spaces.
                                for (int j = 0; j < 16; j++)
                                {
                                    chars[j] = ' ';
                                }
                            }
                            // Might need padding and the string
                            if ((offset + i) == iSMBIOSSize)
                            {
                                // If the size is 0x25 (37), two full rows bring offset to 32 and
                                // leave i at 5, so 11 three-space gaps line up the text column.
                                // When i is 0, the last row was already written by the full-row
                                // branch.
                                if (i != 0)
                                {
                                    for (int j = i; j < 16; j++)
                                    {
                                        msg.Write("   ");
                                    }
                                    msg.Write(" ");
                                    for (int j = 0; j < 16; j++)
                                    {
                                        if (chars[j] < ' ') msg.Write(".");
                                        else msg.Write(chars[j]);
                                    }
                                    msg.WriteLine();
                                    msg.Flush();
                                }
                            }
                        }
                    }
                }
                // ..Log output here
                Log.Write(msg.ToString());
            }
            catch (Exception ex)
            {
                // Any exception here logs the exception in place of the dump, and the partial text
                // is dropped.
                Log.Write(ex);
            }
            finally
            {
                msg.Flush();
                msg.Close();
            }
        }

        /// <summary>
        /// Gets the SMBIOS provider table size from WMI interface
        /// Note:  This is equivalent to the following PowerShell command:
        ///  Get-WmiObject -class MSSmBios_RawSMBiosTables -namespace "root/WMI" | foreach {$_.smbiostabledata.Length}
        /// </summary>
        /// <returns>Returns the SMBios Table Size</returns>
        private static int GetSMBIOSSize()
        {
            int iSMBiosSize = 0;
            try
            {
                ManagementObjectSearcher searcher
                = new ManagementObjectSearcher("root\\WMI",
                    "SELECT * FROM MSSmBios_RawSMBiosTables");

                // If there are several instances, the last one's Size is kept. If there are none,
                // the result stays 0.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    iSMBiosSize = Convert.ToInt32(queryObj["Size"]);
                }
            }
            catch (Exception)
            {
                // Any WMI failure becomes size 0, which makes Run skip the dump.
                iSMBiosSize = 0;
            }
            return iSMBiosSize;
        }
        /// <summary>
        /// Copies the SMBIOS Provider table from the WMI interface passed in
        /// </summary>
        /// <param name="iSMBiosSize">Receives the SMBIOS Table size</param>
        /// <param name="arrSMBIOSData">The passed in var to contain the table</param>
        private static void GetSMBIOSTable(ref int iSMBiosSize, ref byte[] arrSMBIOSData)
        {
            try
            {
                ManagementObjectSearcher searcher 
                = new ManagementObjectSearcher("root\\WMI", 
                    "SELECT * FROM MSSmBios_RawSMBiosTables");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    iSMBiosSize = Convert.ToInt32(queryObj["Size"]);
                    // A missing data property sets the size to 0, so Run prints no rows even
                    // though its buffer was allocated.
                    if (queryObj["SMBiosData"]==null)
                    {
                        iSMBiosSize = 0;
                    }
                    else
                    {
                        arrSMBIOSData = (byte[])queryObj["SMBiosData"];
                    }
                }
            }
            catch (Exception)
            {
                // After a failure the buffer is left as it was, and the size is set to 0 even if
                // Size had already been read.
                iSMBiosSize = 0;
            }

        }
    }
}
