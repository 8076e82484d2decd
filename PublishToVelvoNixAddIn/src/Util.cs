/*
 * Static helpers shared by the add-in: JSON and ArcGIS unit conversion, zip packaging, MD5 hex
 * hashing, reflection reads of properties and enum descriptions, and rewriting of where clauses
 * for the API. The MD5 instance, the random generator and the culture check are created once, when
 * the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;
using ESRI.ArcGIS.esriSystem;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;

namespace PublishToVelvoNixAddIn
{
	public static class Util
	{
		private static MD5 md5 = MD5.Create();
		public static Random Rand = new Random();
		
		/// <summary>
		/// Matches a comma between two runs of digits and keeps surrounding spaces inside the
		/// groups, as in " 12,30 ". The replacement $1.$2 turns that comma into a dot.
		/// </summary>
		private static Regex rgx = new Regex(@"(\s*\d+),(\d+\s*)", RegexOptions.Compiled);
		
		/// <summary>
		/// Read once from whichever thread first uses Util, so a later change of culture is not
		/// picked up.
		/// </summary>
		private static bool hasCommaNumberDecimalSeparator = System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",";
		
		public static string toJsonString(this Object o)
		{
			return JsonConvert.SerializeObject(o, Formatting.None);
		}
		
		/// <summary>
		/// Units other than feet, meters, decimal degrees and yards are all reported as "meter".
		/// </summary>
		public static string convertUnit(esriUnits unit)
		{
			switch (unit) {
				case esriUnits.esriFeet: return "foot";
				case esriUnits.esriMeters: return "meter";
				case esriUnits.esriDecimalDegrees: return "degree";
				case esriUnits.esriYards: return "yard";
				default: return "meter";
			}
		}
		
		public static class Zip
		{
			/// <summary>
	        /// Compression Level of file to Zip
	        /// 0-9
	        /// 9 = Highest Level of Compression
	        /// </summary>
	        public static int ZipLevel { get; set; }

	        /// <summary>
	        /// Function to Zip multiple file at once
	        /// </summary>
	        /// <param name="files">List of Files</param>
	        /// <param name="outputFileName">Output File name</param>
	        /// <returns>True if Zipping successful</returns>
	        public static bool ZipFiles(FileInfo[] files, string outputFileName)
	        {
	            // Each existing file is read twice: first to compute its CRC-32 for the entry
	            // header, then again after seeking back to copy its bytes. Files that do not exist
	            // are skipped, and each entry is named by the file name only.
	            Crc32 crc = new Crc32();
	            ZipOutputStream zipOutputStream = null;
	            try
	            {
	                using (zipOutputStream = new ZipOutputStream(File.Create(outputFileName)))
	                {
	                    // ZipLevel stays 0 until it is assigned.
	                    zipOutputStream.SetLevel(ZipLevel);
	                    byte[] buffer = new byte[32768];
	                    foreach (FileInfo file in files.ToList())
	                    {
	                        if (file.Exists)
	                        {
	                            ZipEntry entry = new ZipEntry(ZipEntry.CleanName(file.Name));
	                            entry.DateTime = file.LastWriteTime;
	                            entry.Size = file.Length;

	                            using (FileStream fs = file.OpenRead())
	                            {
	                                crc.Reset();
									long fileLength = fs.Length;
	                                // Counts down by the bytes actually read, so a short final
	                                // read, say 100 bytes after full 32768-byte blocks, ends the
	                                // loop exactly.
	                                while (fileLength > 0)
	                                {
										int bytesRead = fs.Read(buffer, 0, buffer.Length);
	                                    crc.Update(new ArraySegment<byte>(buffer, 0, bytesRead));
										fileLength -= bytesRead;
	                                }
	                                entry.Crc = crc.Value;
	                                zipOutputStream.PutNextEntry(entry);
	                                fileLength = fs.Length;
	                                fs.Seek(0, SeekOrigin.Begin);
	                                while (fileLength > 0)
	                                {
										int bytesRead = fs.Read(buffer, 0, buffer.Length);
	                                    zipOutputStream.Write(buffer, 0, bytesRead);
										fileLength -= bytesRead;
	                                }
	                            }
	                        }
	                    }
	                    zipOutputStream.Finish();
	                }
	                return true;
	            }
	            catch (Exception)
	            {
	                // Any exception, for example from an unreadable input, gives false, and the
	                // output file that File.Create made stays on disk.
	                return false;
	            }
	            finally 
	            {
	                if (zipOutputStream != null)
	                    zipOutputStream.Close();
	            }
	        }
		}
		
		/// <summary>
		/// Hashes the ASCII bytes of str, so every non-ASCII character becomes '?' first, and
		/// returns 32 lowercase hex characters. A null input gives null.
		/// </summary>
		public static string getMd5Hash(string str)
	    {
	        if (str != null) {
	        	byte[] bytes = Encoding.ASCII.GetBytes(str);

		        byte[] data = md5.ComputeHash(bytes);

		        StringBuilder sBuilder = new StringBuilder();
		        foreach (byte i in data) 
		        {
		            sBuilder.Append(i.ToString("x2"));
		        }

		        return sBuilder.ToString();
	        }
	        
	        return null;
	    }
		
		/// <summary>
		/// Reads a public instance property by name through reflection, which also works for
		/// anonymous objects such as the one GcRest.CreateApiKey returns. Returns null when no such
		/// property exists.
		/// </summary>
		public static object getProperty(this Object o, string property)
		{
			PropertyInfo prop = o.GetType().GetProperty(property);
			if (prop == null)
				return null;
			return prop.GetValue(o, null);
		}
		
		/// <summary>
		/// Typed form: it returns default(T) when the property is missing, and the cast throws when
		/// the value is not a T.
		/// </summary>
		public static T getProperty<T>(this Object o, string property)
		{
			PropertyInfo prop = o.GetType().GetProperty(property);
			if (prop == null)
				return default(T);
			return (T)prop.GetValue(o, null);
		}
		
		/// <summary>
		/// Returns the text of the member's first DescriptionAttribute. It falls back to the member
		/// name, or for a value with no named member, to its number as ToString gives it.
		/// </summary>
		public static string GetDescription(this PublishTask.PublishTaskStatus enumerationValue)
		{
			Type type = enumerationValue.GetType();
			
			MemberInfo[] memberInfo = type.GetMember(enumerationValue.ToString());
			
			if (memberInfo != null && memberInfo.Length > 0)
			{
				object[] attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute),false);
				
				if (attrs != null && attrs.Length > 0)
				{
					return ((DescriptionAttribute)attrs[0]).Description;
				}
			}
			
			return enumerationValue.ToString();
		}
		
		/// <summary>
		/// Removes double quotes. Then, only under a comma-decimal culture, it turns commas between
		/// digits into dots outside single-quoted literals. So "a = 1,5 AND b = 'x 2,3'" becomes "a
		/// = 1.5 AND b = 'x 2,3'".
		/// </summary>
		public static string adjustWhereExpression(string s)
		{
			// remove any string quotes
			s = s.Replace("\"", "");
			
			// replace any comma decimal separator with a dot as required by the api
			if (hasCommaNumberDecimalSeparator) {
				const string replPattern = "$1.$2";
				// ignore strings
				Match m = Regex.Match(s, "'[^']*'");
				// prevIdx marks the end of the last literal copied, so each gap from prevIdx up to
				// the next match goes through rgx before that match is appended unchanged.
				int prevIdx = 0;
				string newS = "";
				while (m.Success) {
					newS += rgx.Replace(s.Substring(prevIdx, m.Index - prevIdx), replPattern) + m.Value;
					prevIdx = m.Index + m.Length;
					m = m.NextMatch();
		        }
		        newS += rgx.Replace(s.Substring(prevIdx, s.Length - prevIdx), replPattern);
		        
		        s = newS;
			}
			
	        return s;
		}
	}
}
