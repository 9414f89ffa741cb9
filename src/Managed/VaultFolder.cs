using System;
using System.Collections;
using Vault8WebServices.VaultDocumentService;
using System.Runtime.InteropServices;
using vshadow2;

namespace WelnoVik
{
	/// <summary>
	/// VaultFolder helps keep track of a vault folder for the sake of the Explorer.
	/// BuildCache is very important and is the driving function behind this class.
	/// after you call BuildCache, the class will build out the file and folder
	/// lists for you with a cache up to that point.
	/// </summary>
	public class VaultFolder
	{
		#region Member Variables

		Folder			mRootFolder;
		Folder			mParentFolder;
		File[]			mFiles;
		Folder[]		mFolders;
	
		#endregion

		#region Constructor

		public VaultFolder()
		{
			// always empty the cache on creation
			Empty();
		}

		#endregion

		#region BuildCache Methods
	
		[return: MarshalAs(UnmanagedType.U1)] 
		public bool BuildCache(Folder rootFolder)
		{
			int i, j;
			Folder[] folders = null;
			DocumentService	docService = null;
			VaultStatus		pStatus = null;
			IComparer		myFilesComparer = null;
			IComparer		myFoldersComparer = null;
			
			// empty out the cache
			Empty();

			// define local variable and set attribute variables to null.

			mRootFolder = rootFolder;

			if (mRootFolder == null)
				return false;
			

			docService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
			try
			{
				mFiles = docService.GetLatestFilesByFolderId(mRootFolder.Id, true);

				// always make sure the file object gets unleashed.
				mFolders = null;

				folders = docService.GetFoldersByParentId(mRootFolder.Id, false);

				// go through the folders to see if any are cloaked.
				// we can't display cloaked folders. so we make a new folder
				// array without any of the cloaked ones.
				if(folders != null)
				{
					// Two passes: count the visible folders, then copy them into an array of
					// exactly that size.
					i = 0;
					for(j = 0; j < folders.Length; j++)
					{
						if(!folders[j].Cloaked)
							i++;
					}
					// With no folders, or all of them cloaked, mFolders stays null and NumFolders
					// gives 0.
					if(i > 0)
					{
						// only allocate and fill the new folders array if the
						// old folder has non-cloaked folders.
						mFolders = new Folder[i];
						i = 0;
						for(j = 0; j < folders.Length; j++)
						{
							if(!folders[j].Cloaked)
							{
								mFolders[i] = folders[j];
								i++;
							}
						}
					}
				}

				// if we're not at the root, make sure to cache the parent folder
				// because we'll need the info to navigate back up the tree.
				if (mRootFolder.ParId != -1)
				{
					mParentFolder = docService.GetFolderById(mRootFolder.ParId);
				}
			}
			catch (Exception e)
			{
				// mFiles may already be filled when a later call fails, so all partial results are
				// dropped.
				mFiles = null;
				mFolders = null;
				mParentFolder = null;

				pStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
				pStatus.SendExceptionMessage(e, false);
				return false;
			}
			
			// Either service call may return null, so each sort is guarded. The sorted order is
			// the order GetFile and GetFolder index into.
			if(mFiles != null)
			{
				myFilesComparer = new myIComparerFiles();
		        Array.Sort(mFiles,myFilesComparer);
			}

			if(mFolders != null)
			{
				myFoldersComparer = new myIComparerFolders();
		        Array.Sort(mFolders,myFoldersComparer);
			}

			return true;
		}
		
		[return: MarshalAs(UnmanagedType.U1)] 
		public bool BuildCache(long iID)
		{
			Folder			folder = null;
			VaultStatus		pStatus = null;
			DocumentService	docService = null;

			Empty();

			docService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
			try
			{
				folder = docService.GetFolderById(iID);

				return BuildCache(folder);
			}
			catch (Exception e)
			{
				pStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
				pStatus.SendExceptionMessage(e, false);
				return false;
			}
		}
		#endregion

		#region Empty Method

		/// <summary>
		/// emptys out the cache.
		/// currently clears four member objects to null.
		/// </summary>
		public void Empty()
		{
			mRootFolder = null;
			mParentFolder = null;
			mFiles = null;
			mFolders = null;
		}
		#endregion

		#region NumFolders Method

		/// <summary>
		/// Returns number of folders in current working directory.
		/// </summary>
		public int NumFolders()
		{
			if (mFolders == null)
				return 0;
			return mFolders.Length;
		}
		#endregion

		#region GetFolder Method

		/// <summary>
		/// returns the cached Folder at the given index.
		/// </summary>
		public Folder GetFolder(int iIndex)
		{
			// An out-of-range index gives null rather than throwing.
			if (mFolders == null || iIndex < 0 || iIndex >= NumFolders())
				return null;

			return mFolders[iIndex];
		}
		#endregion

		#region NumFiles Method

		/// <summary>
		/// returns number of files in current working directory.
		/// </summary>
		public int NumFiles()
		{
			if (mFiles == null)
				return 0;
			return mFiles.Length;
		}
		#endregion

		#region GetFile Method

		/// <summary>
		/// returns the cached File at the given index.
		/// </summary>
		public File GetFile(int iIndex)
		{
			if (mFiles == null || iIndex < 0 || iIndex >= NumFiles())
				return null;

			return mFiles[iIndex];
		}
		#endregion

		#region GetRoot Method

		/// <summary>
		/// return working directory.
		/// </summary>
		public Folder GetRoot()
		{
			return mRootFolder;
		}
		#endregion

		#region GetParent Method

		/// <summary>
		/// Null at the vault root, before a build, or after a failed one.
		/// </summary>
		public Folder GetParent()
		{
			return mParentFolder;
		}
		#endregion

		
		#region GetVaultRoot Static Method

		/// <summary>
		/// returns the root of the Vault.
		/// </summary>
		public static Folder GetVaultRoot()
		{
			// Service errors are reported through the shared VaultStatus and give null.
			Folder 			folder = null;
			VaultStatus		pStatus = null;
			DocumentService	docService = null;

			docService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
			try
			{
				folder = docService.GetFolderRoot();
				return folder;
			}
			catch (Exception e)
			{
				pStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
				pStatus.SendExceptionMessage(e, false);
				return null;
			}
		}
		#endregion
		
		#region static GetFolderByPath Method

		/// <summary>
		/// Looks up a vault folder through the document service's GetFolderByPath.
		/// </summary>
		static public Folder GetFolderByPath(string strPath)
		{
			Folder			folder = null;
			VaultStatus		pStatus = null;
			DocumentService	docService = null;

			// early error check
			if(strPath == null)
				return null;

			docService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
			try
			{
				folder = docService.GetFolderByPath(strPath);
				return folder;
			}
			catch (Exception e)
			{
				pStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
				pStatus.SendExceptionMessage(e, false);
				return null;
			}
		}
		#endregion

	}
}
