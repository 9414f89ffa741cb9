/*
 * Keeps the version history of one VaultFile in a single shared instance returned by
 * GetVaultFileHistory. BuildHistory records the file and fetches every record that shares its
 * MasterId. NumFiles, GetFile and GetVaultFile then index into that array, and DownloadFile
 * fetches one entry through the vault manager and records the outcome in a flag. Before
 * BuildHistory succeeds, or after Empty, index lookups return null or false.
 */
using Vault8WebServices;
using VaultDocumentService = Vault8WebServices.VaultDocumentService;

namespace WelnoVik {
  public class VaultFileHistory {
    /// <summary>
    /// Created on the first GetVaultFileHistory call and kept afterwards; Empty clears its state
    /// instead of replacing it.
    /// </summary>
    static VaultFileHistory mVFH = null;

    private bool mDownloaded;
    private VaultFile mVaultFile;
    private VaultDocumentService.File[] mFiles;

    public VaultFileHistory () { Empty (); }

    public static VaultFileHistory GetVaultFileHistory () {
      if (mVFH == null) {
        mVFH = new VaultFileHistory ();
      }

      return (mVFH);
    }

    public bool BuildHistory (VaultFile VFile) {
      bool bReturn;
      VaultStatus vs = null;
      VaultDocumentService.DocumentService ds = null;

      mVaultFile = VFile;                           // Save this, need it later

      if ((mVaultFile == null) || (mVaultFile.mFile == null)) {
        bReturn = false;
      } else {
        ds = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper ().GetDocumentService ();

        // Cleared before the call so that a failed fetch leaves no history from an earlier file;
        // after a failure the exception goes to the status object and the method returns false.
        mFiles = null;
        try {
          mFiles = ds.GetFilesByMasterId (mVaultFile.mFile.MasterId);
        } catch (System.Exception e) {
          vs = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper ().GetVaultStatus ();
          vs.SendExceptionMessage (e, false);
          return (false);
        }
        bReturn = true;
      }

      return (bReturn);
    }

    public void Empty () {
      mVaultFile = null;
      mFiles = null;
      mDownloaded = false;
    }

    public int NumFiles () {
      int iReturn;

      if (mFiles == null) {
        iReturn = 0;
      } else {
        iReturn = mFiles.Length;
      }

      return (iReturn);
    }

    public VaultDocumentService.File GetFile (int iIndex) {
      VaultDocumentService.File file;

      // Valid indexes run from 0 to mFiles.Length - 1; anything else returns null instead of
      // throwing.
      if ((mFiles == null) || (iIndex < 0) || (iIndex >= NumFiles ())) {
        file = null;
      } else {
        file = mFiles[iIndex];
      }

      return (file);
    }

    /// <summary>
    /// Copies the local name, folder and status from the file given to BuildHistory, sets
    /// mCheckedOutUser to this entry's creator, and leaves the checksum fields and mDepFileId at
    /// their defaults.
    /// </summary>
    public VaultFile GetVaultFile (int iIndex) {
      VaultFile VFile;
      VaultDocumentService.File file;

      VFile = null;

      file = GetFile (iIndex);

      if (file == null) {
        return (null);
      }

      VFile = new VaultFile ();

      VFile.mLocalFilename = mVaultFile.mLocalFilename;
      VFile.mFolder = mVaultFile.mFolder;
      VFile.mFile = file;
      VFile.mCheckedOutUser = file.CreateUserName;
      VFile.mStatus = mVaultFile.mStatus;
      return (VFile);
    }

    public bool DownloadFile (int iIndex) {
      VaultFile vaultFile;
      VaultStatus vs = null;
      VaultManager vm = null;

      // Reset first, so after a failed or out-of-range attempt WasDownloaded reports false rather
      // than an earlier success.
      mDownloaded = false;

      vaultFile = GetVaultFile (iIndex);
      if (vaultFile == null) {
        return (false);
      }

      vm = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper ().GetVaultManager ();
      // The status message with the version number and both paths is sent, and mDownloaded set,
      // only when the manager reports success.
      if (vm.DownloadFile (vaultFile, true)) {
        vs = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper ().GetVaultStatus ();
        vs.SendStatusMessage (129,
                              vaultFile.mFile.VerNum,
                              vaultFile.GetFullFilePath (),
                              vaultFile.mLocalFilename, false);
        mDownloaded = true;
      }

      return (mDownloaded);
    }

    public bool WasDownloaded () { return (mDownloaded); }

    public void Dispose () {
      System.GC.SuppressFinalize (this);
    }
  }
}
