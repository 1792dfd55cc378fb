/*
 * Checks helper routines. LoadExcelPrintParamsFromJSON picks the excelPrintParameterSetting entry
 * from a JSON array of settings. It returns null for XML, for empty text, and for an array that
 * lacks that entry. The client data provider reads these settings when they are stored for the
 * form, while the server provider returns null for a form with none stored. The tests also cover
 * ToZipFile, LoadXmlSafely and the case-insensitive IsContained extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Kingdee.BOS.ExcelPrint.Core;
using Kingdee.BOS.ExcelPrint.Core.Export.DataProvider;
using Xunit;

namespace ExcelPrint.Core.Tests
{
    /// <summary>Jobs 11 and 12: print settings, zip and XML helpers.</summary>
    public class HelperJobTests
    {
        /// <summary>
        /// Two settings entries, of which only the second is the Excel print one, holding
        /// intervalRow 3.
        /// </summary>
        private const string Settings = "[{\"key\":\"other\",\"value\":1},{\"key\":\"excelPrintParameterSetting\",\"intervalRow\":3}]";

        [Fact]
        public void PrintSettings_AreTheExcelPrintEntryOrNull()
        {
            var setting = ExcelPrintUtils.LoadExcelPrintParamsFromJSON(Settings);
            // The parsed integer comes back as a long, so it is compared with 3L.
            Assert.Equal(3L, setting["intervalRow"]);
            Assert.Null(ExcelPrintUtils.LoadExcelPrintParamsFromJSON("<Root />"));
            Assert.Null(ExcelPrintUtils.LoadExcelPrintParamsFromJSON(""));
            Assert.Null(ExcelPrintUtils.LoadExcelPrintParamsFromJSON("[{\"key\":\"other\"}]"));

            var host = new SampleHost();
            host.Ctx.Store.PrintSettings[SampleHost.FormId] = Settings;
            Assert.Equal(3L, new DataProviderOnClient(host.Ctx, SampleHost.FormId).GetExcelPrintSetting(SampleHost.FormId, 7)["intervalRow"]);
            Assert.Null(new DataProviderOnServer(host.Ctx, SampleHost.FormId).GetExcelPrintSetting("BD_Customer", 7));
        }

        [Fact]
        public void ToZipFile_WritesAReadableZipOfTheEntries()
        {
            // Entry order and bytes are kept: b.txt holds 66 and 67, which read back as BC.
            var zip = ExcelPrintUtils.ToZipFile(new List<Tuple<string, byte[]>> { Tuple.Create("a.txt", new byte[] { 65 }), Tuple.Create("b.txt", new byte[] { 66, 67 }) });

            using (var archive = new ZipArchive(new MemoryStream(zip)))
            {
                Assert.Equal(new[] { "a.txt", "b.txt" }, archive.Entries.Select(e => e.FullName));
                Assert.Equal("BC", new StreamReader(archive.GetEntry("b.txt").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void LoadXmlSafely_RefusesADtd()
        {
            Assert.Equal("b", ExcelPrintUtils.LoadXmlSafely("<a><b/></a>").DocumentElement.FirstChild.Name);
            // A document with a DOCTYPE and an internal entity must throw XmlException instead of
            // expanding the entity.
            Assert.Throws<XmlException>(() => ExcelPrintUtils.LoadXmlSafely("<!DOCTYPE a [<!ENTITY x \"y\">]><a>&x;</a>"));
        }

        [Fact]
        public void IsContained_IgnoresCase()
        {
            Assert.True("rmb".IsContained("Dollar", "RMB"));
            // Only whole values match: RMBX does not match RMB, and a null list gives false.
            Assert.False("RMBX".IsContained("Dollar", "RMB"));
            Assert.False("RMB".IsContained(null));
        }
    }
}
