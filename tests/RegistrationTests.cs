/*
 * Registers the add-in loader assembly through ArcMap.Host, then checks for each listed class that
 * its CLSID key under HKEY_CLASSES_ROOT has the category subkey and an InprocServer32 CodeBase. It
 * then unregisters and checks that both are gone. The two halves run in order, so the removal
 * checks depend on the registration having written the entries first.
 */
using System;
using System.IO;
using ESRI.ArcGIS.ADF.CATIDs;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// The loader's classes (extension, toolbar, publish, web editor and help commands) with the
        /// component category each registers under.
        /// </summary>
        private static readonly string[,] classes =
        {
            { "{7DCF50A1-39F9-42F7-B05A-0D7E66F5A761}", MxCATIDs.MxExtension },
            { "{EE0B89AD-3AE9-4C11-BFEC-59E0BB26C710}", MxCATIDs.MxCommandBars },
            { "{57DCDE1F-061B-4BEE-81CF-A042CF975F1A}", MxCATIDs.MxCommands },
            { "{57DCDE1F-061B-4BEE-81CF-A042CF975F1B}", MxCATIDs.MxCommands },
            { "{57DCDE1F-061B-4BEE-81CF-A042CF975F1C}", MxCATIDs.MxCommands }
        };

        [Fact]
        public void RegisterWritesCategoriesAndCodeBaseAndUnregisterRemovesThem()
        {
            string loader = Path.Combine(TestPaths.InstallDir, "PublishToVelvoNixAddInLoader.dll");

            ArcMap.Host.Register(loader);
            // GetLength(0) counts the rows, five here; each row pairs a CLSID with the category it
            // must appear under.
            for (int i = 0; i < classes.GetLength(0); i++)
                using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classes[i, 0]))
                {
                    Assert.NotNull(key.OpenSubKey(@"Implemented Categories\" + classes[i, 1]));
                    // Uri turns the loader's file path into its file URI, which is the exact
                    // string the CodeBase value must hold.
                    Assert.Equal(new Uri(loader).AbsoluteUri, key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }

            ArcMap.Host.Unregister(loader);
            for (int i = 0; i < classes.GetLength(0); i++)
                using (var key = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classes[i, 0]))
                {
                    // The CLSID and InprocServer32 keys are expected to remain, since both are
                    // opened without a null check; only the category subkey and the CodeBase value
                    // must be removed.
                    Assert.Null(key.OpenSubKey(@"Implemented Categories\" + classes[i, 1]));
                    Assert.Null(key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
        }
    }
}
