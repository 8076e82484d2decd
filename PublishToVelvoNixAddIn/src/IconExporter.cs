/*
 * Renders an ArcObjects marker symbol into a square PNG in one temporary folder per session. The
 * file is named after the MD5 hash of the rendered image, so identical renderings share one file.
 * ExportMarkerSymbol moves onto the form's thread and sizes the bitmap from the symbol and its
 * mask. It draws a copy of the symbol at the centre through a SimpleDisplay on the bitmap's device
 * context, then hashes the image bytes and saves. ReadyIcons lists the files written so far and
 * ClearTemp deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Display;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace PublishToVelvoNixAddIn {
    public static class IconExporter {
        
        public static string IconsDir { get { return iconsDir; } }

        /// <summary>
        /// Fixed when the type is first used, so every icon in the process goes to the same folder.
        /// </summary>
        private static string iconsDir = string.Format("{0}_icons{1}", Path.GetTempPath(), DateTime.Now.Ticks);

        /// <summary>
        /// Gives an empty list until the first icon has been saved and the folder exists.
        /// </summary>
        public static List<string> ReadyIcons {
            get {
                List<string> files = new List<string>();
                if (Directory.Exists(iconsDir))
                    files = Directory.GetFiles(iconsDir).ToList();
                return files;
            }
        }

        private static double ratio = 1.3333333333333333; // 1 pt = 1.3(3) px
        /// <summary>
        /// When true, ExportMarkerSymbol returns the icon name without saving the file.
        /// </summary>
        public static bool DummyExport = false;

        public static string ExportMarkerSymbol(IMarkerSymbol symbol) {
            if (ControlSync.Form.InvokeRequired) {
                return (string)ControlSync.Form.Invoke(new Func<IMarkerSymbol, string>(ExportMarkerSymbol), new object[] { symbol });
            }

            double size = symbol.Size;

            // Mask?
            IMask m = symbol as IMask;
            // A mask draws a halo on both sides of the marker. For example, size 10 with MaskSize
            // 2 and an outline width of 1 gives 10 + 4 + 2 = 16 points.
            if (m != null && m.MaskStyle != esriMaskStyle.esriMSNone) {
                size += 2 * m.MaskSize;
                if (m.MaskSymbol.Outline != null) {
                    size += 2 * m.MaskSymbol.Outline.Width;
                }
            }
            // make image size odd
            int bmpsize = (int)Math.Ceiling(size * ratio) + 2;
            // For example, 16 points × 1.333 = 21.33, ceiling 22, plus 2 gives 24, which is even,
            // so it becomes 25. The midpoint 12.5 then falls in the middle of the centre pixel.
            if (bmpsize % 2 == 0)
                ++bmpsize;

            double midpoint = bmpsize / 2d;

            // Create bitmap
            Bitmap bmp = new Bitmap(bmpsize, bmpsize);
            bmp.GetHbitmap(Color.Transparent);
            Graphics g = Graphics.FromImage(bmp);
            
            // The display receives a copy, so the caller's symbol object is not the one handed to
            // SetSymbol.
            ISymbol symCopy = ((IObjectCopy)new ObjectCopyClass()).Copy(symbol) as ISymbol;

            IEnvelope env = new EnvelopeClass() {
                XMin = 0,
                XMax = bmp.Width,
                YMin = 0,
                YMax = bmp.Height
            };
            // Bounds and visible bounds both equal the bitmap extent, so the point at (midpoint,
            // midpoint) is drawn at the bitmap's centre.
            IDisplay d = new SimpleDisplayClass();
            d.DisplayTransformation.Units = esriUnits.esriPoints;
            d.DisplayTransformation.Bounds = env;
            d.DisplayTransformation.VisibleBounds = env;

            // Point
            IPoint p = new PointClass();
            p.PutCoords(midpoint, midpoint);

            // Start drawing on bitmap
            d.StartDrawing(g.GetHdc().ToInt32(), (short)esriScreenCache.esriNoScreenCache);
            d.SetSymbol(symCopy);
            d.DrawPoint(p);
            d.FinishDrawing();
            g.ReleaseHdc();
            g.Dispose();
            
            string path = null;

            // Calculate md^5 checksum
            ImageConverter conv = new ImageConverter();
            // ImageConverter turns the bitmap into an encoded byte array; those bytes, not the
            // symbol's properties, decide the hash.
            byte[] data = conv.ConvertTo(bmp, typeof(byte[])) as byte[];
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
            byte[] hash = md5Provider.ComputeHash(data);
            StringBuilder sBuilder = new StringBuilder();
            // Two lowercase hex digits per byte turn the 16-byte MD5 into a 32-character name
            // part.
            for (int i = 0; i < hash.Length; i++) {
                sBuilder.Append(hash[i].ToString("x2"));
            }

            // make path
            string name = getIconName(sBuilder.ToString(), out path);

            // This early return does not reach the finally below, so the bitmap is disposed here.
            if (DummyExport) {
                bmp.Dispose();
                return name;
            }

            // Save image
            try {
                if (!Directory.Exists(iconsDir)) {
                    Directory.CreateDirectory(iconsDir);
                }

                // Overwrites any file at the same path, which by construction holds the same
                // image. The name, not the full path, is returned, and null is returned when the
                // save fails.
                bmp.Save(path, ImageFormat.Png);
                return name;
            } catch (Exception) {
                return null;
            } finally {
                bmp.Dispose();
            }
        }

        public static bool ClearTemp() {
            try {
                DirectoryInfo di = new DirectoryInfo(iconsDir);
                if (di.Exists) {
                    di.Delete(true);
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Builds "symbol_&lt;hash&gt;.png" and sets path to that name inside the icons folder.
        /// </summary>
        private static string getIconName(string namePrefix, out string path) {
            string name = string.Format("symbol_{0}.png", namePrefix);
            path = Path.Combine(iconsDir, name);
            return name;
        }
    }
}
