/*
 * Tests feed small XML fragments of WMI namespaces, classes and instances to StandInData.Wmi, then
 * check what Util's query helpers return over that data. Each test keeps the returned object in a
 * using block, so its asserts run while the object is live, and it is disposed when the block
 * ends. The fragments come from the constant and the ComputerSystem helper, so each test states
 * its own data.
 */
using Xunit;

namespace ImageDiags.Tests
{
    /// <summary>
    /// The WMI helpers of Util that the tools rest on, over WMI data of the test's own.
    /// </summary>
    public class WmiRulesTests
    {
        /// <summary>
        /// Two instances of one class in the HP BIOS namespace with different Name values, so a
        /// WHERE on Name can select either one.
        /// </summary>
        private const string BiosStrings =
            "<Namespace Name=\"root\\HP\\InstrumentedBIOS\"><Class Name=\"HPBIOS_BIOSString\">" +
            "<Instance><P Name=\"Name\">Asset Tracking Number</P><P Name=\"Value\">A1</P></Instance>" +
            "<Instance><P Name=\"Name\">Feature Byte</P><P Name=\"Value\">3X476J</P></Instance>" +
            "</Class></Namespace>";

        /// <summary>
        /// Builds a one-instance Win32_ComputerSystem fragment; the manufacturer is inserted into
        /// the XML exactly as given.
        /// </summary>
        private static string ComputerSystem(string manufacturer)
        {
            return "<Namespace Name=\"root\\CIMV2\"><Class Name=\"Win32_ComputerSystem\"><Instance><P Name=\"Manufacturer\">" +
                manufacturer + "</P></Instance></Class></Namespace>";
        }

        [Fact]
        public void Where_SelectsMatchingInstancesAndAnEmptyResultWhenNoneMatches()
        {
            using (StandInData.Wmi(BiosStrings))
            {
                // A LIKE pattern with % on both sides matches the Feature Byte instance by
                // substring.
                Assert.Equal("3X476J", Util.QueryWMISingleValue("root\\HP\\InstrumentedBIOS", "SELECT Value FROM HPBIOS_BIOSString WHERE Name LIKE '%Feature Byte%'"));
                // This query combines <>, AND, OR and parentheses, and only the first instance
                // satisfies all of them.
                Assert.Equal("A1", Util.QueryWMISingleValue("root\\HP\\InstrumentedBIOS", "SELECT Value FROM HPBIOS_BIOSString WHERE Name <> 'Feature Byte' AND (Value = 'A1' OR Value = 'B2')"));
                // A pattern that matches no instance yields an empty string, not null.
                Assert.Equal(string.Empty, Util.QueryWMISingleValue("root\\HP\\InstrumentedBIOS", "SELECT Value FROM HPBIOS_BIOSString WHERE Name LIKE '%Ownership Tag%'"));
            }
        }

        [Fact]
        public void RepeatedKeys_KeepEveryInstance()
        {
            // Renaming the first instance gives both instances the same Name key.
            using (StandInData.Wmi(BiosStrings.Replace("Asset Tracking Number", "Feature Byte")))
            {
                var table = Util.QueryWMITable("root\\HP\\InstrumentedBIOS", "SELECT * FROM HPBIOS_BIOSString", "Name");

                // The first instance keeps the plain key and the second is stored under the key
                // with " #2" appended, in document order, so neither is lost.
                Assert.Equal(new[] { "A1", "3X476J" }, new[] { table["Feature Byte"]["Value"], table["Feature Byte #2"]["Value"] });
            }
        }

        /// <summary>
        /// Both manufacturer spellings count as HP; any other name does not.
        /// </summary>
        [Theory]
        [InlineData("HP", true)]
        [InlineData("Hewlett-Packard", true)]
        [InlineData("Contoso", false)]
        public void IsHPComputer_FollowsTheManufacturer(string manufacturer, bool expected)
        {
            using (StandInData.Wmi(ComputerSystem(manufacturer)))
                Assert.Equal(expected, Util.IsHPComputer());
        }

        [Fact]
        public void MissingNamespaceOrClass_IsNotFound()
        {
            using (StandInData.Wmi(BiosStrings))
            {
                // The namespace path is given as a root plus a queue of child names, and changing
                // only the last name makes the check fail; WMIClassExists takes the path as one
                // string with forward slashes.
                Assert.True(Util.WMINamespaceExists("root", new System.Collections.Generic.Queue<string>(new[] { "HP", "InstrumentedBIOS" })));
                Assert.False(Util.WMINamespaceExists("root", new System.Collections.Generic.Queue<string>(new[] { "HP", "InstrumentedServices" })));
                Assert.True(Util.WMIClassExists("root/HP/InstrumentedBIOS", "HPBIOS_BIOSString"));
                Assert.False(Util.WMIClassExists("root/HP/InstrumentedBIOS", "HP_DockAccessory"));
            }
        }
    }
}
