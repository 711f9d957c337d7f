/*
 * Checks this machine's installed drivers, software and BIOS against a downloaded product catalog
 * and reports which catalog packages are out of date, not installed or up to date. Run drives a
 * fixed sequence: it fetches and unzips the catalog, then matches the OS language, board model and
 * Windows release to catalog ids. It collects the matching package ids into one shared dictionary
 * keyed by id, then fills each entry from the catalog, from a downloaded per-package CVA file and
 * from the files and BIOS found on disk. GetLanguageId, GetProductId, GetOSIdentifiers,
 * GetCompatibleSoftpaqs and GetSoftPaqDetails all read files at paths that AcquireProductCatalog
 * sets, so that step must come first. Most steps swallow exceptions and leave entries partly
 * filled rather than stop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Management;
using Microsoft.Win32;

namespace ImageDiags
{
    /// <summary>
    /// Results are written to the log as a table rather than returned; downloaded and extracted
    /// files are saved under the inherited toolPath, and model and CVA files that are read are also
    /// added to the Archive under this tool's display name.
    /// </summary>
    class SoftpaqAnalysis : ToolBase
    {
        //--------------------------------------------------------------------------

        //Fields
        private string productCatalogFilePath = string.Empty;
        /// <summary>
        /// Set by AcquireProductCatalog to the model catalog extracted from the zip; each catalog
        /// reader below opens it anew with its own forward-only XmlReader, so the file must exist
        /// before Run goes past its first step.
        /// </summary>
        private string modelCatalogXmlFilePath = string.Empty;
        /// <summary>
        /// These start as Version 0.0 and an empty date and are exposed by the properties below;
        /// the catalog version readers further down hand back such values through out parameters
        /// instead.
        /// </summary>
        private Version version = new Version();
        private Version schemaVersion = new Version();
        private Version toolVersion = new Version();
        private string dateReleased = string.Empty;

        //static fields
        private static string DEFAULT_LANGUAGE_ID = "13";

        /// <summary>
        /// Maps a value read from Win32_OperatingSystem.OSLanguage to the value that GetLanguageId
        /// compares against LCID text in the catalog; it is filled once, in the constructor, from
        /// LanguageSubstitutions.txt.
        /// </summary>
        private Dictionary<string, string> languageSubstitutions = new Dictionary<string, string>();

        //Properties
        public string ProductCatalogFilePath { get { return this.productCatalogFilePath; } }
        public Version Version { get { return this.version; } }
        public Version SchemaVersion { get { return this.schemaVersion; } }
        public Version ToolVersion { get { return this.toolVersion; } }
        public string DateRelased { get { return this.dateReleased; } }

        //--------------------------------------------------------------------------
        //Methods
        //--------------------------------------------------------------------------

            public SoftpaqAnalysis()
        : base("SP", "Softpaq Analysis")
        {
            // The base constructor has already run at this point, so toolPath is available for
            // locating LanguageSubstitutions.txt; a missing file is only logged, and GetLanguageId
            // then uses the OS language value unchanged.
            enabled = true;
            description = "Looks for out of date drivers, software and firmware using a custom 3LS softpaq analysis";
            isHPSpecific = true;

            //read in the language substitutions
            string languageSubstitutionsFilePath = Path.Combine(toolPath, "LanguageSubstitutions.txt");
            if (!File.Exists(languageSubstitutionsFilePath))
            {
                Log.Write("\nFile {0} was not found.\n\tProductCatalog.CTOR", languageSubstitutionsFilePath);
            }
            else
            {
                string[] substitutions = File.ReadAllLines(languageSubstitutionsFilePath);
                foreach (string substition in substitutions)
                {
                    // Each line is split on tabs, with the first column as the key and the second
                    // as the replacement; extra columns are ignored, and lines with fewer than two
                    // columns, blank ones included, are skipped.
                    string[] tokens = substition.Split('\t');
                    if (tokens.Length < 2) { continue; }                   
                    // Dictionary.Add throws on a key that is already present, so a repeated first
                    // column in the file ends the constructor with an ArgumentException.
                    languageSubstitutions.Add(tokens[0], tokens[1]);
                }
            }

        }
        /// <summary>
        /// Step order matters. Details must be read before the CVA download because they set
        /// CvaFileUrl and CvaFilePath. CVAs must be read before SetSoftpaqStatus because they
        /// supply the Type and the significant files it grades. If the catalog cannot be acquired,
        /// nothing is reported.
        /// </summary>
        public override void Run()
        {
            if (!AcquireProductCatalog())
            {
                Log.Write("AcquireProductCatalog failed.");
                return;
            }

            // do some initial pre-processing

            //determine language
            string languageId = GetLanguageId();

            //determine computer model IXVEVO Id
            string productId = GetProductId();

            // Shared by every GetCompatibleSoftpaqs call below; an id already present is not added
            // again, so a package listed under several OS or language combinations appears only
            // once.
            Dictionary<string, SoftPaq> softpaqs = new Dictionary<string, SoftPaq>();

            //get the OS identifiers
            OSIdentities osIdentities = GetOSIdentities();

            //get all softpaqs compatible with the system specs
            GetCompatibleSoftpaqs(productId, osIdentities.BaseOS.OSId, languageId, softpaqs);

            //IMPORTANT: ALSO COLLECT LANGUAGE UNIVERSAL SOFTPAQS
            if (!languageId.Equals(DEFAULT_LANGUAGE_ID))
                GetCompatibleSoftpaqs(productId, osIdentities.BaseOS.OSId, DEFAULT_LANGUAGE_ID, softpaqs);

            // The release-specific OS id is queried the same way as the base one, with both the
            // detected and the default language, so packages filed under either OS entry are
            // gathered.
            if (osIdentities.HasServiceRelease)
            {
                GetCompatibleSoftpaqs(productId, osIdentities.ServiceReleaseOS.OSId, languageId, softpaqs);
                //IMPORTANT: ALSO COLLECT LANGUAGE UNIVERSAL SOFTPAQS
                if (!languageId.Equals(DEFAULT_LANGUAGE_ID))
                    GetCompatibleSoftpaqs(productId, osIdentities.ServiceReleaseOS.OSId, DEFAULT_LANGUAGE_ID, softpaqs);
            }

            //get the details for the compatible softpaqs
            GetSoftPaqDetails(softpaqs);

            //download all softpaq CVAs
            DownloadSoftPaqCVAs(softpaqs);

            //read all of the softpaq CVAs
            ReadSoftPaqCVAs(softpaqs, osIdentities);

            // Runs after every file has been read so that the BIOS comparison and the
            // significant-file statuses can overwrite earlier values; a non-BIOS package with no
            // significant files keeps its previous status, for example CVAFileNotFound.
            SetSoftpaqStatus(softpaqs);

            // Packages are grouped by display name, which comes from the catalog Name element or,
            // when that was empty, from the CVA title; several ids sharing one name are treated as
            // versions of one package.
            IDictionary<string, List<string>> softpaqsByName = new Dictionary<string, List<string>>();
            
            //group by softpaq Name
            foreach (KeyValuePair<string, SoftPaq> pair in softpaqs)
            {
                SoftPaq softpaq = pair.Value;
                if (softpaqsByName.ContainsKey(softpaq.Name))
                {
                    softpaqsByName[softpaq.Name].Add(softpaq.Id);
                }
                else
                {
                    softpaqsByName.Add(softpaq.Name,new List<string>());
                    softpaqsByName[softpaq.Name].Add(softpaq.Id);
                }
            }
            
            //Mark any duplicate softpaqs that have been superceded
            List<string> supercededSoftpaqs = new List<string>();
            foreach (KeyValuePair<string, List<string>> pair in softpaqsByName)
            {
                List<string> softpaqGroup = pair.Value;
                // Example: for a group holding ids "9876" and "10234", sorting by length first
                // puts "10234" last, so it is kept and "9876" is marked; an ordinal sort alone
                // would keep "9876" because '9' sorts after '1'.
                if (softpaqGroup.Count > 1)
                {
                    // Ids are compared as numbers: a longer id is the newer one.
                    string maxSoftpaqId = softpaqGroup.OrderBy(id => id.Length).ThenBy(id => id, StringComparer.Ordinal).Last();
                    foreach (string softpaqId in softpaqGroup)
                    {
                        if (!softpaqId.Equals(maxSoftpaqId)) supercededSoftpaqs.Add(softpaqId);
                    }
                }
            }
            foreach (string softpaqId in supercededSoftpaqs)
            {
                // The index cannot miss, because every id in the groups was taken from this
                // dictionary's own entries, whose keys are their ids.
                softpaqs[softpaqId].Status = SoftPaqStatus.Superceded;
            }

            IList<SoftPaq> softpaqList = new List<SoftPaq>(softpaqs.Values);

            // Superseded entries are dropped; the rest are ordered by the numeric value of their
            // status and then by id as a string, so within one status "10234" comes before "9876".
            IEnumerable<SoftPaq> sortedSoftpaqs = softpaqList.OrderBy(s => s.Status).ThenBy(s => s.Id).Where(s => s.Status != SoftPaqStatus.Superceded);

            List<CollectionObjectBase> results = new List<CollectionObjectBase>();

            // Each row turns fields into strings for the table; ReleaseDate uses the current
            // culture's short date format and shows whatever date the entry held when the catalog
            // date did not parse.
            foreach (SoftPaq s in sortedSoftpaqs)
            {
                SoftPaqResult res = new SoftPaqResult();
                res.Status = s.Status.ToString();
                res.Id = s.Id;
                res.Name = s.Name;
                res.Type = s.Type;
                res.Category = s.Category;
                res.Version = s.VersionString;
                res.ReleaseDate = s.DateReleased.ToShortDateString();
                res.Size = Convert.ToString(s.Size);
                results.Add(res);
            }

            string[] headers = { "Status", "Id", "Name", "Type", "Category", "Version", "ReleaseDate", "Size" };
            StringWriter sw = new StringWriter();

            Util.WriteListToTable(sw, results, headers);

            Log.Write(sw.ToString());
        }


        /// <summary>
        /// Looks for a driver file by name in three driver folders and returns the first one that
        /// exists. On Windows, sysnative is the alias a 32-bit process uses to reach the real
        /// 64-bit System32, which WOW64 would otherwise redirect to SysWOW64; 64-bit processes do
        /// not see it, so the plain System32 check follows. On failure filePath is set to empty.
        /// </summary>
        public bool LocateDriverBinary(string fileName, out string filePath)
        {
            filePath = Path.Combine("C:\\Windows\\sysnative\\drivers", fileName);
            if (File.Exists(filePath))
                return true;
            
            filePath = Path.Combine("C:\\Windows\\System32\\drivers", fileName);
            if (File.Exists(filePath))
                return true;

            filePath = Path.Combine("C:\\Windows\\SysWOW64\\drivers", fileName);
            if (File.Exists(filePath))
                return true;

            filePath = String.Empty;
            return false;       
        }

      
        /// <summary>
        /// Leaves the zip and the extracted modelcatalog.xml in toolPath and returns whether the
        /// XML exists. With SKIP_PC_DOWNLOAD set, files from an earlier run are reused: an existing
        /// XML is taken as is, and otherwise it is extracted from an existing zip. Without that
        /// setting, old copies are deleted before downloading so that a stale file cannot pass for
        /// a fresh one. Any exception gives false.
        /// </summary>
        private bool AcquireProductCatalog()
        {

            try
            {
                  // assure tool output directory is created
                if (!Directory.Exists(toolPath)) Directory.CreateDirectory(toolPath);
                // Rechecked after the create so that a folder that still does not exist is logged
                // and reported as a failure here, rather than showing up as a file error later.
                if (!Directory.Exists(toolPath))
                {
                    Log.Write("Failed to create output directory {0}", toolPath);
                    return false;
                }

                productCatalogFilePath = Path.Combine(toolPath, Util.ProductCatalogFileName);
                modelCatalogXmlFilePath = Path.Combine(toolPath, Util.ModelCatalogXMLFileName);

                // In this mode an existing modelcatalog.xml is used even when the zip beside it
                // differs, because the zip is only consulted when the XML is missing.
                if (Util.GetBoolConfigSetting("SKIP_PC_DOWNLOAD"))
                {
                    if (File.Exists(modelCatalogXmlFilePath))
                        return true;

                    if (File.Exists(productCatalogFilePath))
                    {
                        // Extracting the entry from the zip's ProductCatalog folder is expected to
                        // place modelcatalog.xml directly in toolPath; ExtractZippedFile's return
                        // value is ignored here, and the existence check below decides the result.
                        Util.ExtractZippedFile(productCatalogFilePath, "ProductCatalog\\modelcatalog.xml", toolPath);
                        
                        if (!File.Exists(modelCatalogXmlFilePath))
                        {
                            Log.Write("Failed to extract modelcatalog.xml from ProductCatalog.zip");
                            return false;
                        }
                        
                        return true;
                    }

                    Log.Write("File not found {0}",productCatalogFilePath);
                    return false;
                }

                // download product catalog
                if (File.Exists(productCatalogFilePath))
                {
                    // The old zip is removed first, and DownloadFile removes it again, so a failed
                    // download leaves no zip at all rather than the last run's copy.
                    File.Delete(productCatalogFilePath);
                }
              
                // DownloadFile treats a missing or zero-byte file as a failure, so a true result
                // here means a non-empty zip was saved.
                if (!DownloadFile(Util.ProductCatalogURL, productCatalogFilePath))
                {
                    Log.Write("AcquireProductCatalog failed to download catalog file {0}.", Util.ProductCatalogURL);
                    return false;
                }

                // delete the extracted model catalog file if it exists
                if (File.Exists(modelCatalogXmlFilePath))
                    File.Delete(modelCatalogXmlFilePath);

                // extract model catalog
                if (File.Exists(productCatalogFilePath))
                {
                    // The XML was deleted just above, so if it exists after this call it can only
                    // have come from this extraction.
                    Util.ExtractZippedFile(productCatalogFilePath, "ProductCatalog\\modelcatalog.xml", toolPath);

                    if (!File.Exists(modelCatalogXmlFilePath))
                    {
                        Log.Write("Failed to extract modelcatalog.xml from ProductCatalog.zip");
                        return false;
                    }

                    return true;
                }
                else
                {
                    Log.Write("AcquireProductCatalog failed to download catalog file. File not found {0}.", Util.ProductCatalogURL);
                    return false;
                }
            }
            catch (Exception)
            {
              // Exceptions from file access, download or extraction all end here without being
              // logged, so Run logs only its generic failure message.
              return false;
            }

        }

        /// <summary>
        /// Returns the catalog Language Id whose LCID list contains the OS language value, after
        /// substitution. The catalog is streamed from the start: each Language element's Id is
        /// remembered, then its LCID text nodes are compared by exact string equality until the
        /// element ends. Example: an OSLanguage of "1234" with no substitution matches a Language
        /// with Id "X" that holds an LCID of "1234", giving "X". No match or any error gives
        /// DEFAULT_LANGUAGE_ID.
        /// </summary>
        private string GetLanguageId()
        {
            string languageId = string.Empty;
            FileStream fs = null;
            try
            {
                string language = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSLanguage FROM Win32_OperatingSystem");

                // Substitution runs before matching, so the file can redirect an OS language to
                // another one that the catalog lists.
                if (languageSubstitutions.ContainsKey(language))
                    language = Convert.ToString(languageSubstitutions[language]);

                fs = new FileStream(modelCatalogXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "Language")
                    {
                        languageId = reader.GetAttribute("Id");
                        // Reading continues node by node after the Language start tag; this loop
                        // ends at the matching end tag, and the outer loop then picks up the next
                        // Language element.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "LCID")
                            {
                                while (reader.Read())
                                {
                                    // Text is compared only while inside an LCID element, and this
                                    // loop stops at the LCID end tag, so text from other children
                                    // of Language is never compared.
                                    if (reader.NodeType == XmlNodeType.Text && reader.Value.Equals(language))
                                        return languageId;
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "LCID")
                                    {
                                        break;
                                    }
                                }
                            }
                            // Tested on every node of the Language loop, including the LCID end
                            // tag left by the break above. A Softpaq element reached inside a
                            // Language element ends the search with an empty id rather than the
                            // default; Run then also queries DEFAULT_LANGUAGE_ID, because the
                            // empty id differs from it.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Language")
                            {
                                break;
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Softpaq")
                                return string.Empty;

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            // Reached when no LCID matched, when the file could not be read or parsed, or when the
            // WMI query threw; the finally block has already closed the stream.
            return DEFAULT_LANGUAGE_ID;
        }

        /// <summary>
        /// Finds the catalog ProductModel whose SystemID list contains the baseboard product string
        /// from Win32_BaseBoard. Each SystemID text is split on commas and compared exactly, with
        /// no trimming or case folding. Example: a baseboard value of "AB12" matches "CD34,AB12"
        /// but not "CD34, AB12", where the leading space stays on the part. The matching model's Id
        /// is returned; otherwise the result is empty.
        /// </summary>
        private string GetProductId()
        {
            string productId = string.Empty;
            FileStream fs = null;
            List<string> sysIds = new List<string>();
            try
            {
                string computerModel = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Product FROM Win32_BaseBoard");

                fs = new FileStream(modelCatalogXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {        
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProductModel")
                    {
                        productId = reader.GetAttribute("Id");
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "SystemID")
                            {
                                // ReadInnerXml moves the reader past the SystemID end tag, so the
                                // EndElement check below sees the node after this element, which
                                // may already be the ProductModel end tag.
                                string sysid = reader.ReadInnerXml();
                                if (sysid != null)
                                {
                                    try
                                    {
                                        // The list is cleared for each SystemID so that ids from
                                        // an earlier model cannot produce a match for a later one.
                                        sysIds.Clear();
                                        sysIds.AddRange(sysid.Split(','));
                                        if (sysIds.Contains(computerModel))
                                            return productId;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ProductModel")
                            {
                                break;
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            // An empty id makes GetCompatibleSoftpaqs look for a model file named just ".xml" in
            // the zip.
            return string.Empty;
        }

        /// <summary>
        /// Builds the base and release OS identities used to pick catalog packages and to match CVA
        /// file lines. Only Windows with a major version of 10 is handled; for any other version,
        /// or when WMI or Version parsing throws, both identities keep their initial values. The
        /// base name is built from the architecture, e.g. "Microsoft Windows 10 64-bit", and the
        /// release name from the registry ReleaseId, e.g. "Microsoft Windows 10 version 1909
        /// (64-bit)". GetOSIdentifiers maps each name to a catalog OS id and SSM name.
        /// </summary>
        private OSIdentities GetOSIdentities()
        {
            OSIdentity baseOS = new OSIdentity();
            OSIdentity serviceRelease = new OSIdentity();

            try
            {
                string osName = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Caption FROM Win32_OperatingSystem");
                string osArch = Util.QueryWMISingleValue("root\\CIMV2", "SELECT OSArchitecture FROM Win32_OperatingSystem");
                string version = Util.QueryWMISingleValue("root\\CIMV2", "SELECT Version FROM Win32_OperatingSystem");
                string buildVersion = Util.QueryWMISingleValue("root\\CIMV2", "SELECT BuildVersion FROM Win32_WMISetting");

                // new Version accepts two to four numeric parts, so a value such as "10.0.19041"
                // parses, and only Major is used.
                Version osVer = new Version(version);
                if (osVer.Major == 10)
                {
                    baseOS.Name = string.Format("Microsoft Windows 10 {0}", osArch);
                    if (!GetOSIdentifiers(baseOS.Name, out baseOS.OSId, out baseOS.SSM_Name))
                    {
                        Log.Write("Failed to get OS identifiers using OS name \"{0}\"", osName);
                    }

                    // BuildVersion only gates the release lookup: it must be non-empty and contain
                    // exactly one dot, and its parts are not used further. Example: "7601.17514"
                    // passes, while "10.0.1" gives three tokens and is logged.
                    if (!buildVersion.Equals(string.Empty))
                    {
                        string[] tokens = buildVersion.Split('.');
                        if (tokens.Length == 2)
                        {
                            // The release id is read from the registry rather than from WMI; an
                            // empty result, which is also the fallback passed to GetRegValue,
                            // skips the release identity.
                            string osRelease = Util.GetRegValue(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", string.Empty);
                            if (!osRelease.Equals(string.Empty))
                            {
                                serviceRelease.Name = string.Format("Microsoft Windows 10 version {0} ({1})", osRelease, osArch);
                                if (!GetOSIdentifiers(serviceRelease.Name, out serviceRelease.OSId, out serviceRelease.SSM_Name))
                                {
                                    Log.Write("Failed to get OS identifiers using OS service release name \"{0}\"", osName);
                                }
                            }
                            else
                            {
                                Log.Write("OS service release was not found in \"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion(ReleaseId)\".");
                            }
                        }
                        else
                        {
                            Log.Write("Incorrect number of tokens in OS build version. Expected=2 OSBuildVersion={0}", buildVersion);
                        }
                    }
                    else
                    {
                        Log.Write("OS build version was not found in Win32_WmiSetting.");
                    }
                }
            }
            catch (Exception)
            {
            }

            // Both identities are returned whether or not their lookups succeeded.
            return new OSIdentities(baseOS, serviceRelease);
        }

        /// <summary>
        /// Streams the model catalog's OperatingSystem elements and returns the Id and SSMName of
        /// the first one whose Name text contains osName as a case-sensitive substring. Example:
        /// "Microsoft Windows 10 64-bit" also matches a Name such as "Microsoft Windows 10 64-bit
        /// Edition". Reaching a Language element ends the search, so OS entries after the first
        /// Language element are never examined.
        /// </summary>
        private bool GetOSIdentifiers(string osName, out string osId, out string ssmOSName)
        {
            osId = String.Empty;
            ssmOSName = string.Empty;
            FileStream fs = null;

            try
            {
                fs = new FileStream(modelCatalogXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "OperatingSystem")
                    {
                        // osId is overwritten at every OperatingSystem start tag, so after a false
                        // return it may hold the Id of the last element examined rather than an
                        // empty string.
                        osId = reader.GetAttribute("Id");
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Name")
                            {
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.Text && reader.Value.Contains(osName))
                                    {
                                        // After a match, the reader moves forward to the first
                                        // SSMName start tag and takes the value of the node after
                                        // it; this search is not limited to the current
                                        // OperatingSystem element. If the file ends first, the
                                        // method falls through to the final false.
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "SSMName")
                                            {
                                                // Read steps from the SSMName start tag onto its
                                                // text node, whose Value is the SSM name.
                                                reader.Read();
                                                ssmOSName = reader.Value;
                                                return true;
                                            }
                                        }
                                    }
                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Name")
                                    {
                                        break;
                                    }
                                }
                            }
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "OperatingSystem")
                            {
                                break;
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Language")
                                return false;

                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            return false;          
        }

        /// <summary>
        /// Public entry for a single combination; it returns a fresh dictionary, unlike Run, which
        /// merges several combinations into one.
        /// </summary>
        public Dictionary<string, SoftPaq> GetCompatibleSoftpaqs(string productId, string osId, string languageId)
        {
            Dictionary<string, SoftPaq> softPaqs = new Dictionary<string, SoftPaq>();
            GetCompatibleSoftpaqs(productId, osId, languageId, softPaqs);
            return softPaqs;
        }
        
        /// <summary>
        /// Extracts "&lt;productId&gt;.xml" from the catalog zip into toolPath, archives it, and
        /// walks ProductModel, OS, Lang and SP elements in that file. An SP is added only when the
        /// model, OS and language ids all match exactly and its S attribute is "0". Ids already in
        /// softPaqs are kept, so repeated calls accumulate. Added entries carry only their Id;
        /// GetSoftPaqDetails fills in the rest.
        /// </summary>
        private void GetCompatibleSoftpaqs(string productId, string osId, string languageId, Dictionary<string, SoftPaq> softPaqs)
        {
            FileStream fs = null;
            try
            {
                // Example: a productId of "1234" extracts ProductCatalog\1234.xml to 1234.xml in
                // toolPath.
                string modelFileName = string.Format("{0}.xml", productId);
                if (!Util.ExtractZippedFile(productCatalogFilePath, string.Format("ProductCatalog\\{0}", modelFileName), toolPath))
                {
                    return;
                }

                string modelFilePath = Path.Combine(toolPath, modelFileName);
                if (!File.Exists(modelFilePath))
                {
                    return;
                }

                Archive.AddFile(modelFilePath, this.displayName);

                fs = new FileStream(modelFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProductModel")
                    {
                        string pId = reader.GetAttribute("Id");
                        // The model file is expected to hold one ProductModel; if its Id differs
                        // from productId, the scan stops with nothing added.
                        if (!pId.Equals(productId))
                        {
                            break;
                        }
                        while (reader.Read())
                        {
                           if (reader.NodeType == XmlNodeType.Element && reader.Name == "OS")
                            {
                                string oId = reader.GetAttribute("Id");
                                // A non-matching OS element is not skipped: reading continues
                                // through its children, and their Lang elements are ignored
                                // because only the matching branch looks for Lang.
                                if (oId.Equals(osId))
                                {
                                    while (reader.Read())
                                    {
                                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Lang")
                                        {
                                            string lId = reader.GetAttribute("Id");
                                            // After a matching Lang, its SP children are taken
                                            // until its end tag; Lang elements with other ids are
                                            // passed over while the OS loop keeps reading up to
                                            // the OS end tag.
                                            if (lId.Equals(languageId))
                                            {
                                                while (reader.Read())
                                                {
                                                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "SP")
                                                    {
                                                        // GetAttribute returns null for a missing attribute,
                                                        // so both values are checked here; for OS and Lang,
                                                        // a missing Id instead throws on Equals, and the
                                                        // catch below turns that into an early stop that
                                                        // keeps whatever was already added.
                                                        string sId = reader.GetAttribute("Id");
                                                        string distribType = reader.GetAttribute("S");
                                                        if (sId != null && distribType != null)                                                                          
                                                        {
                                                            if (distribType.Equals("0"))
                                                            {                                                       
                                                                {
                                                                    SoftPaq softPaq = new SoftPaq();
                                                                    softPaq.Id = sId;
                                                                    if (!softPaqs.ContainsKey(softPaq.Id))
                                                                        softPaqs.Add(softPaq.Id, softPaq);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Lang")
                                                    {
                                                        break;
                                                    }
                                                }
                                            }

                                        }
                                        else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "OS")
                                        {
                                            break;
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        /// <summary>
        /// Streams the model catalog and, for each Softpaq element whose Id is in softpaqs, copies
        /// its child elements into the entry until the Softpaq end tag. Elements without a matching
        /// entry are passed over by the outer loop, which reads through their children but reacts
        /// only to later Softpaq start tags. Each child value is taken with ReadInnerXml, which
        /// also moves the reader past that child.
        /// </summary>
        private void GetSoftPaqDetails(Dictionary<string, SoftPaq> softpaqs)
        {
            string id = string.Empty;
            FileStream fs = null;
            try
            {
                fs = new FileStream(modelCatalogXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "Softpaq")
                    {
                        id = reader.GetAttribute("Id");
                        if (!softpaqs.ContainsKey(id))
                        {
                            continue; //skip the rest of this iteration
                        }

                        SoftPaq softpaq = softpaqs[id];
                        // did we already get the details for this softpaq?
                        if (softpaq.Status != SoftPaqStatus.Unknown)
                        {
                            continue; // skip this iteration
                        }

                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Name")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.Name = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Version")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.VersionString = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Category")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.Category = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "DateReleased")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                                    DateTime date;
                                    // The date must be a four-digit year, two-digit month and
                                    // two-digit day separated by hyphens; anything else leaves
                                    // DateReleased unchanged.
                                    bool resultOk = DateTime.TryParseExact(val, "yyyy-MM-dd", provider, System.Globalization.DateTimeStyles.None, out date);
                                    if (resultOk)
                                        softpaq.DateReleased = date;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Purpose")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.Purpose = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Url")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.URL = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Size")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    try
                                    {
                                        // A Size that is not a whole number within the Int64 range
                                        // makes Convert throw, and the entry keeps its previous
                                        // Size.
                                        softpaq.Size = Convert.ToInt64(val);
                                    }
                                    catch (Exception){}
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "SupportedLanguages")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.SupportedLanguages = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "SupportedOS")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.SupportedOS = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "CvaFileUrl")
                            {
                                string val = reader.ReadInnerXml();
                                // A CvaFileUrl ending in .cva, in any case, is used as given.
                                // Otherwise the CVA URL is derived from the package Url read
                                // earlier in the same Softpaq element, so this relies on Url
                                // coming before CvaFileUrl. A Url ending in ".exe" has its last
                                // three characters replaced, e.g. ".../sp12345.exe" becomes
                                // ".../sp12345.cva".
                                if (val != null && val.EndsWith(".cva",StringComparison.InvariantCultureIgnoreCase))
                                {
                                    softpaq.CvaFileUrl = val;
                                }
                                else
                                {
                                    if (!softpaq.URL.Equals(string.Empty))
                                    {
                                        if (softpaq.URL.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            try
                                            {
                                                softpaq.CvaFileUrl = softpaq.URL.Substring(0, softpaq.URL.Length - 3) + "cva";
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                                // CvaFilePath is the URL's last path segment under toolPath, e.g.
                                // a URL ending in "/sp12345.cva" gives sp12345.cva in toolPath; it
                                // is set only when a CVA URL exists, which ReadSoftPaqCVAs checks
                                // before reading.
                                if (! softpaq.CvaFileUrl.Equals(string.Empty))
                                    softpaq.CvaFilePath = Path.Combine(toolPath, Path.GetFileName(softpaq.CvaFileUrl));
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "ReleaseNotesUrl")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.ReleaseNotesUrl = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "SilentInstall")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.SilentInstall = val;
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "SSMCompliant")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.SSMCompliant = Util.ConvertBoolString(val);
                                }
                            }
                            else if (reader.NodeType == XmlNodeType.Element && reader.Name == "DPBCompliant")
                            {
                                string val = reader.ReadInnerXml();
                                if (val != null)
                                {
                                    softpaq.DPBCompliant = Util.ConvertBoolString(val);
                                }
                            }
                            // This is a separate if rather than another else-if because
                            // ReadInnerXml leaves the reader on the node after the child, and that
                            // node may already be the Softpaq end tag.
                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Softpaq")
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null) fs.Close();
            }
        }

        private void DownloadSoftPaqCVAs(Dictionary<string, SoftPaq> softpaqs)
        {
            foreach (KeyValuePair<string, SoftPaq> pair in softpaqs)
            {
                SoftPaq softpaq = pair.Value;
                try
                {
                    if (!Util.GetBoolConfigSetting("SKIP_CVA_DOWNLOAD"))
                    {
                        // DownloadFile derives its save path from the URL's file name under
                        // toolPath, which is the same path that GetSoftPaqDetails stored in
                        // CvaFilePath.
                        if (!DownloadFile(softpaq.CvaFileUrl))
                        {
                            string newUrl = softpaq.CvaFileUrl.Replace("ftp://", "http://");

                            if (File.Exists(softpaq.CvaFilePath)) // an empty file is created on a failed download
                                File.Delete(softpaq.CvaFilePath);

                            if (!DownloadFile(newUrl))
                            {
                                softpaq.Status = SoftPaqStatus.CVAFileNotFound;
                            }
                            else
                            {
                                if (!File.Exists(softpaq.CvaFilePath))
                                    softpaq.Status = SoftPaqStatus.CVAFileNotFound;
                                else
                                    Archive.AddFile(softpaq.CvaFilePath, this.displayName);
                            }
                        }
                        else
                            Archive.AddFile(softpaq.CvaFilePath, this.displayName);
                    }
                    else
                    {
                        if (!File.Exists(softpaq.CvaFilePath))
                            softpaq.Status = SoftPaqStatus.CVAFileNotFound;
                        else
                            Archive.AddFile(softpaq.CvaFilePath, this.displayName);

                    }
                }
                catch (Exception)
                {
                    softpaq.Status = SoftPaqStatus.CVAFileNotFound;
                    
                }
            }
        }

        /// <summary>
        /// Saves fileUrl to filePath and reports success only when a non-empty file exists
        /// afterwards; any existing file is deleted first, so a stale copy cannot count as success.
        /// Exceptions give false.
        /// </summary>
        private bool DownloadFile(string fileUrl, string filePath)
        {
            try
            {
                WebDownloader downloader = new WebDownloader();
                downloader.Username = "anonymous";
                downloader.Password = "diagnostics@vendor.example";
                downloader.URL = fileUrl;
                downloader.FilePath = filePath;
                if (File.Exists(downloader.FilePath))
                    File.Delete(downloader.FilePath);
                downloader.Run();
                if (!File.Exists(downloader.FilePath))
                {
                    return false;
                }
                FileInfo info = new FileInfo(downloader.FilePath);
                if (info.Length == 0)
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Saves into toolPath under the URL's last segment; Path.GetFileName treats '/' as a
        /// separator, so a URL ending in "/pub/file.xml" is saved as file.xml in toolPath.
        /// </summary>
        private bool DownloadFile(string fileUrl)
        {
            return DownloadFile(fileUrl, Path.Combine(toolPath, Path.GetFileName(fileUrl)));
        }

        /// <summary>
        /// Reads the CVA of each entry that has a CVA path and is not already marked
        /// CVAFileNotFound; a read that returns false marks the entry CVAFileNotFound. Exceptions
        /// are swallowed per entry so that one bad CVA does not stop the others, though any fields
        /// set before the exception stay on the entry.
        /// </summary>
        private void ReadSoftPaqCVAs(Dictionary<string, SoftPaq> softpaqs, OSIdentities osIdentities)
        {           
            foreach (KeyValuePair<string, SoftPaq> pair in softpaqs)
            {
                SoftPaq softpaq = pair.Value;
                try
                {
                    if (softpaq.Status == SoftPaqStatus.CVAFileNotFound)  
                        continue; //no CVA file available
                    //if cva file found ...
                    if (!softpaq.CvaFilePath.Equals(string.Empty))
                    {
                        // The path is rebuilt from CvaFileUrl the same way GetSoftPaqDetails built
                        // CvaFilePath, so both name the same file.
                        if (!ReadSoftPaqCVA(Path.Combine(toolPath, Path.GetFileName(softpaq.CvaFileUrl)), osIdentities, softpaq))
                            softpaq.Status = SoftPaqStatus.CVAFileNotFound;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Parses a CVA, which is INI-style text of [Section] headers and key=value lines, into the
        /// SoftPaq. The outer loop visits every line; when a line is a known header, an inner loop
        /// reads that section until the first blank line or the end of the file. The outer index
        /// does not skip those lines, so section lines are visited again, but only a line equal to
        /// a header does anything. Returns false for an empty URL, a URL of "None", a missing file
        /// or a malformed [DetailFileInformation] line.
        /// </summary>
        private bool ReadSoftPaqCVA(string cvaFilePath, OSIdentities osIdentities, SoftPaq softPaq)
        {
            if (softPaq.CvaFileUrl.Equals(string.Empty) || softPaq.CvaFileUrl.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                return false;

            string[] cvaFileLines = null;
            string line = string.Empty;

            if (File.Exists(cvaFilePath))
            {
                Archive.AddFile(cvaFilePath, this.displayName);
                cvaFileLines = File.ReadAllLines(cvaFilePath);
            }
            else
            {
                return false;
            }
            
            for (int i = 0; i < cvaFileLines.Length; i++)
            {
                line = cvaFileLines[i].Trim();
                // Headers are compared case-insensitively after trimming, so "[software title]"
                // with surrounding spaces also matches.
                if (line.Equals("[Software Title]", StringComparison.InvariantCultureIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++)
                    {
                        line = cvaFileLines[j].Trim();
                        if (line.Equals(string.Empty))
                        {
                            break;
                        }
                        // Only the first line containing '=' after [Software Title] is used, and
                        // its value becomes Name only when the catalog gave none. Example:
                        // "US=Audio Driver" gives "Audio Driver"; a title that itself contains '='
                        // is cut at that character.
                        string[] segments = line.Split('=');
                        if(segments.Length>1)
                        {
                            if (softPaq.Name.Equals(string.Empty))
                            { 
                                softPaq.Name = segments[1];
                            }
                            break; //jump out of above for-loop
                        }
                    }
                }

                else if (line.Equals("[General]", StringComparison.InvariantCultureIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++) 
                    {
                        line = cvaFileLines[j].Trim();

                        if (line.Equals(string.Empty))
                        {
                            break;
                        }

                        // Only Category and Type are read here, matched case-insensitively;
                        // Category overwrites the catalog's value, and Type is what
                        // SetSoftpaqStatus uses to recognise ROMPAQ packages.
                        string[] segments = line.Split('=');
                        if (segments.Length > 1)
                        {
                            if (segments[0].Equals("Category", StringComparison.InvariantCultureIgnoreCase))
                            {                               
                                softPaq.Category = segments[1];
                            }
                            else if (segments[0].Equals("Type", StringComparison.InvariantCultureIgnoreCase))
                            {                                
                                softPaq.Type = segments[1];
                            }
                        }
                    }
                }
                else if (line.Equals("[DetailFileInformation]", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++)
                    {
                        line = cvaFileLines[j].Trim();

                        if (line.Equals(string.Empty))
                        {
                            break;
                        }

                        string[] lineTokens = line.Split('=');
                        if (lineTokens.Length == 2)
                        {
                            string fileName = lineTokens[0];
                            string[] fileInfoTokens = lineTokens[1].Split(',');
                            // Too few comma parts is only logged; the last part is still taken as
                            // the OS name, and the missing version parts then fail inside the try
                            // below, leaving the version unset.
                            if (fileInfoTokens.Length < 5)
                                Log.Write("The line contains the incorrect # of tokens. Expected 5. Found {0}. Line Segment={1}", fileInfoTokens.Length, lineTokens[1]);

                            string osName = fileInfoTokens[fileInfoTokens.Length - 1];
                            // Only lines whose OS token exactly equals the base or release SSM
                            // name produce a significant file; lines for other OS versions are
                            // skipped.
                            if (osName.Equals(osIdentities.BaseOS.SSM_Name) || osName.Equals(osIdentities.ServiceReleaseOS.SSM_Name))
                            {
                                string directoryPath = string.Empty;
                                string directoryVariable = string.Empty;
                                SignificantFile significantFile = new SignificantFile();
                                try
                                {
                                    // A part that is not valid hexadecimal, or a part that is
                                    // missing, leaves FileVersion at the value SignificantFile
                                    // starts with.
                                    significantFile.FileVersion = new Version(
                                    Convert.ToInt32(fileInfoTokens[1].Trim(), 16),
                                    Convert.ToInt32(fileInfoTokens[2].Trim(), 16),
                                    Convert.ToInt32(fileInfoTokens[3].Trim(), 16),
                                    Convert.ToInt32(fileInfoTokens[4].Trim(), 16));
                                }
                                catch (Exception)
                                {

                                }

                                // The directory variable is the "<...>" span of the first field; a
                                // line whose field has no such span is skipped entirely.
                                if (ParseDirectoryVariable(fileInfoTokens[0], out directoryVariable))
                                {
                                    // The variable is lowercased for expansion, but its original
                                    // casing is what gets replaced in the field.
                                    if (CVAVars.ExpandDirectoryVariable(directoryVariable.ToLower(), out directoryPath))
                                    {
                                        // Example: a field "<DRIVERS>\sub" whose variable expands
                                        // to folder F becomes F\sub, and the file name is then
                                        // joined to it.
                                        directoryPath = fileInfoTokens[0].Replace(directoryVariable, directoryPath);
                                        significantFile.FilePath = Path.Combine(directoryPath, fileName);
                                        // The file is added before its status is decided, so
                                        // SetSoftpaqStatus sees every file whose directory
                                        // expanded, including missing non-driver files whose
                                        // status is left as initialised.
                                        softPaq.SignificantFiles.Add(significantFile);
                                        if (File.Exists(significantFile.FilePath))
                                        {
                                            significantFile.FileVersionFound = Util.GetFileVersion(significantFile.FilePath);
                                            if (significantFile.FileVersion > significantFile.FileVersionFound)
                                            {
                                                significantFile.Status = SoftPaqStatus.OutOfDate;
                                            }
                                            else
                                            {
                                                significantFile.Status = SoftPaqStatus.UpToDate;
                                            }

                                        }
                                        else
                                        {
                                            // Only a file under the <DRIVERS> variable is searched
                                            // for in the driver folders when the expanded path
                                            // does not exist; other missing files keep their
                                            // initial status.
                                            if (directoryVariable.Equals("<DRIVERS>", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                string driverFilePath = string.Empty;
                                                // LocateDriverBinary receives only the file name, so
                                                // a copy found in any of its folders counts,
                                                // whatever subfolder the CVA named.
                                                if (LocateDriverBinary(Path.GetFileName(significantFile.FilePath), out driverFilePath))
                                                {
                                                    significantFile.FileVersionFound = Util.GetFileVersion(driverFilePath);
                                                    if (significantFile.FileVersion > significantFile.FileVersionFound)
                                                    {
                                                        significantFile.Status = SoftPaqStatus.OutOfDate;
                                                    }
                                                    else
                                                    {
                                                        significantFile.Status = SoftPaqStatus.UpToDate;
                                                    }
                                                }
                                                else
                                                    significantFile.Status = SoftPaqStatus.NotInstalled;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // This file was never added to SignificantFiles, so its
                                        // NotInstalled status does not reach the package status.
                                        significantFile.Status = SoftPaqStatus.NotInstalled;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Returning here ignores everything after this line, while values
                            // already set on the SoftPaq stay; ReadSoftPaqCVAs then marks the
                            // entry CVAFileNotFound.
                            Log.Write("The line contains the incorrect # of tokens. Expected 2. Found {0}. Line={1}", lineTokens.Length, line);
                            return false;
                        }
                    }
                }
                else if (line.Equals("[Devices]", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++)
                    {
                        line = cvaFileLines[j].Trim();

                        if (line.Equals(string.Empty))
                        {
                            break;
                        }

                        // Split always returns at least one part, so for every non-blank line the
                        // key, or the whole line when it has no '=', is added as a hardware id.
                        string[] segments = line.Split('=');
                        if (segments.Length >= 1)
                            softPaq.HardwareIds.Add(segments[0]);
                    }
                }
                else if (line.Equals("[Softpaq]", StringComparison.OrdinalIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++)
                    {
                        line = cvaFileLines[j].Trim();

                        if (line.Equals(string.Empty))
                        {
                            break;
                        }

                        // Keys are matched by prefix, so any key beginning with these names is
                        // taken, and the value is the text between the first and second '='.
                        if (line.StartsWith("SupersededSoftpaqNumber", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] segments = line.Split('=');
                            if (segments.Length > 1)
                                softPaq.SupersededSoftPaqId = segments[1];
                        }
                        else if (line.StartsWith("SoftPaqMD5", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] segments = line.Split('=');
                            if (segments.Length > 1)
                                softPaq.MD5= segments[1];
                        }
                    }
                }

                // Written as a separate if. After an earlier branch's inner loop, line holds the
                // last line that loop read, normally a blank one, so this test does not fire on
                // those iterations.
                if (line.Equals("[Private]", StringComparison.InvariantCultureIgnoreCase))
                {
                    for (int j = i + 1; j < cvaFileLines.Length; j++)
                    {
                        line = cvaFileLines[j].Trim();

                        if (line.Equals(string.Empty))
                        {
                            break;
                        }

                        string[] segments = line.Split('=');
                        if (segments.Length > 1)
                        {
                            // ReleaseType is the only key read from [Private]; all other lines in
                            // the section are passed over.
                            if (segments[0].Equals("Private_ReleaseType", StringComparison.InvariantCultureIgnoreCase))
                            {
                                softPaq.ReleaseType = segments[1];
                            }
                        }
                    }  
                }
            }
            // Reaching the end returns true even when no known section was found, so a file with
            // no recognised headers still counts as read.
            return true;
        }

        /// <summary>
        /// Extracts the first "&lt;...&gt;" span from a CVA path field. Example:
        /// "&lt;WINSYSDIR&gt;\drv" gives "&lt;WINSYSDIR&gt;". If '&gt;' comes before '&lt;', the
        /// negative length makes Substring throw and the result is false; with either character
        /// missing, the result is false without trying.
        /// </summary>
        private bool ParseDirectoryVariable(string fileInfoToken, out string directoryVariable)
        {
            directoryVariable = string.Empty;

            int indexOfLeftDelim = fileInfoToken.IndexOf('<');
            int indexOfRightDelim = fileInfoToken.IndexOf('>');

            if (indexOfLeftDelim == -1 || indexOfRightDelim == -1)
                return false;

            try
            {
                directoryVariable = fileInfoToken.Substring(indexOfLeftDelim, indexOfRightDelim - indexOfLeftDelim + 1);
                return true;
            }
            catch (Exception) {}
            return false;
        }
        
        /// <summary>
        /// Sets Version from VersionString for every entry, then grades it. A ROMPAQ package,
        /// matched case-insensitively on Type, compares the installed BIOS version with the package
        /// version. Any other package takes the lowest status value among its significant files,
        /// and one with no files keeps its current status.
        /// </summary>
        private void SetSoftpaqStatus(Dictionary<string, SoftPaq> softpaqs)
        {
            foreach (KeyValuePair<string, SoftPaq> pair in softpaqs)
            {
                SoftPaq softpaq = pair.Value;

                Version ver;
                // On a failed parse, Version keeps whatever value the entry already had.
                if (Util.ParseVersionString(softpaq.VersionString, out ver))
                {
                    softpaq.Version = ver;
                }

                // In this class, Type is set only from the CVA's [General] section, so a package
                // whose CVA was not read is graded by its files, not by the BIOS.
                if (softpaq.Type.Equals("ROMPAQ", StringComparison.OrdinalIgnoreCase))
                {
                    string installedBiosVersion = Util.QueryWMISingleValue("root\\CIMV2", "SELECT SMBIOSBIOSVersion FROM Win32_BIOS");
                    // The BIOS string must split on single spaces into exactly three parts, with
                    // the third taken as the version. Example: "P1 Name 02.10" gives "02.10". Any
                    // other shape is logged and leaves the status unchanged.
                    string[] tokens = installedBiosVersion.Split(' ');
                    if (tokens.Length == 3)
                    {
                        installedBiosVersion = tokens[2];
                        Version vCur;
                        // An installed version that cannot be parsed resets the status to Unknown,
                        // even if an earlier step had set another value.
                        if (Util.ParseVersionString(installedBiosVersion, out vCur))
                        {
                            if (vCur < softpaq.Version)
                                softpaq.Status = SoftPaqStatus.OutOfDate;
                            else
                                softpaq.Status = SoftPaqStatus.UpToDate;
                        }
                        else
                            softpaq.Status = SoftPaqStatus.Unknown;
                    }
                    else
                    {
                        Log.Write("Incorrect number of tokens in BIOS version string. Expected=3, Found={0}", tokens.Length);
                    }
                }
                else
                {
                    if (softpaq.SignificantFiles.Count == 0)
                    {
                        continue;
                    }
                    else
                    {
                        // The first status in order (out of date, not installed, up to date ...)
                        // of its files.
                        softpaq.Status = softpaq.SignificantFiles.Min(file => file.Status);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads ProductCatalogUpdate.xml into toolPath, trying FTP first and then HTTP, and
        /// returns the version attributes of its first ProductCatalog element. Missing attributes
        /// keep Version 0.0 or an empty date; a malformed version string throws, and the method
        /// returns false.
        /// </summary>
        private bool GetOnlineCatalogVersion(string onlineCatalogFilePath, out Version modelCatalogVersion, out Version schemaVersion, out Version toolVersion, out string dateReleased)
        {
            modelCatalogVersion = new Version();
            schemaVersion = new Version();
            toolVersion = new Version();
            dateReleased = string.Empty;

            try
            {
                // We need to know the file version of the ProductCatalogUpdate.xml
                // Assure the tool output directory is created.
                if (!Directory.Exists(onlineCatalogFilePath)) Directory.CreateDirectory(onlineCatalogFilePath);

                // Download the latest ProductCatalogUpdate.xml file.
                if (!DownloadFile("ftp://ftp.vendor.example/pub/caps-softpaq/ProductCatalogUpdate.xml"))
                {
                    Log.Write("Failed to download ftp://ftp.vendor.example/pub/caps-softpaq/ProductCatalogUpdate.xml. Trying HTTP.\n\tProductCatalog.DownloadFile");
                    if (!DownloadFile("http://ftp.vendor.example/pub/caps-softpaq/ProductCatalogUpdate.xml"))
                    {
                        Log.Write("Failed to download http://ftp.vendor.example/pub/caps-softpaq/ProductCatalogUpdate.xml. \n\tProductCatalog.DownloadFile");
                        return false;
                    }
                }
                
                // read the ProductCatalogUpdate
                string catalogUpdatePath = Path.Combine(toolPath, Path.GetFileName("ProductCatalogUpdate.xml"));
                // Path.GetFileName returns a bare file name unchanged, so catalogUpdatePath is the
                // same path that DownloadFile(string) saved to.
                FileStream fs = new FileStream(catalogUpdatePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProductCatalog")
                    {
                        if (reader.GetAttribute("CatalogVersion") != null)
                            modelCatalogVersion = new Version(reader.GetAttribute("CatalogVersion"));
                        if (reader.GetAttribute("SchemaVersion") != null)
                            schemaVersion = new Version(reader.GetAttribute("SchemaVersion"));
                        if (reader.GetAttribute("ToolVersion") != null)
                            toolVersion = new Version(reader.GetAttribute("ToolVersion"));
                        if (reader.GetAttribute("DateReleased") != null)
                            dateReleased = reader.GetAttribute("DateReleased");
                        reader.Close();
                        fs.Close();                        
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
            }

            return false;
        }

        /// <summary>
        /// Reads the same ProductCatalog attributes as GetOnlineCatalogVersion, but from a local
        /// file instead of a download; a missing file gives false without opening anything.
        /// </summary>
        private bool ReadModelCatalogXml(string catalogUpdateXmlFilePath, out Version modelCatalogVersion, out Version schemaVersion, out Version toolVersion, out string dateReleased)
        {
            modelCatalogVersion = new Version();
            schemaVersion = new Version();
            toolVersion = new Version();
            dateReleased = string.Empty;

            if (!File.Exists(catalogUpdateXmlFilePath))
            {
                return false;
            }

            try
            {
                FileStream fs = new FileStream(catalogUpdateXmlFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlReader reader = XmlReader.Create(fs);
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "ProductCatalog")
                    {
                        if (reader.GetAttribute("CatalogVersion") != null)
                            modelCatalogVersion = new Version(reader.GetAttribute("CatalogVersion"));
                        if (reader.GetAttribute("SchemaVersion") != null)
                            schemaVersion = new Version(reader.GetAttribute("SchemaVersion"));
                        if (reader.GetAttribute("ToolVersion") != null)
                            toolVersion = new Version(reader.GetAttribute("ToolVersion"));
                        if (reader.GetAttribute("DateReleased") != null)
                            dateReleased = reader.GetAttribute("DateReleased");
                        reader.Close();
                        fs.Close();
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the entries whose Category equals category, ignoring case, under their original
        /// keys. Input keys are unique, so the ContainsKey check never finds a repeat and every
        /// match is added.
        /// </summary>
        private IDictionary<string, SoftPaq> GetSoftpaqsByCategory(IDictionary<string,SoftPaq> softPaqs, string category)
        {
            IDictionary<string, SoftPaq> resultSofPaqs = new Dictionary<string, SoftPaq>();
            foreach (KeyValuePair<string, SoftPaq> pair in softPaqs)
            {
                if (pair.Value.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                    if(!resultSofPaqs.ContainsKey(pair.Key))
                        resultSofPaqs.Add(pair.Key, pair.Value);
            }
            return resultSofPaqs;
        }

    }
}
