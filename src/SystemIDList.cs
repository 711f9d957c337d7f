using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ImageDiags
{
    /// <summary>
    /// Identifies the platform by its board ID (Win32_BaseBoard.Product) from the lists in
    /// SystemIDList.xml beside the program.
    /// </summary>
    public static class SystemIDList
    {
        public const int KITKAT = 0;
        public const int COMPUTRON = 1;
        public const int SKYFIRE = 2;
        public const int TRYPTICON = 3;
        public const int LONGHAUL = 4;
        public const int TENJIN = 5;
        public const int LLARGA = 6;
        public const int CATALONIA = 7;
        public const int CRESCENT = 8;

        private static readonly string[] platformNames = { "KITKAT", "COMPUTRON", "SKYFIRE", "TRYPTICON", "LONGHAUL", "TENJIN", "LLARGA", "CATALONIA", "CRESCENT" };

        /// <summary>
        /// Indexed by the platform constants; true for the platform this machine is.
        /// </summary>
        public static bool[] isPlatform = new bool[platformNames.Length];

        /// <summary>
        /// True on workstations where the EC reads must be skipped.
        /// </summary>
        public static bool isBadWorkstation = false;

        public static void checkSystemID()
        {
            try
            {
                string boardId = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard").Trim();
                XElement lists = XElement.Load(Path.Combine(Util.ApplicationPath, "SystemIDList.xml"));

                for (int i = 0; i < platformNames.Length; i++)
                    isPlatform[i] = ListHolds(lists.Elements("Platform").FirstOrDefault(p => (string)p.Attribute("Name") == platformNames[i]), boardId);
                isBadWorkstation = ListHolds(lists.Element("BadWorkstations"), boardId);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        private static bool ListHolds(XElement list, string boardId)
        {
            return list != null && list.Elements("SystemID").Any(id => id.Value.Trim().Equals(boardId, StringComparison.OrdinalIgnoreCase));
        }
    }
}
