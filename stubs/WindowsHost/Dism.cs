// Stand-in for the Microsoft.Dism library (the DISM API of Windows), which no registry serves.
// It answers from the stand-in machine's driver packages: the XML file named by the
// STANDIN_DISM environment variable, e.g.
// <DriverPackages><DriverPackage PublishedName="oem1.inf" OriginalFileName="..." ClassDescription="..." Version="1.2.3.4"/></DriverPackages>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Dism
{
    public enum DismLogLevel
    {
        LogErrors = 0,
        LogErrorsWarnings = 1,
        LogErrorsWarningsInfo = 2,
    }

    public sealed class DismSession : IDisposable
    {
        internal DismSession() { }

        public void Dispose() { }
    }

    public class DismDriverPackage
    {
        public string ClassDescription { get; internal set; }
        public string OriginalFileName { get; internal set; }
        public string PublishedName { get; internal set; }
        public Version Version { get; internal set; }
    }

    public static class DismApi
    {
        private static bool initialized = false;

        public static void Initialize(DismLogLevel logLevel)
        {
            initialized = true;
        }

        public static void Shutdown()
        {
            initialized = false;
        }

        public static DismSession OpenOnlineSession()
        {
            if (!initialized)
                throw new InvalidOperationException("DismApi.Initialize was not called.");
            return new DismSession();
        }

        /// <summary>
        /// The driver packages of the stand-in machine; allDrivers also lists inbox drivers,
        /// which it has none of.
        /// </summary>
        public static IEnumerable<DismDriverPackage> GetDrivers(DismSession session, bool allDrivers)
        {
            string dataFile = Environment.GetEnvironmentVariable("STANDIN_DISM");
            if (string.IsNullOrEmpty(dataFile))
                throw new InvalidOperationException("STANDIN_DISM names no driver package file.");
            return XElement.Load(dataFile).Elements("DriverPackage").Select(p => new DismDriverPackage
            {
                ClassDescription = (string)p.Attribute("ClassDescription"),
                OriginalFileName = Environment.ExpandEnvironmentVariables((string)p.Attribute("OriginalFileName") ?? string.Empty),
                PublishedName = (string)p.Attribute("PublishedName"),
                Version = new Version((string)p.Attribute("Version")),
            }).ToList();
        }
    }
}
