/*
 * Maps local files to vault paths and back through a list of entries, each pairing a local
 * directory with a vault root. Entry 0 is the main workspace; it starts with the default root and
 * an empty directory and is changed through SetWorkspace and SetRoot, while AddLibraryWorkspace
 * appends further entries. Local to vault conversion picks the first entry, counting up from 0,
 * whose directory prefixes the file name, ignoring case. Vault to local conversion picks the last
 * added entry whose root matches, ending with the main one.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;

namespace WelnoVik
{
	/// <summary>
	/// A local workspace directory and the vault root it maps to.
	/// </summary>
	public class WorkspaceEntry
	{
		public string	mWorkspace;
		public string	mVaultRoot;

		public WorkspaceEntry()
		{
		}
	}

	/// <summary>
	/// Keeps the main workspace (entry 0) and any library workspaces.
	/// </summary>
	public class VaultWorkspace
	{
		#region Member Variables

		private ArrayList	mWorkspaces;
		/// <summary>
		/// The flag is stored by SetWorkspace and read back by IsEnforced. No conversion here
		/// consults it.
		/// </summary>
		private bool		mEnforced;

		#endregion

		#region Constructor

		public VaultWorkspace()
		{
			WorkspaceEntry entry = null;

			mWorkspaces = new ArrayList();

			entry = new WorkspaceEntry();
			entry.mVaultRoot = VaultDefs.DEFAULT_VAULT_ROOT;
			// With an empty directory, RemoveWorkspace tests for the separator alone as the
			// prefix. On Windows, that means any name starting with a backslash matches entry 0.
			entry.mWorkspace = "";
			mWorkspaces.Add(entry);

			mEnforced = false;
		}

		#endregion

		public void SetWorkspace(string strWorkspace, bool bEnforced)
		{
			WorkspaceEntry entry = GetWorkspaceEntry(0);
			entry.mWorkspace = strWorkspace;
			mEnforced = bEnforced;
		}

		public void SetRoot(string strRoot)
		{
			WorkspaceEntry entry = GetWorkspaceEntry(0);
			entry.mVaultRoot = strRoot;
		}

		public string GetRoot()
		{
			WorkspaceEntry entry = GetWorkspaceEntry(0);
			return entry.mVaultRoot;
		}

		public string GetWorkspace()
		{
			WorkspaceEntry entry = GetWorkspaceEntry(0);
			return entry.mWorkspace;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsEnforced()
		{
			return mEnforced;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool Exists()
		{
			WorkspaceEntry entry = GetWorkspaceEntry(0);
			DirectoryInfo dirInfo = new DirectoryInfo(entry.mWorkspace);

			return dirInfo.Exists;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool AddLibraryWorkspace(string strWorkspace, string strVaultRoot)
		{
			WorkspaceEntry entry = null;

			if (strWorkspace == null || strVaultRoot == null)
				return false;

			entry = new WorkspaceEntry();
			entry.mVaultRoot = strVaultRoot;
			entry.mWorkspace = strWorkspace;
			mWorkspaces.Add(entry);

			return true;
		}

		/// <summary>
		/// This is the count minus the main entry, so it is 0 until AddLibraryWorkspace is called.
		/// </summary>
		public int NumLibraryWorkspaces()
		{
			// entry 0 is the main workspace
			return mWorkspaces.Count - 1;
		}

		public WorkspaceEntry GetLibraryWorkspace(int iIndex)
		{
			return GetWorkspaceEntry(iIndex + 1);
		}

		/// <summary>
		/// Cuts the name at the last local separator, or at the last slash if there is none, and
		/// returns the main vault root when neither is found. For example, on Windows
		/// "$/Docs/a.dwf" has no backslash, so it is cut at the slash to give "$/Docs".
		/// </summary>
		public string RemoveFileFromPath(string strFilename)
		{
			string strPath = strFilename;
			int iPos = strPath.LastIndexOf(VaultDefs.PATH_DELIM);

			if (iPos == -1)
				iPos = strPath.LastIndexOf(VaultDefs.VIRTUAL_PATH_DELIM);

			if (iPos > -1)
				strPath = strPath.Substring(0, iPos);
			else
				strPath = GetRoot();

			return strPath;
		}

		/// <summary>
		/// The vault path of a local file (or of its folder), or null outside every workspace.
		/// </summary>
		public unsafe string ConvertToVaultPath(string strFilename, bool bRemoveFile)
		{
			int iIndex;
			string strPath = RemoveWorkspace(strFilename, &iIndex);

			if (strPath == null)
				return null;

			// Take workspace "C:\Work" with root "$". The file "C:\Work\Docs\a.dwf" loses its
			// prefix to give "\Docs\a.dwf", which becomes "/Docs/a.dwf" and then "$/Docs/a.dwf",
			// or "$/Docs" when bRemoveFile is set.
			strPath = GetWorkspaceEntry(iIndex).mVaultRoot + strPath.Replace(VaultDefs.PATH_DELIM, VaultDefs.VIRTUAL_PATH_DELIM);
			if (bRemoveFile)
				strPath = RemoveFileFromPath(strPath);

			return strPath;
		}

		/// <summary>
		/// The local path of a vault path, or null where no vault root matches.
		/// </summary>
		public unsafe string ConvertToLocalPath(string strVaultPath)
		{
			int iIndex;
			string strPath = RemoveVaultRoot(strVaultPath, &iIndex);

			if (strPath == null)
				return null;

			// This reverses the mapping: "$/Docs/a.dwf" loses the root to give "/Docs/a.dwf",
			// which becomes "C:\Work\Docs\a.dwf".
			return GetWorkspaceEntry(iIndex).mWorkspace + strPath.Replace(VaultDefs.VIRTUAL_PATH_DELIM, VaultDefs.PATH_DELIM);
		}

		private WorkspaceEntry GetWorkspaceEntry(int iIndex)
		{
			if (iIndex < 0 || iIndex >= mWorkspaces.Count)
				return null;

			return (WorkspaceEntry)mWorkspaces[iIndex];
		}

		private unsafe string RemoveWorkspace(string strFilename, int* iIndex)
		{
			int i;
			string strLower = null;
			string strWorkspace = null;
			WorkspaceEntry entry = null;

			*iIndex = -1;
			strLower = strFilename.ToLower();

			for (i = 0; i < mWorkspaces.Count; i++)
			{
				entry = GetWorkspaceEntry(i);
				// Appending the separator keeps "C:\Work" from matching "C:\Workshop\x". Lowering
				// both sides makes the test ignore case.
				strWorkspace = entry.mWorkspace.ToLower() + VaultDefs.PATH_DELIM;
				if (strLower.StartsWith(strWorkspace))
				{
					*iIndex = i;
					break;
				}
			}

			if (*iIndex == -1)
				return null;

			return strFilename.Substring(GetWorkspaceEntry(*iIndex).mWorkspace.Length);
		}

		private unsafe string RemoveVaultRoot(string strFilename, int* iIndex)
		{
			int i;
			string strLower = null;
			string strVaultRoot = null;
			WorkspaceEntry entry = null;

			*iIndex = -1;
			strLower = strFilename.ToLower();

			// search from the last library workspace back to the main one
			for (i = mWorkspaces.Count - 1; i >= 0; i--)
			{
				entry = GetWorkspaceEntry(i);
				strVaultRoot = entry.mVaultRoot.ToLower();
				// A name matches when it equals the root or starts with the root and a slash, so
				// "$Lib/x" does not match root "$". Searching backwards lets a library root such
				// as "$/Lib" win over "$" for "$/Lib/a.dwf".
				if (strLower == strVaultRoot || strLower.StartsWith(strVaultRoot + VaultDefs.VIRTUAL_PATH_DELIM))
				{
					*iIndex = i;
					break;
				}
			}

			if (*iIndex == -1)
				return null;

			// strVaultRoot still holds the lowered root of the matching entry. Cutting that many
			// chars leaves "" for the root itself, or a rest that starts with a slash.
			return strFilename.Substring(strVaultRoot.Length);
		}
	}
}
