/*
 * Describes one file to upload in a multipart form post: the form field name, the file's path, and
 * a MIME type chosen from the file's extension. Form's multipart submit builds one for each named
 * file input, taking the path from that input's query value. The two-argument constructor fills
 * the fallback table, then looks up the lowercased extension in the Windows registry's MIME
 * content-type database. It uses the built-in table only if that lookup throws
 * NullReferenceException, and otherwise defaults to application/octet-stream. The three-argument
 * constructor runs the same steps and then overrides the type, and all fields are readonly and set
 * only in constructors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Atom.Web
{
	public class FormFile
	{
		private readonly string location;
		/// <summary>
		/// Extension-to-type table keyed by lowercase extension with its leading dot, filled per
		/// instance by CreateMimeLookup and read only as the constructor's fallback.
		/// </summary>
		private readonly Dictionary<string, string> mimeLookup;
		private readonly string mimeType;
		private readonly string name;

		public FormFile(string name, string location)
		{
			mimeLookup = new Dictionary<string, string>();
			this.name = name;
			this.location = location;

			var info = new FileInfo(location);
			// FileInfo.Extension keeps the dot, so "photo.JPG" gives ".jpg", the form the table's
			// keys use; a path with no extension gives an empty string, which matches no key and
			// ends at the default type.
			string extension = info.Extension.ToLower(CultureInfo.InvariantCulture);
			CreateMimeLookup();
			try
			{
				using RegistryKey contentTypeKey =
					Registry.ClassesRoot.OpenSubKey("MIME\\Database\\Content Type");
				// Every content-type subkey is visited without stopping at a match, so when
				// several list the same extension the last one enumerated wins.
				foreach (string contentType in contentTypeKey.GetSubKeyNames())
				{
					using RegistryKey subKey = contentTypeKey.OpenSubKey(contentType);
					// A subkey with no Extension value yields null, which never equals the
					// extension string.
					var registryExtension = (string) subKey.GetValue("Extension");
					if (registryExtension == extension)
					{
						mimeType = contentType;
					}
				}
			}
			catch (NullReferenceException)
			{
				// Reached only when the registry walk throws NullReferenceException, for example
				// when the Content Type key is absent and OpenSubKey returns null; a walk that
				// finishes without a match skips the table.
				try
				{
					mimeType = mimeLookup[extension];
				}
				catch (KeyNotFoundException)
				{
				}
			}

			// An extension found in neither source falls back to the generic binary type, so this
			// constructor never leaves MimeType null.
			if (mimeType == null)
			{
				mimeType = "application/octet-stream";
			}
		}

		public FormFile(string name, string location, string mimeType) : this(name, location)
		{
			// The chained constructor has already run the full lookup; this assignment replaces
			// its result with whatever the caller passed, null included.
			this.mimeType = mimeType;
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated key, so each extension may appear only once here.
		/// </summary>
		private void CreateMimeLookup()
		{
			mimeLookup.Add(".a", "application/octet-stream");
			mimeLookup.Add(".ai", "application/postscript");
			mimeLookup.Add(".aif", "audio/x-aiff");
			mimeLookup.Add(".aifc", "audio/x-aiff");
			mimeLookup.Add(".aiff", "audio/x-aiff");
			mimeLookup.Add(".arc", "application/octet-stream");
			mimeLookup.Add(".au", "audio/basic");
			mimeLookup.Add(".avi", "application/x-troff-msvideo");
			mimeLookup.Add(".bcpio", "application/x-bcpio");
			mimeLookup.Add(".bin", "application/octet-stream");
			mimeLookup.Add(".c", "text/plain");
			mimeLookup.Add(".c++", "text/plain");
			mimeLookup.Add(".cc", "text/plain");
			mimeLookup.Add(".cdf", "application/x-netcdf");
			mimeLookup.Add(".cpio", "application/x-cpio");
			mimeLookup.Add(".djv", "image/x-djvu");
			mimeLookup.Add(".djvu", "image/x-djvu");
			mimeLookup.Add(".dump", "application/octet-stream");
			mimeLookup.Add(".dvi", "application/x-dvi");
			mimeLookup.Add(".eps", "application/postscript");
			mimeLookup.Add(".etx", "text/x-setext");
			mimeLookup.Add(".exe", "application/octet-stream");
			mimeLookup.Add(".gif", "image/gif");
			mimeLookup.Add(".gtar", "application/x-gtar");
			mimeLookup.Add(".gz", "application/octet-stream");
			mimeLookup.Add(".h", "text/plain");
			mimeLookup.Add(".hdf", "application/x-hdf");
			mimeLookup.Add(".hqx", "application/octet-stream");
			mimeLookup.Add(".htm", "text/html");
			mimeLookup.Add(".html", "text/html");
			mimeLookup.Add(".iw4", "image/x-iw44");
			mimeLookup.Add(".iw44", "image/x-iw44");
			mimeLookup.Add(".ief", "image/ief");
			mimeLookup.Add(".java", "text/plain");
			mimeLookup.Add(".jfif", "image/jpeg");
			mimeLookup.Add(".jfif-tbnl", "image/jpeg");
			mimeLookup.Add(".jpe", "image/jpeg");
			mimeLookup.Add(".jpeg", "image/jpeg");
			mimeLookup.Add(".jpg", "image/jpeg");
			mimeLookup.Add(".latex", "application/x-latex");
			mimeLookup.Add(".man", "application/x-troff-man");
			mimeLookup.Add(".me", "application/x-troff-me");
			mimeLookup.Add(".mime", "message/rfc822");
			mimeLookup.Add(".mov", "video/quicktime");
			mimeLookup.Add(".movie", "video/x-sgi-movie");
			mimeLookup.Add(".mpe", "video/mpeg");
			mimeLookup.Add(".mpeg", "video/mpeg");
			mimeLookup.Add(".mpg", "video/mpeg");
			mimeLookup.Add(".ms", "application/x-troff-ms");
			mimeLookup.Add(".mv", "video/x-sgi-movie");
			mimeLookup.Add(".nc", "application/x-netcdf");
			mimeLookup.Add(".o", "application/octet-stream");
			mimeLookup.Add(".oda", "application/oda");
			mimeLookup.Add(".pbm", "image/x-portable-bitmap");
			mimeLookup.Add(".pdf", "application/pdf");
			mimeLookup.Add(".pgm", "image/x-portable-graymap");
			mimeLookup.Add(".pl", "text/plain");
			mimeLookup.Add(".pnm", "image/x-portable-anymap");
			mimeLookup.Add(".ppm", "image/x-portable-pixmap");
			mimeLookup.Add(".ps", "application/postscript");
			mimeLookup.Add(".qt", "video/quicktime");
			mimeLookup.Add(".ras", "image/x-cmu-rast");
			mimeLookup.Add(".rgb", "image/x-rgb");
			mimeLookup.Add(".roff", "application/x-troff");
			mimeLookup.Add(".rtf", "application/rtf");
			mimeLookup.Add(".rtx", "application/rtf");
			mimeLookup.Add(".saveme", "application/octet-stream");
			mimeLookup.Add(".sh", "application/x-shar");
			mimeLookup.Add(".shar", "application/x-shar");
			mimeLookup.Add(".snd", "audio/basic");
			mimeLookup.Add(".src", "application/x-wais-source");
			mimeLookup.Add(".sv4cpio", "application/x-sv4cpio");
			mimeLookup.Add(".sv4crc", "application/x-sv4crc");
			mimeLookup.Add(".t", "application/x-troff");
			mimeLookup.Add(".tar", "application/x-tar");
			mimeLookup.Add(".tex", "application/x-tex");
			mimeLookup.Add(".texi", "application/x-texinfo");
			mimeLookup.Add(".texinfo", "application/x-texinfo");
			mimeLookup.Add(".text", "text/plain");
			mimeLookup.Add(".tif", "image/tiff");
			mimeLookup.Add(".tiff", "image/tiff");
			mimeLookup.Add(".tr", "application/x-troff");
			mimeLookup.Add(".tsv", "text/tab-separated-values");
			mimeLookup.Add(".txt", "text/plain");
			mimeLookup.Add(".ustar", "application/x-ustar");
			mimeLookup.Add(".uu", "application/octet-stream");
			mimeLookup.Add(".wav", "audio/x-wav");
			mimeLookup.Add(".wsrc", "application/x-wais-source");
			mimeLookup.Add(".xbm", "image/x-xbitmap");
			mimeLookup.Add(".xpm", "image/x-xpixmap");
			mimeLookup.Add(".xwd", "image/x-xwindowdump");
			mimeLookup.Add(".z", "application/octet-stream");
			mimeLookup.Add(".zip", "application/zip");
		}

		public string Location
		{
			get { return location; }
		}

		public string MimeType
		{
			get { return mimeType; }
		}

		public string Name
		{
			get { return name; }
		}
	}
}
