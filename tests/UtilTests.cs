/*
 * Checks that Util.Zip.ZipFiles writes a valid archive from a list of files and leaves out a file
 * that does not exist. It also checks that Util.adjustWhereExpression removes double quotes around
 * names and turns decimal commas into points only under a culture that uses commas. Each culture
 * runs in its own AppDomain, and the input and result are passed through domain data.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using PublishToVelvoNixAddIn;
using Xunit;

namespace Tests
{
    public class UtilTests
    {
        [Fact]
        public void ZipFilesWritesAnArchiveWhoseEntriesReadBack()
        {
            // The GUID in "N" format gives each run its own folder, which is deleted at the end.
            string dir = Path.Combine(Path.GetTempPath(), "ziptest" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A fixed seed makes the 100000 bytes repeatable while still letting the byte-for-byte
            // comparison catch corrupted entry data.
            var big = new byte[100000];
            new Random(1).NextBytes(big);
            File.WriteAllBytes(Path.Combine(dir, "roads.shp"), big);
            File.WriteAllText(Path.Combine(dir, "roads.dbf"), "attributes");
            string zip = Path.Combine(dir, "out.zip");
            var files = new[] { new FileInfo(Path.Combine(dir, "roads.shp")), new FileInfo(Path.Combine(dir, "roads.dbf")), new FileInfo(Path.Combine(dir, "missing.prj")) };

            // missing.prj does not exist, yet ZipFiles is expected to return true and write only
            // the two existing files.
            Assert.True(Util.Zip.ZipFiles(files, zip));

            using (var archive = new ZipFile(zip))
            {
                // Passing true to TestArchive also checks each entry's data against its stored
                // CRC, not only the headers.
                Assert.True(archive.TestArchive(true));
                Assert.Equal(2, archive.Count);
                Assert.Equal(big, read(archive, "roads.shp"));
                Assert.Equal("attributes", System.Text.Encoding.ASCII.GetString(read(archive, "roads.dbf")));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void AdjustWhereExpressionDropsQuotesAndFixesDecimalCommasOnlyUnderACommaCulture()
        {
            // The commas inside 'a,1,2' must survive under both cultures because they are part of
            // a quoted string, not decimal separators.
            string expr = "\"POP\" > 1,5 AND \"NAME\" = 'a,1,2' AND AREA <= 20,25";
            Assert.Equal("POP > 1.5 AND NAME = 'a,1,2' AND AREA <= 20.25", adjustUnder("de-DE", expr));
            Assert.Equal("POP > 1,5 AND NAME = 'a,1,2' AND AREA <= 20,25", adjustUnder("en-US", expr));
        }

        private static byte[] read(ZipFile archive, string name)
        {
            using (var stream = archive.GetInputStream(archive.GetEntry(name)))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        /// <summary>
        /// Util reads the culture once, when first used, so each culture gets a fresh domain whose
        /// thread culture is set before Util is touched.
        /// </summary>
        private static string adjustUnder(string culture, string expr)
        {
            AppDomain domain = AppDomain.CreateDomain(culture, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("culture", culture);
                domain.SetData("expr", expr);
                // DoCallBack runs the static method inside the new domain; the culture and the
                // expression go in through SetData and the result comes back through GetData.
                domain.DoCallBack(adjustInDomain);
                return (string)domain.GetData("result");
            }
            finally
            {
                // Unloading the domain also discards Util's cached culture, so the next culture
                // starts fresh.
                AppDomain.Unload(domain);
            }
        }

        private static void adjustInDomain()
        {
            AppDomain current = AppDomain.CurrentDomain;
            // The thread's culture is saved here and restored in the finally block, even if the
            // call throws.
            CultureInfo saved = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo((string)current.GetData("culture"));
                current.SetData("result", Util.adjustWhereExpression((string)current.GetData("expr")));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
