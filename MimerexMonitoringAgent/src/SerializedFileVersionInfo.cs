/*
 * Copies six version-resource strings from a FileVersionInfo into public serializable fields.
 * Because the type is marked obsolete as an error, any code that references it fails to compile.
 */
using System;
using System.Diagnostics;
namespace Mimerex.Monitoring.Agent {
	[Obsolete("Use FileVersionInfo", true)]
	[Serializable]
	public class SerializedFileVersionInfo {
		public string FileVersion = "";
		public string LegalCopyright = "";
		public string ProductName = "";
		public string ProductVersion = "";
		public string CompanyName = "";
		public string OriginalFileName = "";
		public SerializedFileVersionInfo(FileVersionInfo infoFile) {
			FileVersion = infoFile.FileVersion;
			LegalCopyright = infoFile.LegalCopyright;
			ProductName = infoFile.ProductName;
			ProductVersion = infoFile.ProductVersion;
			CompanyName = infoFile.CompanyName;
			OriginalFileName = infoFile.OriginalFilename;
		}
	}
}
