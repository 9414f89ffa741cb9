/*
 * Holds the client-side state of one vault document: a bit set of status flags, the local path,
 * the server file and folder records, checksum fields, the checked-out user, and mDepFileId, which
 * starts at -1. Accessors read and replace these fields directly. The path and date helpers work
 * from mFile and mFolder, so those must be set before the helpers are called. A static helper asks
 * mpr.dll to turn a mapped-drive path into its universal name.
 */
using System.Runtime.InteropServices;
using Vault8WebServices;
using VaultDocumentService = Vault8WebServices.VaultDocumentService;

namespace WelnoVik {
  public class VaultFile {
    /// <summary>
    /// The flags are distinct powers of two, so they combine in mStatus as bits; for example,
    /// checked out plus modified gives 1 | 8 = 9, and kVFStatusNone means no bit is set.
    /// </summary>
    public const int kVFStatusNone = 0;
    public const int kVFStatusCheckedOut = 1;
    public const int kVFStatusCheckedOutOther = 2;
    public const int kVFStatusOutOfDate = 4;
    public const int kVFStatusModified = 8;
    public const int kVFStatusMissing = 16;
    public const int kVFStatusHidden = 32;
    public const int kVFStatusShareLock = 64;

    /// <summary>
    /// SetStatus replaces the whole bit set, so a caller that wants to add one flag must OR it into
    /// GetStatus itself.
    /// </summary>
    public int mStatus;
    public string mLocalFilename;
    public VaultDocumentService.File mFile;
    public VaultDocumentService.Folder mFolder;
    public int mChecksum;
    public long mChecksumModifiedDate;
    public string mCheckedOutUser;
    public long mDepFileId;

    public VaultFile () {
      mStatus = kVFStatusNone;
      mLocalFilename = null;
      mFile = null;
      mFolder = null;
      mChecksum = 0;
      mChecksumModifiedDate = 0L;
      mCheckedOutUser = null;
      mDepFileId = -1L;
    }

    public int GetStatus () { return (mStatus); }
    public void SetStatus (int iStatus) { mStatus = iStatus; }

    public string GetLocalFilename () { return (mLocalFilename); }
    public void SetLocalFileName (string strFile) { mLocalFilename = strFile; }

    public VaultDocumentService.File GetFile () { return (mFile); }
    public void SetFile (VaultDocumentService.File file) { mFile = file; }

    public VaultDocumentService.Folder GetFolder () { return (mFolder); }
    public void SetFolder (VaultDocumentService.Folder folder) { mFolder = folder; }

    /// <summary>
    /// Joins the folder FullName and the file Name with a forward slash; for example, "$/Parts" and
    /// "a.ipt" give "$/Parts/a.ipt". It throws NullReferenceException when mFolder or mFile is
    /// unset.
    /// </summary>
    public string GetFullFilePath () {
      string strReturn = null;

      strReturn = mFolder.FullName + "/";
      strReturn = strReturn + mFile.Name;

      return (strReturn);
    }

    /// <summary>
    /// Uses the check-in date for a checked-in file and the create date for a checked-out one, then
    /// formats it in the current culture as the short date and long time separated by a space.
    /// </summary>
    public string GetModifiedDate () {
      string strReturn = null;
      System.DateTime dt;

      dt = new System.DateTime ();
      if (mFile.CheckedOut == false) {                    // Checked In and so CheckInDate is correct
        dt = mFile.CkInDate;
      } else {                                            // Checked Out and so the CreateDate is correct
        dt = mFile.CreateDate;
      }

      strReturn = dt.ToShortDateString () + " ";
      strReturn = strReturn + dt.ToLongTimeString ();

      return (strReturn);
    }

    /// <summary>
    /// Makes the same date choice as GetModifiedDate, but returns a Windows file time, which
    /// ToFileTime converts to UTC, so results compare numerically; dates before 1601 UTC throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public long GetModifiedDateInt64 () {
      System.DateTime dt;

      dt = new System.DateTime ();
      if (mFile.CheckedOut == false) {                    // Checked In and so CheckInDate is correct
        dt = mFile.CkInDate;
      } else {                                            // Checked Out and so the CreateDate is correct
        dt = mFile.CreateDate;
      }

      return (dt.ToFileTime ());
    }

    /// <summary>
    /// Read from mFile, whereas GetCheckoutUserName returns a stored field that
    /// VaultFileHistory.GetVaultFile fills with a version's creator.
    /// </summary>
    public string GetCreateUserName () { return (mFile.CreateUserName); }

    public string GetCheckoutUserName () { return (mCheckedOutUser); }

    [DllImport ("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetUniversalNameW (string lpLocalPath, int dwInfoLevel, System.IntPtr lpBuffer, ref int lpBufferSize);

    // A path on a mapped network drive as its \\server\share name; where that fails, or off Windows, the path as it is.
    public static string ConvertLocalToUNC (string strLocal) {
      string strReturn;
      int iSize;
      System.IntPtr pBuffer;

      strReturn = strLocal;
      if (!System.OperatingSystem.IsWindows ()) {
        return (strReturn);
      }

      // Level 1 is UNIVERSAL_NAME_INFO_LEVEL, so on success the buffer starts with a pointer to
      // the universal-name string held later in the same buffer; ReadIntPtr follows that pointer.
      // Any nonzero result leaves strReturn as the local path.
      iSize = 2048;
      pBuffer = Marshal.AllocHGlobal (iSize);
      if (WNetGetUniversalNameW (strLocal, 1, pBuffer, ref iSize) == 0) { // UNIVERSAL_NAME_INFO_LEVEL
        strReturn = Marshal.PtrToStringUni (Marshal.ReadIntPtr (pBuffer));
      }
      // Freed only after PtrToStringUni has copied the string out of the buffer.
      Marshal.FreeHGlobal (pBuffer);

      return (strReturn);
    }
  }
}
