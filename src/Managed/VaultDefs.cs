/*
 * Holds the string constants shared by the path and filter code, such as the vault and local path
 * delimiters and the default vault root. The fields are static but not readonly, so an assignment
 * changes them for every user.
 */
namespace WelnoVik
{
	/// <summary>
	/// Shared path delimiters, file names and explorer filter strings.
	/// </summary>
	public class VaultDefs
	{
		public VaultDefs()
		{
		}

		public static string VIRTUAL_PATH_DELIM = "/";
		/// <summary>
		/// This is a backslash on Windows. VaultWorkspace swaps it with VIRTUAL_PATH_DELIM when it
		/// converts between local and vault paths.
		/// </summary>
		public static string PATH_DELIM = System.IO.Path.DirectorySeparatorChar.ToString();
		public static string UNC_START = "\\\\";
		public static string DEFAULT_VAULT_ROOT = "$";
		public static string WELNOVIK_INI_FILE = "WelnoVik.ini";
		public static string EXPLORER_FILTER_DELIM = ";";
		public static string EXPLORER_FILTER_PREFIX = "*";
		public static string EXPLORER_FILTER_ALL_FILES = "*.*";
		public static string EXPLORER_FILTER_EXT = ".";
		public static string DWF_EXT = ".dwf";
	}
}
