// Stand-in for the document vault server (not to be had here): a small in-process server,
// state in memory, that the web-service proxies in this folder reach by the host of their Url.
// Its administration calls are for the example and the tests only.
using System;
using System.Collections.Generic;
using Vault8WebServices.VaultDocumentService;

namespace Vault8WebServices
{
	/// <summary>
	/// A failure of the stand-in server; HResult holds the code of its kind.
	/// </summary>
	public class VaultServerException : Exception
	{
		public const int kNoServer = 0x7E01;
		public const int kUnknownVault = 0x7E02;
		public const int kNoUser = 0x7E03;
		public const int kNotSignedIn = 0x7E04;
		public const int kNotFound = 0x7E05;
		public const int kNameExists = 0x7E06;
		public const int kCheckedOut = 0x7E07;
		public const int kNotCheckedOut = 0x7E08;
		public const int kCheckedOutByOther = 0x7E09;
		public const int kTooLarge = 0x7E0A;
		public const int kUnknownUpload = 0x7E0B;

		public VaultServerException(int iCode, string strMessage) : base(strMessage)
		{
			HResult = iCode;
		}
	}

	/// <summary>
	/// One knowledge vault: its folders (the root first) and its files, every version by master id.
	/// </summary>
	internal class KnowledgeVaultData
	{
		public string							mName;
		public string							mRequiredWorkingFolder;
		public List<Folder>						mFolders = new List<Folder>();
		public Dictionary<long, List<File>>		mMasters = new Dictionary<long, List<File>>();
	}

	/// <summary>
	/// A signed-in user in one vault, found by its ticket.
	/// </summary>
	internal class VaultSession
	{
		public VaultServer			mServer;
		public KnowledgeVaultData	mVault;
		public string				mUser;
	}

	public class VaultServer
	{
		#region Member Variables

		private static Dictionary<string, VaultServer>	mServers = new Dictionary<string, VaultServer>(StringComparer.OrdinalIgnoreCase);

		private Dictionary<string, KnowledgeVaultData>	mVaults = new Dictionary<string, KnowledgeVaultData>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<string, VaultSession>		mTickets = new Dictionary<string, VaultSession>();
		private Dictionary<string, long>				mUserIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		private Dictionary<Guid, List<byte>>			mUploads = new Dictionary<Guid, List<byte>>();
		private long									mNextId = 1;
		private long									mMaxFileSizeKB = 204800;

		#endregion

		#region Start and Find

		/// <summary>
		/// Starts a server on the host, in place of one already there.
		/// </summary>
		public static VaultServer Start(string strHost)
		{
			VaultServer server = new VaultServer();

			mServers[strHost] = server;
			return server;
		}

		internal static VaultServer Find(string strUrl)
		{
			VaultServer server = null;
			string strHost = new Uri(strUrl).Host;

			if (!mServers.TryGetValue(strHost, out server))
				throw new VaultServerException(VaultServerException.kNoServer, "No vault server answers on " + strHost + ".");

			return server;
		}

		#endregion

		#region Administration

		public void AddKnowledgeVault(string strName)
		{
			KnowledgeVaultData vault = new KnowledgeVaultData();
			Folder root = new Folder();

			root.Id = NextId();
			root.ParId = -1;
			root.Name = "$";
			root.FullName = "$";
			vault.mName = strName;
			vault.mFolders.Add(root);
			mVaults[strName] = vault;
		}

		public void SetMaximumFileSize(long iSizeKB)
		{
			mMaxFileSizeKB = iSizeKB;
		}

		public void SetRequiredWorkingFolder(string strVault, string strFolder)
		{
			GetVault(strVault).mRequiredWorkingFolder = strFolder;
		}

		public void AddLibraryFolder(string strVault, string strName, string strUncName)
		{
			Folder folder = new Folder();

			folder.Id = NextId();
			folder.ParId = GetVault(strVault).mFolders[0].Id;
			folder.Name = strName;
			folder.FullName = "$/" + strName;
			folder.IsLib = true;
			folder.FullUncName = strUncName;
			GetVault(strVault).mFolders.Add(folder);
		}

		public void CloakFolder(string strVault, string strPath)
		{
			GetVault(strVault).mFolders.Find(f => String.Equals(f.FullName, strPath, StringComparison.OrdinalIgnoreCase)).Cloaked = true;
		}

		#endregion

		#region Sign-in and Sessions

		/// <summary>
		/// In this stub any user name that is not empty signs in, and no password reaches the
		/// server at all, unlike a real vault server, which authenticates the user.
		/// </summary>
		internal void SignIn(string strUser, string strVault, out string strTicket, out long iUserId)
		{
			VaultSession session = new VaultSession();

			if (String.IsNullOrEmpty(strUser))
				throw new VaultServerException(VaultServerException.kNoUser, "A user name is needed to sign in.");

			session.mServer = this;
			session.mVault = GetVault(strVault);
			session.mUser = strUser;
			if (!mUserIds.TryGetValue(strUser, out iUserId))
				iUserId = mUserIds[strUser] = NextId();

			strTicket = Guid.NewGuid().ToString();
			mTickets[strTicket] = session;
		}

		internal void SignOut(string strTicket)
		{
			if (strTicket != null)
				mTickets.Remove(strTicket);
		}

		internal VaultSession GetSession(string strTicket)
		{
			VaultSession session = null;

			if (strTicket == null || !mTickets.TryGetValue(strTicket, out session))
				throw new VaultServerException(VaultServerException.kNotSignedIn, "The ticket is not signed in to this server.");

			return session;
		}

		internal string[] GetVaultNames()
		{
			string[] strNames = new string[mVaults.Count];

			mVaults.Keys.CopyTo(strNames, 0);
			return strNames;
		}

		private KnowledgeVaultData GetVault(string strVault)
		{
			KnowledgeVaultData vault = null;

			if (strVault == null || !mVaults.TryGetValue(strVault, out vault))
				throw new VaultServerException(VaultServerException.kUnknownVault, "The server has no knowledge vault " + strVault + ".");

			return vault;
		}

		#endregion

		#region Ids, Sizes and Uploads

		internal long NextId()
		{
			return mNextId++;
		}

		internal long GetMaximumFileSize()
		{
			return mMaxFileSizeKB;
		}

		/// <summary>
		/// A whole transfer over the maximum file size fails.
		/// </summary>
		internal void CheckSize(byte[] bytes)
		{
			if (bytes.LongLength > mMaxFileSizeKB * 1024L)
				throw new VaultServerException(VaultServerException.kTooLarge, "The file is over the server's maximum file size: transfer it by parts.");
		}

		internal Guid UploadPart(Guid guid, byte[] bytes)
		{
			if (guid == Guid.Empty)
			{
				guid = Guid.NewGuid();
				mUploads[guid] = new List<byte>();
			}

			TakeUpload(guid, false).AddRange(bytes);
			return guid;
		}

		internal List<byte> TakeUpload(Guid guid, bool bRemove)
		{
			List<byte> upload = null;

			if (!mUploads.TryGetValue(guid, out upload))
				throw new VaultServerException(VaultServerException.kUnknownUpload, "No upload " + guid + " is on the server.");

			if (bRemove)
				mUploads.Remove(guid);

			return upload;
		}

		#endregion
	}
}
