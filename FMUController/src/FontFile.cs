using FMUDataModel;
using System;
using System.IO;

namespace FMUController
{
	/// <summary>
	/// Class for supported font file type
	/// </summary>
	public static class FontFile
	{
		private const string EXT_FRM = ".frm";
		private const string EXT_PCL = ".pcl";
		private const string EXT_PRN = ".prn";
		private const string EXT_EXP = ".exp";

		/// <summary>
		/// Checks if file path have valid print job file
		/// </summary>
		public static bool IsPrintJobFile(string filePath, ref FontData.SupportedPDLSubType pdlSubType)
		{
			bool status = false;
			if (HasExtension(filePath, EXT_PRN))
			{
				status = true;
                pdlSubType = FontData.SupportedPDLSubType.PRN_File;
			}
			if (HasExtension(filePath, EXT_EXP))
			{
				status = true;
				//Check whether file is Adobe, fontframe or PJL Exported FMU file
				string sContent = System.IO.File.ReadAllText(filePath);
				if (sContent.Contains("%!PS-Adobe") && !sContent.Contains("@PJL"))
				{
					pdlSubType = FontData.SupportedPDLSubType.EXP_PS_File;
				}
				else if (!sContent.Contains("%!PS-Adobe") && sContent.Contains("@PJL"))
				{
					pdlSubType = FontData.SupportedPDLSubType.EXP_File;
				}
				else
				{
					pdlSubType = FontData.SupportedPDLSubType.EXP_PCL_File;
				}
			}
			return status;
		}

		/// <summary>
		/// Checks whether file path have valid extension
		/// </summary>
		public static bool HasExtension(string filePath, string extension)
		{
			bool status = false;
			if (string.Equals(Path.GetExtension(filePath), extension, StringComparison.OrdinalIgnoreCase))
			{
				status = true;
			}
			return status;
		}

		/// <summary>
		/// Checks whether the file is valid and not empty.
		/// </summary>
		public static bool ValidFile(string filePath)
		{
			bool isValid = false;
			FileInfo file = new FileInfo(filePath);
			if (file.Exists && file.Length > 0)
			{
				isValid = true;
			}
			return isValid;
		}
	}
}
