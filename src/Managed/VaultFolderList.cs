using System;
using System.Collections;

namespace WelnoVik
{
	/// <summary>
	/// Summary description for VaultFolderList.
	/// </summary>
	public class VaultFolderList
	{
		// members
		System.Collections.ArrayList	mFolders;

		static VaultFolderList			mVFL = null;
		/// <summary>
		/// One list shared by all callers, made on first request.
		/// </summary>
		static public VaultFolderList GetVaultFolderList()
		{
			if (mVFL == null)
				mVFL = new VaultFolderList();

			return mVFL;
		}
		
		// constructor
		public VaultFolderList()
		{
			mFolders = new ArrayList();
		}

		/// <summary>
		/// Returns the new folder's index. Indexes stay stable because DeleteVaultFolder leaves a
		/// null slot and does not shift later entries.
		/// </summary>
		public int NewVaultFolder()
		{
			VaultFolder newfolder = null;

			newfolder = new VaultFolder();

			if (newfolder != null)
			{
				mFolders.Add(newfolder);
				return mFolders.Count - 1;
			}

			return -1;

		}

		
		public VaultFolder GetVaultFolder(int iIndex)
		{
			// make sure it's a valid index.
			if ((iIndex < 0) || (iIndex >= mFolders.Count))
				return null;

			return (VaultFolder) mFolders[iIndex];

		}


		public void SetVaultFolder(int iIndex, VaultFolder folder)
		{
			// make sure it's a valid index.
			if ((iIndex < 0) || (iIndex >= mFolders.Count))
				return;

			mFolders[iIndex] = folder;

		}


		public void DeleteVaultFolder(int iIndex)
		{
			// make sure it's a valid index.
			if ((iIndex < 0) || (iIndex >= mFolders.Count))
				return;

			// The slot is nulled, not removed, so other indexes keep pointing at their folders;
			// GetVaultFolder returns null for it.
			mFolders[iIndex] = null;

		}


		public void DeleteAll()
		{
			// After this, numbering starts again at 0.
			mFolders.Clear();
		}
	}
}
