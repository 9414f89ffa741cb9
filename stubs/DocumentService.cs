// Stand-in for the vault server's document web service proxy and its types: every call needs a
// ticket that the in-process VaultServer on the host of its Url holds, acts in that ticket's vault
// as its user, and returns copies, as a web service does.
using System;
using System.Collections.Generic;
using System.IO.Hashing;

namespace Vault8WebServices.VaultDocumentService
{
	/// <summary>
	/// Keeps folders and file versions in the vault data of a VaultServer running in the same
	/// process. Each public call first resolves a session from the ticket in SecurityHeaderValue,
	/// through the server that VaultServer.Find returns for Url, and then works only in that
	/// session's vault. Folder and file records go back to the caller as MemberwiseClone copies. A
	/// master is a list of versions whose last entry is the tip. Checking out appends a checked-out
	/// copy of the tip, and undoing the checkout removes it again. Checking in fills that tip with
	/// content and clears its flag, and it can append a new checked-out tip when asked to keep the
	/// file checked out.
	/// </summary>
	public enum CheckoutFileOptions { Master }

	public enum FileAssociationTypeEnum { None, All }

	public enum FileClassification { None, DesignVisualization }

	public class SecurityHeader
	{
		public string	Ticket;
		public long		UserId;
	}

	public class Folder
	{
		public long		Id;
		public long		ParId;
		public string	Name;
		public string	FullName;
		public bool		Cloaked;
		public bool		IsLib;
		public string	FullUncName;

		internal Folder Copy()
		{
			return (Folder)MemberwiseClone();
		}
	}

	/// <summary>
	/// One version of a file.
	/// </summary>
	public class File
	{
		public long		Id;
		public long		MasterId;
		public string	Name;
		public int		VerNum;
		public int		MaxCkInVerNum;
		public int		Cksum;
		public long		FileSize;
		public bool		Hidden;
		public bool		CheckedOut;
		public DateTime	CkInDate;
		public DateTime	CreateDate;
		public string	CreateUserName;
		public string	CkOutMach;
		public string	CkOutSpec;

		internal long	mFolderId;
		internal long[]	mAssocIds;
		internal byte[]	mBytes;

		internal File Copy()
		{
			return (File)MemberwiseClone();
		}
	}

	public class FilePath
	{
		public string	Path;
	}

	public class FilePathArray
	{
		public FilePath[]	FilePaths;
	}

	public class DocumentService
	{
		public string			Url = "http://localhost/VaultServices/DocumentService";
		public SecurityHeader	SecurityHeaderValue;

		#region Folders

		public Folder GetFolderRoot()
		{
			return Connect().mVault.mFolders[0].Copy();
		}

		public Folder GetFolderById(long iId)
		{
			return FindFolder(Connect().mVault, iId).Copy();
		}

		public Folder GetFolderByPath(string strPath)
		{
			Folder folder = FindFolder(Connect().mVault, strPath);

			if (folder == null)
				throw new VaultServerException(VaultServerException.kNotFound, "No vault folder " + strPath + ".");

			return folder.Copy();
		}

		public Folder[] GetFoldersByParentId(long iParentId, bool bRecurse)
		{
			List<Folder> folders = new List<Folder>();

			foreach (Folder folder in Connect().mVault.mFolders)
			{
				if (folder.ParId != iParentId)
					continue;

				folders.Add(folder.Copy());
				if (bRecurse)
					folders.AddRange(GetFoldersByParentId(folder.Id, true));
			}

			return folders.ToArray();
		}

		public Folder[] FindFoldersByPaths(string[] strPaths)
		{
			KnowledgeVaultData vault = Connect().mVault;
			Folder[] folders = new Folder[strPaths.Length];

			for (int i = 0; i < strPaths.Length; i++)
			{
				Folder folder = FindFolder(vault, strPaths[i]);

				folders[i] = folder == null ? new Folder() : folder.Copy();
				if (folder == null)
					folders[i].Id = -1;
			}

			return folders;
		}

		public Folder AddFolder(string strName, long iParentId, bool bIsLib)
		{
			VaultSession session = Connect();
			Folder parent = FindFolder(session.mVault, iParentId);
			Folder folder = new Folder();

			if (FindFolder(session.mVault, parent.FullName + "/" + strName) != null)
				throw new VaultServerException(VaultServerException.kNameExists, parent.FullName + " already holds a folder " + strName + ".");

			folder.Id = session.mServer.NextId();
			folder.ParId = iParentId;
			folder.Name = strName;
			folder.FullName = parent.FullName + "/" + strName;
			folder.IsLib = bIsLib;
			session.mVault.mFolders.Add(folder);
			return folder.Copy();
		}

		public bool GetEnforceWorkingFolder()
		{
			return Connect().mVault.mRequiredWorkingFolder != null;
		}

		public string GetRequiredWorkingFolderLocation()
		{
			return Connect().mVault.mRequiredWorkingFolder;
		}

		#endregion

		#region Adding, Checking Out and In

		public File AddFile(long iFolderId, string strName, string strComment, DateTime modified,
							long[] iDepIds, string[] strDepSources, long[] iAttachIds, string[] strAttachSources,
							object bom, FileClassification classification, bool bHidden, byte[] bytes)
		{
			VaultSession session = Connect();

			session.mServer.CheckSize(bytes);
			return NewMaster(session, iFolderId, strName, bHidden, iDepIds, iAttachIds, bytes);
		}

		public File AddUploadedFile(long iFolderId, string strName, string strComment, DateTime modified,
									long[] iDepIds, string[] strDepSources, long[] iAttachIds, string[] strAttachSources,
									object bom, FileClassification classification, bool bHidden, Guid guid)
		{
			VaultSession session = Connect();

			return NewMaster(session, iFolderId, strName, bHidden, iDepIds, iAttachIds, session.mServer.TakeUpload(guid, true).ToArray());
		}

		public Guid UploadFilePart(Guid guid, byte[] bytes)
		{
			return Connect().mServer.UploadPart(guid, bytes);
		}

		public void CheckoutFile(long iFolderId, long iFileId, CheckoutFileOptions options, string strMachine,
								 string strLocalPath, string strComment, bool bDownload, bool bAllowSync, out byte[] bytes)
		{
			VaultSession session = Connect();
			List<File> versions = session.mVault.mMasters[FindVersion(session.mVault, iFileId).MasterId];
			File tip = versions[versions.Count - 1];

			if (tip.CheckedOut)
				throw new VaultServerException(VaultServerException.kCheckedOut, tip.Name + " is checked out already by " + tip.CreateUserName + ".");

			AddCheckedOutTip(session, versions, strMachine, strLocalPath);
			bytes = null;
		}

		public void UndoCheckoutFile(long iMasterId, bool bDownload, out byte[] bytes)
		{
			VaultSession session = Connect();
			List<File> versions = GetCheckedOutVersions(session, iMasterId);

			versions.RemoveAt(versions.Count - 1);
			bytes = null;
		}

		public File CheckinFile(long iMasterId, string strComment, bool bKeepCheckedOut, DateTime modified,
								long[] iDepIds, string[] strDepSources, long[] iAttachIds, string[] strAttachSources,
								object bom, bool bCopyBom, string strName, FileClassification classification, bool bHidden, byte[] bytes)
		{
			VaultSession session = Connect();

			session.mServer.CheckSize(bytes);
			return Checkin(session, iMasterId, bKeepCheckedOut, iDepIds, iAttachIds, bytes);
		}

		public File CheckinUploadedFile(long iMasterId, string strComment, bool bKeepCheckedOut, DateTime modified,
										long[] iDepIds, string[] strDepSources, long[] iAttachIds, string[] strAttachSources,
										object bom, bool bCopyBom, string strName, Guid guid, FileClassification classification, bool bHidden)
		{
			VaultSession session = Connect();

			return Checkin(session, iMasterId, bKeepCheckedOut, iDepIds, iAttachIds, session.mServer.TakeUpload(guid, true).ToArray());
		}

		#endregion

		#region Finding Files

		public File GetLatestFileByMasterId(long iMasterId)
		{
			List<File> versions = GetVersions(Connect().mVault, iMasterId);

			return Copy(versions, versions[versions.Count - 1]);
		}

		public File[] GetLatestFilesByMasterIds(long[] iMasterIds)
		{
			File[] files = new File[iMasterIds.Length];

			for (int i = 0; i < iMasterIds.Length; i++)
				files[i] = GetLatestFileByMasterId(iMasterIds[i]);

			return files;
		}

		public File[] GetFilesByMasterId(long iMasterId)
		{
			List<File> versions = GetVersions(Connect().mVault, iMasterId);

			return versions.ConvertAll(f => Copy(versions, f)).ToArray();
		}

		public File GetFileByVersion(long iMasterId, int iVersion)
		{
			List<File> versions = GetVersions(Connect().mVault, iMasterId);

			if (iVersion < 1 || iVersion > versions.Count)
				throw new VaultServerException(VaultServerException.kNotFound, "No version " + iVersion + " of " + versions[0].Name + ".");

			return Copy(versions, versions[iVersion - 1]);
		}

		public File[] GetLatestFilesByFolderId(long iFolderId, bool bIncludeHidden)
		{
			List<File> files = new List<File>();

			foreach (List<File> versions in Connect().mVault.mMasters.Values)
			{
				File tip = versions[versions.Count - 1];

				if (tip.mFolderId == iFolderId && (bIncludeHidden || !tip.Hidden))
					files.Add(Copy(versions, tip));
			}

			return files.ToArray();
		}

		public File[] FindLatestFilesByPaths(string[] strPaths)
		{
			KnowledgeVaultData vault = Connect().mVault;
			File[] files = new File[strPaths.Length];

			for (int i = 0; i < strPaths.Length; i++)
			{
				int iPos = strPaths[i].LastIndexOf('/');
				Folder folder = iPos < 0 ? null : FindFolder(vault, strPaths[i].Substring(0, iPos));
				List<File> versions = folder == null ? null : FindMaster(vault, folder.Id, strPaths[i].Substring(iPos + 1));

				files[i] = versions == null ? new File() : Copy(versions, versions[versions.Count - 1]);
				if (versions == null)
					files[i].Id = files[i].MasterId = -1;
			}

			return files;
		}

		public void DownloadFile(long iFileId, bool bAllowSync, out byte[] bytes)
		{
			VaultSession session = Connect();
			File file = FindVersion(session.mVault, iFileId);

			session.mServer.CheckSize(file.mBytes);
			bytes = (byte[])file.mBytes.Clone();
		}

		/// <summary>
		/// Bytes iFrom to iTo of a version, both inclusive.
		/// </summary>
		public byte[] DownloadFilePart(long iFileId, long iFrom, long iTo, bool bAllowSync)
		{
			byte[] content = FindVersion(Connect().mVault, iFileId).mBytes;
			long iTop = Math.Min(iTo, content.LongLength - 1);

			return iTop < iFrom ? new byte[0] : content[(int)iFrom..(int)(iTop + 1)];
		}

		/// <summary>
		/// For each master, the vault paths of its children (what its latest version points at)
		/// and its parents (the masters whose latest version points at one of its versions).
		/// </summary>
		public FilePathArray[] GetLatestAssociatedFilePathsByMasterIds(long[] iMasterIds,
			FileAssociationTypeEnum parentType, bool bParentRecurse, FileAssociationTypeEnum childType, bool bChildRecurse,
			bool bIncludeLibraryContents, bool bIncludeRelatedDocuments, bool bIncludeHidden)
		{
			KnowledgeVaultData vault = Connect().mVault;
			FilePathArray[] pathArrays = new FilePathArray[iMasterIds.Length];

			for (int i = 0; i < iMasterIds.Length; i++)
			{
				List<long> iFound = new List<long>();

				if (childType != FileAssociationTypeEnum.None)
					Associate(vault, iMasterIds[i], true, bChildRecurse, iFound);
				if (parentType != FileAssociationTypeEnum.None)
					Associate(vault, iMasterIds[i], false, bParentRecurse, iFound);
				iFound.Remove(iMasterIds[i]);

				pathArrays[i] = new FilePathArray();
				pathArrays[i].FilePaths = iFound.ConvertAll(id => new FilePath { Path = GetVaultPath(vault, id) }).ToArray();
			}

			return pathArrays;
		}

		#endregion

		#region Helpers

		private VaultSession Connect()
		{
			return VaultServer.Find(Url).GetSession(SecurityHeaderValue == null ? null : SecurityHeaderValue.Ticket);
		}

		private static Folder FindFolder(KnowledgeVaultData vault, string strPath)
		{
			return vault.mFolders.Find(f => String.Equals(f.FullName, strPath, StringComparison.OrdinalIgnoreCase));
		}

		private static Folder FindFolder(KnowledgeVaultData vault, long iId)
		{
			Folder folder = vault.mFolders.Find(f => f.Id == iId);

			if (folder == null)
				throw new VaultServerException(VaultServerException.kNotFound, "No vault folder has the id " + iId + ".");

			return folder;
		}

		private static List<File> FindMaster(KnowledgeVaultData vault, long iFolderId, string strName)
		{
			foreach (List<File> versions in vault.mMasters.Values)
			{
				if (versions[0].mFolderId == iFolderId && String.Equals(versions[0].Name, strName, StringComparison.OrdinalIgnoreCase))
					return versions;
			}

			return null;
		}

		private static File FindVersion(KnowledgeVaultData vault, long iFileId)
		{
			foreach (List<File> versions in vault.mMasters.Values)
			{
				File file = versions.Find(f => f.Id == iFileId);

				if (file != null)
					return file;
			}

			throw new VaultServerException(VaultServerException.kNotFound, "No file version has the id " + iFileId + ".");
		}

		private static List<File> GetVersions(KnowledgeVaultData vault, long iMasterId)
		{
			List<File> versions = null;

			if (!vault.mMasters.TryGetValue(iMasterId, out versions))
				throw new VaultServerException(VaultServerException.kNotFound, "No file has the master id " + iMasterId + ".");

			return versions;
		}

		/// <summary>
		/// The versions of a master whose tip the session's user has checked out.
		/// </summary>
		private static List<File> GetCheckedOutVersions(VaultSession session, long iMasterId)
		{
			List<File> versions = GetVersions(session.mVault, iMasterId);
			File tip = versions[versions.Count - 1];

			if (!tip.CheckedOut)
				throw new VaultServerException(VaultServerException.kNotCheckedOut, tip.Name + " is not checked out.");
			if (!String.Equals(tip.CreateUserName, session.mUser, StringComparison.OrdinalIgnoreCase))
				throw new VaultServerException(VaultServerException.kCheckedOutByOther, tip.Name + " is checked out by " + tip.CreateUserName + ".");

			return versions;
		}

		/// <summary>
		/// A copy as the client sees it: the master's highest checked-in version filled in.
		/// </summary>
		private static File Copy(List<File> versions, File file)
		{
			File copy = file.Copy();

			copy.MaxCkInVerNum = versions[versions.Count - 1].CheckedOut ? versions.Count - 1 : versions.Count;
			return copy;
		}

		private static void SetContent(File file, long[] iDepIds, long[] iAttachIds, byte[] bytes)
		{
			List<long> iAssocIds = new List<long>();

			if (iDepIds != null)
				iAssocIds.AddRange(iDepIds);
			if (iAttachIds != null)
				iAssocIds.AddRange(iAttachIds);

			file.mAssocIds = iAssocIds.ToArray();
			file.mBytes = bytes;
			file.Cksum = (int)Crc32.HashToUInt32(bytes);
			file.FileSize = bytes.LongLength;
		}

		private static File NewMaster(VaultSession session, long iFolderId, string strName, bool bHidden,
									  long[] iDepIds, long[] iAttachIds, byte[] bytes)
		{
			Folder folder = FindFolder(session.mVault, iFolderId);
			File file = new File();
			List<File> versions = new List<File>();

			if (FindMaster(session.mVault, iFolderId, strName) != null)
				throw new VaultServerException(VaultServerException.kNameExists, folder.FullName + " already holds a file " + strName + ".");

			file.Id = file.MasterId = session.mServer.NextId();
			file.Name = strName;
			file.VerNum = 1;
			file.Hidden = bHidden;
			file.CkInDate = file.CreateDate = DateTime.Now;
			file.CreateUserName = session.mUser;
			file.mFolderId = iFolderId;
			SetContent(file, iDepIds, iAttachIds, bytes);
			versions.Add(file);
			session.mVault.mMasters[file.MasterId] = versions;
			return Copy(versions, file);
		}

		/// <summary>
		/// A new tip, checked out by the session's user, with the last checked-in content and associations.
		/// </summary>
		private static void AddCheckedOutTip(VaultSession session, List<File> versions, string strMachine, string strLocalPath)
		{
			File tip = versions[versions.Count - 1].Copy();

			tip.Id = session.mServer.NextId();
			tip.VerNum = versions.Count + 1;
			tip.CheckedOut = true;
			tip.CreateUserName = session.mUser;
			tip.CreateDate = DateTime.Now;
			tip.CkOutMach = strMachine;
			tip.CkOutSpec = strLocalPath;
			versions.Add(tip);
		}

		private static File Checkin(VaultSession session, long iMasterId, bool bKeepCheckedOut, long[] iDepIds, long[] iAttachIds, byte[] bytes)
		{
			List<File> versions = GetCheckedOutVersions(session, iMasterId);
			File tip = versions[versions.Count - 1];

			SetContent(tip, iDepIds, iAttachIds, bytes);
			tip.CheckedOut = false;
			tip.CkInDate = DateTime.Now;
			if (bKeepCheckedOut)
				AddCheckedOutTip(session, versions, tip.CkOutMach, tip.CkOutSpec);

			return Copy(versions, tip);
		}

		/// <summary>
		/// Adds to iFound the masters that iMasterId's latest version points at (bChildren), or that
		/// point at one of its versions, following on when bRecurse.
		/// </summary>
		private static void Associate(KnowledgeVaultData vault, long iMasterId, bool bChildren, bool bRecurse, List<long> iFound)
		{
			List<File> mine = GetVersions(vault, iMasterId);

			foreach (KeyValuePair<long, List<File>> other in vault.mMasters)
			{
				List<File> from = bChildren ? mine : other.Value;
				List<File> to = bChildren ? other.Value : mine;
				bool bLinked = Array.Exists(from[from.Count - 1].mAssocIds, id => to.Exists(f => f.Id == id));

				if (bLinked && !iFound.Contains(other.Key))
				{
					iFound.Add(other.Key);
					if (bRecurse)
						Associate(vault, other.Key, bChildren, true, iFound);
				}
			}
		}

		private static string GetVaultPath(KnowledgeVaultData vault, long iMasterId)
		{
			List<File> versions = vault.mMasters[iMasterId];

			return FindFolder(vault, versions[0].mFolderId).FullName + "/" + versions[versions.Count - 1].Name;
		}

		#endregion
	}
}
