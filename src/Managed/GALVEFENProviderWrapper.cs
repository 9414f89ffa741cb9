/*
 * Keeps one shared instance, reached through GetGALVEFENProviderWrapper, that creates the vault
 * security and document web service proxies, the vault manager, the workspace, the status and the
 * checksum cache on first request and then reuses them. Callers such as VaultFolder fetch the
 * document service and the VaultStatus through the shared instance, so they see the same workspace
 * mappings, the same last error code and the same checksum cache. No method here resets or
 * replaces an object once it is built. The constructor is public, and any instance made with it
 * directly keeps its own separate set of objects.
 */
using vshadow2;

namespace WelnoVik
{
	/// <summary>
	/// Summary description for GALVEFENProviderWrapper.
	/// </summary>
	public class GALVEFENProviderWrapper
	{
		#region static member variables

		/// <summary>
		/// The shared instance. It stays null until the first GetGALVEFENProviderWrapper call
		/// creates it.
		/// </summary>
		private static GALVEFENProviderWrapper		mATSPW = null;

		#endregion

		#region static function to get a hold of a single static object

		public static GALVEFENProviderWrapper GetGALVEFENProviderWrapper()
		{
		
			if (mATSPW == null)
				mATSPW = new GALVEFENProviderWrapper();

			return mATSPW;

		}

		#endregion

		#region constructors

		/// <summary>
		/// Constructor
		/// </summary>
		public GALVEFENProviderWrapper()
		{
		}

		#endregion

		#region Unmanaged() Method

		/// <summary>
		/// This method returns the GALVEFENProvider.  It is used to communicate
		/// with the unmanaged wrapper.
		/// </summary>
		/// <returns>GALVEFENProvider</returns>
		public unsafe GALVEFENProvider* Unmanaged()
		{
			return mUnmanaged;
		}
		#endregion

		#region GetSecurityService Method

		/// <summary>
		/// The proxy is created on the first call and returned unchanged afterwards, so every
		/// caller of this wrapper shares one proxy object.
		/// </summary>
		public Vault8WebServices.VaultSecurityService.SecurityService GetSecurityService()
		{
			if (mSecSvc == null)
				mSecSvc = new Vault8WebServices.VaultSecurityService.SecurityService();

			return mSecSvc;
		}

		#endregion

		#region GetDocumentService Method

		public Vault8WebServices.VaultDocumentService.DocumentService GetDocumentService()
		{
			if (mDocSvc == null)
				mDocSvc = new Vault8WebServices.VaultDocumentService.DocumentService();

			return mDocSvc;
		}

		#endregion





		#region member variables

		private unsafe GALVEFENProvider*		mUnmanaged;

		// managed stuff right here

		Vault8WebServices.VaultSecurityService.SecurityService			mSecSvc;
		Vault8WebServices.VaultDocumentService.DocumentService			mDocSvc;
		VaultManager													mVaultManager;
		VaultWorkspace													mVaultWorkspace;
		VaultStatus														mVaultStatus;
		ChecksumCache													mChecksumCache;

		#endregion

		#region Get Constructor Objects Methods

		public VaultManager GetVaultManager()
		{
			if (mVaultManager == null)
				mVaultManager = new VaultManager();

			return mVaultManager;
		}


		public VaultWorkspace GetVaultWorkspace()
		{
			if (mVaultWorkspace == null)
				mVaultWorkspace = new VaultWorkspace();

			return mVaultWorkspace;
		}


		public VaultStatus GetVaultStatus()
		{
			if (mVaultStatus == null)
				mVaultStatus = new VaultStatus();

			return mVaultStatus;
		}

		/// <summary>
		/// The same cache is returned on each call, so its entries outlive any single lookup.
		/// </summary>
		public ChecksumCache GetChecksumCache()
		{
			if (mChecksumCache == null)
				mChecksumCache = new ChecksumCache();

			return mChecksumCache;
		}



		#endregion

	}
}
