using Vault8WebServices.VaultSecurityService;
using Vault8WebServices.VaultDocumentService;
using Vault8WebServices.VaultKnowledgeVaultService;
using System;
using System.Collections;
using System.IO;
using File = Vault8WebServices.VaultDocumentService.File;

namespace WelnoVik
{
    public partial class VaultManager
    {
        public VaultManager()
        {
            // Chunked transfers stay off until a successful SignIn turns them on, so a fresh
            // manager only ever makes whole-file transfers.
            mSupportIncremental = false;
            mStreamSizeLarge = kDefFileByPartsBufferLarge;
            mStreamSizeSmall = kDefFileByPartsBufferSmall;
            // Default whole-file limit of 209,715,200 bytes (200 × 1,048,576);
            // GetServerMaxFileSize replaces it with the server's own limit after sign-in when that
            // query succeeds.
            mServerMaxFileSize = 209715200L;
            mVaultFiles = new Hashtable();
        }

        /// <summary>
        /// Points the security and document services at strServer, signs in, shares the resulting
        /// ticket with the document service and loads the workspace folders. piErrorCode is a raw
        /// pointer, which is why the method is unsafe. On any exception the error is reported, the
        /// code is written through piErrorCode when it is non-null, and false is returned without
        /// touching the chunking flag or the size limit.
        /// </summary>
        public unsafe bool SignIn(string strUser, string strPassword, string strServer, string strVault, long* piErrorCode)
        {
            SecurityService SecurityService = null;
            DocumentService DocumentService = null;
            // Taken before the try so the catch block can always report through it.
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            try
            {
                SecurityService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetSecurityService();

                // Modify web service URL based on the service url server name
                System.UriBuilder secUri = new System.UriBuilder(SecurityService.Url);
                // Only the host is replaced; scheme, port and path of the configured service URL
                // are kept, so a URL on host A becomes the same URL on host strServer.
                secUri.Host = strServer;
                SecurityService.Url = secUri.Uri.ToString();

                // A fresh, empty header is attached before signing in, and SignIn fills it with
                // the ticket and user id read below.
                SecurityService.SecurityHeaderValue = new Vault8WebServices.VaultSecurityService.SecurityHeader();
                // This must come before the header copy below, because the ticket and user id
                // copied there are the ones this call leaves in the security header.
                SecurityService.SignIn(strUser, strPassword, strVault);

                DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
                System.UriBuilder docUri = new System.UriBuilder(DocumentService.Url);
                docUri.Host = strServer;
                DocumentService.Url = docUri.Uri.ToString();

                // The document service gets its own header object of its own type; only the ticket
                // and user id are carried over from the security header.
                DocumentService.SecurityHeaderValue = new Vault8WebServices.VaultDocumentService.SecurityHeader();
                DocumentService.SecurityHeaderValue.Ticket = SecurityService.SecurityHeaderValue.Ticket;
                DocumentService.SecurityHeaderValue.UserId = SecurityService.SecurityHeaderValue.UserId;

                // Registers the vault root and library folders with the workspace. An exception
                // from its GetFolderRoot call is not caught inside it and lands in the catch
                // below; its own false return is ignored here.
                ProcessWorkspaces();
                // Recorded only once every step above has succeeded; ResolveCheckedOutStatus
                // compares checkout owners against this name.
                mUser = strUser;
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                
                // The pointer is optional; a null pointer only skips writing the error code.
                if (piErrorCode != null)
                    *piErrorCode = VStatus.GetLastExceptionErrorCode();

                return false;
            }

            // Runs only after a successful sign-in: chunked transfers are turned on first, then
            // the server limit is fetched, which the whole-file paths check against only while
            // chunking is on.
            TestIncrementalSupport();
            GetServerMaxFileSize(strServer);
            return true;
        }

        /// <summary>
        /// Signs out of the security service and reports failure as false. The file cache and mUser
        /// are left as they are, so cached entries outlive the session until EmptyCache is called.
        /// </summary>
        public bool SignOut()
        {
            SecurityService SecurityService = null;
            VaultStatus VStatus = null;

            SecurityService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetSecurityService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            // Cleared before the sign-out call, so even a failed sign-out leaves only whole-file
            // transfers enabled.
            mSupportIncremental = false;            

            try
            {
                SecurityService.SignOut();
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds a local file to the vault through the transfer ladder, then optionally checks it
        /// straight out. A false result can mean the upload failed or that the upload worked but
        /// the follow-up checkout did not.
        /// </summary>
        public bool AddFile(string strFilename, string strComment, bool bKeepCheckedOut, bool bHidden, long[] iDepFileIDArray, long[] iAttachFileIDArray)
        {
            bool bTryAgain;
            // Source arrays have the same length as the id arrays and hold only nulls, or are null
            // when the id arrays are null or empty.
            string[] strDepSources = GetSourcesArray(iDepFileIDArray);
            string[] strAttachSources = GetSourcesArray(iAttachFileIDArray);

            // bTryAgain stays false after a folder failure or a success, which stops both chunked
            // rungs below.
            bool bAdded = AddFileWhole(strFilename, strComment, bKeepCheckedOut, bHidden, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, out bTryAgain);

            // Large parts are tried first; the small-part rung only runs when this one also asks
            // to try again.
            if (!bAdded && bTryAgain && mSupportIncremental)
                bAdded = AddFileByParts(strFilename, strComment, bKeepCheckedOut, bHidden, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, mStreamSizeLarge, out bTryAgain);

            if (!bAdded && bTryAgain && mSupportIncremental)
                bAdded = AddFileByParts(strFilename, strComment, bKeepCheckedOut, bHidden, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, mStreamSizeSmall, out bTryAgain);

            // the writable local copy of a file kept checked out is the user's checkout
            if (bAdded && bKeepCheckedOut)
            {
                // The new file is looked up in the cache or on the server so there is a vault
                // record to check out; if none is found the add reports false even though the
                // upload went through.
                VaultFile VFile = GetVaultFile(strFilename, false);
                // Checkout runs without replacing the local copy, so the file just uploaded stays
                // in place and only its read-only flag is cleared.
                bAdded = VFile != null && Checkout(VFile, strComment, false);
            }

            return bAdded;
        }

        /// <summary>
        /// Checks a file out against this machine and the UNC form of the local path, working on a
        /// fresh copy from GetLatestVersion so the server ids are current. The caller's VaultFile
        /// supplies paths for messages and, when the local copy is kept, the file whose read-only
        /// flag is cleared. Returns false if the latest version cannot be fetched or the checkout
        /// call throws.
        /// </summary>
        public bool Checkout(VaultFile VFile, string strComment, bool bReplaceLocalCopy)
        {
            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            // Copies VFile and replaces its file record with the latest one; VFile.mFile must
            // already be set, because its MasterId is read.
            VaultFile VFileTemp = GetLatestVersion(VFile);

            // A null copy or file record means the server lookup failed or returned nothing; the
            // checkout is reported as failed before any server change.
            if (VFileTemp == null || VFileTemp.mFile == null)
            {
                VStatus.SendStatusMessage(120, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                return false;
            }

            string localUNC = null;
            byte[] resultByteArray = null;

            try
            {
                // The checkout is recorded against the UNC form of the local filename and the
                // machine name; ResolveCheckedOutStatus later compares the checkout machine and
                // path against the same kinds of values.
                localUNC = VaultFile.ConvertLocalToUNC(VFileTemp.mLocalFilename);
                documentService.CheckoutFile(VFileTemp.mFolder.Id, VFileTemp.mFile.Id, CheckoutFileOptions.Master, Environment.MachineName, localUNC, strComment, false, true, out resultByteArray);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(120, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                return false;
            }

            VStatus.SendStatusMessage(111,
                VFileTemp.GetFullFilePath(), VFile.mLocalFilename, false);

            // When replacing, the file is fetched again after the checkout and downloaded writable
            // (bReadOnly false). A failed download is only reported and true is still returned,
            // because the checkout itself succeeded.
            if (bReplaceLocalCopy == true)
            {
                // need to refresh to read only from vault
                VFileTemp = GetLatestVersion(VFileTemp);

                if (VFileTemp == null || VFileTemp.mFile == null)
                {
                    VStatus.SendStatusMessage(122, VFile.mLocalFilename,
                                VFile.GetFullFilePath(), false);
                    return false;
                }

                // Writable download, since the user now holds the checkout.
                if (DownloadFile(VFileTemp, false) == false)
                    VStatus.SendStatusMessage(122, VFileTemp.mLocalFilename,
                        VFileTemp.GetFullFilePath(), false);
            }
            else
                SetReadOnlyAttribute(VFile.mLocalFilename, false);

            return true;
        }

        /// <summary>
        /// Checks a file in through the same whole, large-part, small-part ladder as AddFile. A
        /// whole checkin that finds nothing modified returns true without uploading, which ends the
        /// ladder at once.
        /// </summary>
        public bool Checkin(VaultFile VFile, string strComment, bool bKeepCheckedOut, long[] iDepFileIDArray, long[] iAttachFileIDArray)
        {
            bool bTryAgain;
            string[] strDepSources = GetSourcesArray(iDepFileIDArray);
            string[] strAttachSources = GetSourcesArray(iAttachFileIDArray);

            // Status checks, the no-change shortcut and the size check happen inside CheckinWhole;
            // bTryAgain decides whether the chunked rungs run.
            bool bCheckedIn = CheckinWhole(VFile, strComment, bKeepCheckedOut, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, out bTryAgain);

            if (!bCheckedIn && bTryAgain && mSupportIncremental)
                bCheckedIn = CheckinByParts(VFile, strComment, bKeepCheckedOut, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, mStreamSizeLarge, out bTryAgain);

            if (!bCheckedIn && bTryAgain && mSupportIncremental)
                bCheckedIn = CheckinByParts(VFile, strComment, bKeepCheckedOut, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, mStreamSizeSmall, out bTryAgain);

            return bCheckedIn;
        }

        /// <summary>
        /// Undoes a checkout by master id, marks the local copy read-only and, if asked, replaces
        /// it with the latest version downloaded read-only. As in Checkout, a failed replacement
        /// download is only reported and true is still returned.
        /// </summary>
        public bool UndoCheckout(VaultFile VFile, bool bReplaceLocalCopy)
        {
            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            // The fresh copy supplies the MasterId; the failure message uses the caller's paths.
            VaultFile VFileTemp = GetLatestVersion(VFile);

            if (VFileTemp == null || VFileTemp.mFile == null)
            {
                VStatus.SendStatusMessage(124,
                    VFile.GetFullFilePath(), false);
                return false;
            }

            try
            {
                byte[] resultByteArray = null;
                // Undo works on the master id, so it applies to the file as a whole rather than to
                // one version record.
                documentService.UndoCheckoutFile(VFileTemp.mFile.MasterId, false, out resultByteArray);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(124, VFile.GetFullFilePath(), false);
                return false;
            }

            // Runs before any replacement download; DownloadFile clears the flag itself before
            // overwriting and then sets the one it is given.
            SetReadOnlyAttribute(VFile.mLocalFilename, true);

            VStatus.SendStatusMessage(114,
                VFileTemp.GetFullFilePath(), false);

            // Fetched again because undoing the checkout changes the file's state on the server.
            if (bReplaceLocalCopy == true)
            {
                VFileTemp = GetLatestVersion(VFileTemp);

                if (VFileTemp == null || VFileTemp.mFile == null)
                {
                    VStatus.SendStatusMessage(122, VFile.mLocalFilename,
                                VFile.GetFullFilePath(), false);
                    return false;
                }

                if (DownloadFile(VFileTemp, true) == false)
                    VStatus.SendStatusMessage(122, VFileTemp.mLocalFilename,
                        VFileTemp.GetFullFilePath(), false);
            }
            return true;
        }

        /// <summary>
        /// Downloads the latest version read-only unless the checksum stored on VFile already
        /// equals the server's. Only the copy from GetLatestVersion is downloaded; VFile itself is
        /// not updated here, so its cached status stays as it was until the next resolve.
        /// </summary>
        public bool GetLatest(VaultFile VFile)
        {
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            // need to get the information for the lastest file in vault to get the current version #
            VaultFile VFileTemp = GetLatestVersion(VFile);

            if (VFileTemp == null || VFileTemp.mFile == null)
            {
                VStatus.SendStatusMessage(125,
                    VFile.GetFullFilePath(), false);
                return false;
            }

            // A stored checksum equal to the latest Cksum reports status 138 and returns true with
            // no transfer. A missing local file has a stored checksum of 0 from
            // ResolveFileVersionAndStatus and so only skips when the server checksum is also 0.
            if (VFile.mChecksum == VFileTemp.mFile.Cksum)
            {
                VStatus.SendStatusMessage(138,
                    VFile.mLocalFilename, VFileTemp.GetFullFilePath(), false);
                return true;
            }

            // Download failures are reported with the same status 125 as a failed lookup.
            if (!DownloadFile(VFileTemp, true))
            {
                VStatus.SendStatusMessage(125,
                    VFile.GetFullFilePath(), false);
                return false;
            }

            VStatus.SendStatusMessage(115,
                VFileTemp.GetFullFilePath(), VFile.mLocalFilename, false);
            return true;
        }

        /// <summary>
        /// Same flow as GetLatest, but for version ver fetched with GetSpecificVersion and reported
        /// with the 285–287 status codes.
        /// </summary>
        public bool GetVersion(VaultFile VFile, int ver)
        {
            VaultStatus VStatus;
            VaultFile VFileTemp;

            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            // need to get the information for the specified file in vault to get the current version #
            VFileTemp = GetSpecificVersion(VFile, ver);

            // A version the server rejects or returns null for ends here with false.
            if (VFileTemp == null || VFileTemp.mFile == null)
            {
                VStatus.SendStatusMessage(286,
                    VFile.GetFullFilePath(), false);
                return false;
            }

            if (VFile.mChecksum == VFileTemp.mFile.Cksum)
            {
                VStatus.SendStatusMessage(285,
                    VFile.mLocalFilename, VFileTemp.GetFullFilePath(), false);
                return true;
            }

            // Downloaded read-only, like GetLatest.
            if (DownloadFile(VFileTemp, true) == false)
            {
                VStatus.SendStatusMessage(286,
                    VFile.GetFullFilePath(), false);
                return false;
            }

            VStatus.SendStatusMessage(287,
                VFileTemp.GetFullFilePath(), VFile.mLocalFilename, false);

            return true;
        }

        /// <summary>
        /// Downloads into a randomly named temporary file beside the local file and only then
        /// replaces the local file, so a failed transfer leaves the old copy in place. A chunked
        /// rung reopens the temporary file with FileMode.Create, which truncates whatever a failed
        /// earlier rung wrote.
        /// </summary>
        public bool DownloadFile(VaultFile VFile, bool bReadOnly)
        {
            bool bTryAgain;
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            // VFile.mLocalFilename must be a path FileInfo accepts; its directory decides where
            // the temporary file goes.
            System.IO.FileInfo localFileInfo = new System.IO.FileInfo(VFile.mLocalFilename);

            // download beside the local file, which stays as it is until the download is whole
            Directory.CreateDirectory(localFileInfo.DirectoryName);
            // Being in the same directory keeps the final move on the same volume as the target.
            string strTempFilename = Path.Combine(localFileInfo.DirectoryName, Path.GetRandomFileName());

            // The whole-file rung writes to the temporary file only, never to the local filename.
            bool bDownloaded = DownloadFileWhole(VFile, strTempFilename, bReadOnly, out bTryAgain);

            // Chunked rungs run only after a whole-file attempt that set bTryAgain, and only while
            // chunking is on.
            if (!bDownloaded && bTryAgain && mSupportIncremental)
                bDownloaded = DownloadFileByParts(VFile, strTempFilename, bReadOnly, mStreamSizeLarge, out bTryAgain);

            if (!bDownloaded && bTryAgain && mSupportIncremental)
                bDownloaded = DownloadFileByParts(VFile, strTempFilename, bReadOnly, mStreamSizeSmall, out bTryAgain);

            try
            {
                // bReadOnly is applied here, after the move, rather than inside the transfer
                // rungs.
                if (bDownloaded)
                {
                    // The old copy may be read-only after a checkin or a get; clearing its flag
                    // first lets the overwriting move replace it.
                    SetReadOnlyAttribute(VFile.mLocalFilename, false);
                    // The overwrite argument replaces an existing local file; without it the move
                    // would fail whenever a local copy exists.
                    System.IO.File.Move(strTempFilename, VFile.mLocalFilename, true);
                    SetReadOnlyAttribute(VFile.mLocalFilename, bReadOnly);
                }
                else
                    System.IO.File.Delete(strTempFilename);
            }
            catch (Exception ex)
            {
                // A failure while moving or deleting turns the result into false even if the
                // transfer itself worked.
                VStatus.SendExceptionMessage(ex, false);
                return false;
            }

            return bDownloaded;
        }

        /// <summary>
        /// Returns the cached VaultFile for a local filename, or builds one from the server on a
        /// miss and caches it. With bUpdateEntireCache every cached entry is refreshed first in one
        /// batched call, whether or not the requested file is among them; an empty cache skips that
        /// step.
        /// </summary>
        public VaultFile GetVaultFile(string strFilename, bool bUpdateEntireCache)
        {
            VaultFile tempFile;

            // first update the entire cache if requested
            if (bUpdateEntireCache == true && mVaultFiles.Count > 0)
            {
                int i;
                IDictionaryEnumerator Enumerator;

                // The cached values are copied into an array so UpdateVaultFiles can send all
                // master ids in one request; entries are updated in place, so the cache sees the
                // new status without being rewritten.
                VaultFile[] VaultFiles = new VaultFile[mVaultFiles.Count];
                Enumerator = mVaultFiles.GetEnumerator();
                i = 0;
                while (Enumerator.MoveNext())
                {
                    VaultFiles[i] = (VaultFile)(Enumerator.Value);
                    i++;
                }
                // Its result is ignored: if the batch fails, the cached entries simply keep their
                // old status.
                UpdateVaultFiles(VaultFiles);
            }

            // grab file from cache
            tempFile = (VaultFile)mVaultFiles[strFilename];


            // Hashtable returns null for a missing key, so a miss falls through to the server
            // lookup; string keys compare case-sensitively, so the same file under a differently
            // cased name is a separate entry.
            if (tempFile != null)
            {
                // the file exists in the cache so just return it
                return tempFile;
            }

            // A path outside the workspace, a file or folder not in the vault, or a failed call
            // yields null and nothing is cached, so the next call asks the server again.
            tempFile = GetNewVaultFile(strFilename);

            if (tempFile != null)
            {
                // Stored under the filename exactly as the caller passed it.
                AddVaultFile(strFilename, tempFile);
                return tempFile;
            }

            return null;
        }

        /// <summary>
        /// Cache-only lookup: never contacts the server and returns null on a miss.
        /// </summary>
        public VaultFile GetVaultFile2(string strFilename)
        {
            return (VaultFile)mVaultFiles[strFilename];
        }

        /// <summary>
        /// Batch form of the single-file lookup. Returns an array as long as the input whose first
        /// count slots hold a VaultFile for each path the workspace could map, in input order;
        /// unmapped paths are skipped and the trailing slots stay null. Entries get a file record
        /// only when the server knows the file and a folder only when the folder exists, and only
        /// entries with both are cached. Server errors or a reply of the wrong length return the
        /// array as filled so far.
        /// </summary>
        public VaultFile[] GetNewVaultFiles(string[] strFilenames)
        {
            VaultFile[] newVaultFiles;

            VaultStatus vStatus;
            VaultWorkspace vWorkspace;
            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            vStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();

            // An empty input gives null rather than an empty array.
            if (strFilenames.Length == 0)
                return null;

            // first convert all physical paths to virtual paths
            int convertSize = strFilenames.Length;
            int count = 0;
            ArrayList filePathArray = new ArrayList(convertSize);
            string[] VaultPathnames;
            string strTempPath="";

            newVaultFiles = new VaultFile[convertSize];
            // Mapped files are packed to the front: with inputs p0, p1, p2 where only p1 fails to
            // map, slot 0 holds p0, slot 1 holds p2 and slot 2 stays null.
            for (int i = 0; i < convertSize; i++)
            {
                // The false argument is the file form of the conversion; AddFolder and FindFolder
                // pass true and use the result as a folder path.
                strTempPath = vWorkspace.ConvertToVaultPath(strFilenames[i], false);

                if (strTempPath != null)
                {
                    VaultFile tempFile = new VaultFile();
                    tempFile.mLocalFilename = strFilenames[i];
                    newVaultFiles[count] = tempFile;
                    filePathArray.Add(strTempPath);
                    count++;
                }
                else
                {
                    // Each unmapped path is reported with the workspace it fell outside, and the
                    // rest of the batch continues.
                    vStatus.SendStatusMessage(291,
                        strFilenames[i], vWorkspace.GetWorkspace(), false);
                    continue;
                }
            }

            // Nothing mapped: null rather than an all-null array.
            if (count == 0)
                return null;

            VaultPathnames = new string[filePathArray.Count];
            IEnumerator filePathEnum = filePathArray.GetEnumerator();
            int index = 0;
            while (filePathEnum.MoveNext())
            {
                VaultPathnames[index] = (string)filePathEnum.Current;
                index++;
            }

            File[] fileArray;

            // grab all the virtual paths
            try
            {
                // One request for every mapped path; the reply is read by index against
                // VaultPathnames and newVaultFiles.
                fileArray = documentService.FindLatestFilesByPaths(VaultPathnames);
            }
            catch (Exception ex)
            {
                vStatus.SendExceptionMessage(ex, false);
                return newVaultFiles;
            }

            // Because replies are matched by index, any length other than count stops here,
            // leaving all entries without file or folder data.
            if (fileArray == null || fileArray.Length != count)
                return newVaultFiles;

            // build new file list to return to the plugin
            // get the folder id list for new files (this will let us know if the file exists on the server if so, we are missing the folder id)
            ArrayList folderPathArray = new ArrayList();
            // folderOffsets[i] is the index in folderPathArray of file i's folder. Only runs of
            // consecutive files in one folder share an entry: folders a, a, b, a give
            // folderPathArray [a, b, a] and offsets [0, 0, 1, 2].
            int[] folderOffsets = new int[count];
            string strPreviousFolder = null;
            int currCount = 0;

            for (int i = 0; i < count; i++)
            {
                string strTempStorage = vWorkspace.RemoveFileFromPath(VaultPathnames[i]);

                if (i == 0)
                {
                    folderPathArray.Add(strTempStorage);
                    folderOffsets[i] = currCount;
                    currCount++;
                }
                else
                {
                    // Compared only with the most recently added folder, which is why a folder
                    // that reappears after another gets a second entry.
                    strPreviousFolder = (string)folderPathArray[currCount - 1];

                    if (String.Compare(strTempStorage, strPreviousFolder) == 0)
                        folderOffsets[i] = currCount - 1;
                    else
                    {
                        folderPathArray.Add(strTempStorage);
                        folderOffsets[i] = currCount;
                        currCount++;
                    }
                }

                // A MasterId of -1 marks a path the server has no file for; that entry keeps a
                // null mFile, which later keeps it out of the cache.
                if (fileArray[i].MasterId != -1)
                    ResolveFileVersionAndStatus(newVaultFiles[i], fileArray[i], newVaultFiles[i].mLocalFilename);
            }

            // Get the folder and file ids
            Folder[] folderArray;
            try
            {
                if (folderPathArray.Count > 0)
                {
                    string[] folderPathList = new String[folderPathArray.Count];
                    IEnumerator folderPathEnum = folderPathArray.GetEnumerator();
                    index = 0;
                    while (folderPathEnum.MoveNext())
                    {
                        folderPathList[index] = (string)folderPathEnum.Current;
                        index++;
                    }
                    // One request for all distinct runs of folders; the reply is read back through
                    // folderOffsets.
                    folderArray = documentService.FindFoldersByPaths(folderPathList);
                }
                else
                    folderArray = null;
            }
            catch (Exception ex)
            {
                vStatus.SendExceptionMessage(ex, false);
                return newVaultFiles;
            }

            // Without folder data no entry is cached, though entries already given file records
            // are returned as they are.
            if (folderArray == null || folderArray.Length == 0)
                return newVaultFiles;

            for (int i = 0; i < count; i++)
            {
                int folderOffset = folderOffsets[i];

                // An Id of -1 means the folder is not in the vault and mFolder stays null.
                if (folderArray[folderOffset].Id != -1)
                    newVaultFiles[i].mFolder = folderArray[folderOffset];
            }

            for (int i = 0; i < count; i++)
            {
                // Only fully resolved entries are cached, under their local filename; any entry
                // already stored under that name is replaced.
                if (newVaultFiles[i].mFile != null && newVaultFiles[i].mFolder != null)
                    AddVaultFile(newVaultFiles[i].mLocalFilename, newVaultFiles[i]);
            }			


            return newVaultFiles;
        }

        /// <summary>
        /// Returns a new VaultFile carrying the caller's file record, folder, local name,
        /// dependency id and checkout user, with mFile then replaced by the latest version found by
        /// master id; the caller's object is not changed. Status and checksum fields are not copied
        /// from VFile. Returns null on a server error or a null reply, and VFile.mFile must be set
        /// because its MasterId is read.
        /// </summary>
        public VaultFile GetLatestVersion(VaultFile VFile)
        {
            VaultStatus VStatus;
            Vault8WebServices.VaultDocumentService.File latestFileTemp = null;
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            VaultFile VFileTemp = new VaultFile();
            VFileTemp.mFile = VFile.mFile;
            VFileTemp.mFolder = VFile.mFolder;
            VFileTemp.mLocalFilename = VFile.mLocalFilename;
            VFileTemp.mDepFileId = VFile.mDepFileId;
            VFileTemp.mCheckedOutUser = VFile.mCheckedOutUser;

            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            // must get file again to get file id
            try
            {
                // The lookup goes by master id, so it follows the file across versions whatever
                // version the caller's record held.
                latestFileTemp = DocumentService.GetLatestFileByMasterId(VFile.mFile.MasterId);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            if (latestFileTemp == null)
                return null;

            VFileTemp.mFile = latestFileTemp;

            return VFileTemp;
        }

        /// <summary>
        /// Same as GetLatestVersion but fetches version ver of the master, and mDepFileId is not
        /// copied from VFile.
        /// </summary>
        public VaultFile GetSpecificVersion(VaultFile VFile, int ver)
        {
            VaultStatus VStatus;
            Vault8WebServices.VaultDocumentService.File versionFileTemp = null;
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            VaultFile VFileTemp = new VaultFile();
            VFileTemp.mFile = VFile.mFile;
            VFileTemp.mFolder = VFile.mFolder;
            VFileTemp.mLocalFilename = VFile.mLocalFilename;
            VFileTemp.mCheckedOutUser = VFile.mCheckedOutUser;

            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            // must get file again to get file id
            try
            {
                // ver is passed to the server unchecked; a version the server does not have
                // surfaces as an exception or a null reply, and both return null.
                versionFileTemp = DocumentService.GetFileByVersion(VFile.mFile.MasterId, ver);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            if (versionFileTemp == null)
                return null;

            VFileTemp.mFile = versionFileTemp;

            return VFileTemp;
        }

        /// <summary>
        /// Refreshes one VaultFile in place: fetches the latest version by master id and recomputes
        /// its file record, dependency id and status flags. Returns false on a server error or a
        /// null reply; the result of the resolve step itself is not passed on.
        /// </summary>
        public bool UpdateVaultFile(VaultFile VFile)
        {
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            Vault8WebServices.VaultDocumentService.File latestFile;
            try
            {
                latestFile = DocumentService.GetLatestFileByMasterId(VFile.mFile.MasterId);
            }
            catch (Exception ex)
            {
                VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                return false;
            }

            if (latestFile == null)
                return false;

            // Uses the object's own local filename, so checksums are taken from the copy this
            // VaultFile already points at.
            ResolveFileVersionAndStatus(VFile, latestFile, VFile.mLocalFilename);

			return true;
        }

        /// <summary>
        /// Batched refresh: one request for every master id, then each reply is resolved against
        /// the VaultFile at the same index, so the server is relied on to answer in request order
        /// with one entry per id. An empty array succeeds without contacting the server; every
        /// element needs a file record.
        /// </summary>
        public bool UpdateVaultFiles(VaultFile[] VFiles)
        {
            VaultStatus VStatus;

            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            if (VFiles.Length == 0)
                return true;

            long[] masterIdList = new long[VFiles.Length];

            for (int i = 0; i < VFiles.Length; i++)
                masterIdList[i] = VFiles[i].mFile.MasterId;

            Vault8WebServices.VaultDocumentService.File[] latestFileArray;
            try
            {
                // A failed batch leaves every VaultFile unchanged.
                latestFileArray = DocumentService.GetLatestFilesByMasterIds(masterIdList);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return false;
            }

            if (latestFileArray == null)
                return false;

            // Each entry is updated in place, so cached objects passed in see their new status
            // directly.
            for (int i = 0; i < VFiles.Length; i++)
                ResolveFileVersionAndStatus(VFiles[i], latestFileArray[i], VFiles[i].mLocalFilename);

            return true;
        }

        /// <summary>
        /// Drops every cached VaultFile; later lookups rebuild entries from the server and
        /// recompute their checksums.
        /// </summary>
        public void EmptyCache()
        {
            mVaultFiles.Clear();
        }

        /// <summary>
        /// Returns local paths of files associated with VFile. iFlags is a bit set:
        /// kVMFileAssocChildren (1) asks for children, kVMFileAssocParents (2) for parents,
        /// kVMFileAssocRecurse (4) makes both directions recursive. For example, iFlags 5 gives all
        /// children recursively and no parents, and iFlags 0 asks for neither direction.
        /// </summary>
        public String[] GetLatestAssociatedLocalFilenames(VaultFile VFile, int iFlags)
        {
            VaultStatus VStatus;
            VaultWorkspace vWorkspace;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();
            Vault8WebServices.VaultDocumentService.FilePathArray[] filePathsArray;
            bool bRecurse;
            FileAssociationTypeEnum parentType;
            FileAssociationTypeEnum childType;
            long[] fileIDs = new long[1];

            // convert flags to recurse and association values
            bRecurse = ((iFlags & kVMFileAssocRecurse) != 0);

            // A direction is either all association types or none; no finer choice of types is
            // offered through iFlags.
            parentType = (iFlags & kVMFileAssocParents) != 0 ? FileAssociationTypeEnum.All : FileAssociationTypeEnum.None;
            childType = (iFlags & kVMFileAssocChildren) != 0 ? FileAssociationTypeEnum.All : FileAssociationTypeEnum.None;


            try
            {
                // A single master id is sent, so the reply is expected to hold one path list.
                fileIDs[0] = VFile.mFile.MasterId;
                // The same recurse value is passed for parents and children, so recursion cannot
                // be chosen per direction.
                filePathsArray = DocumentService.GetLatestAssociatedFilePathsByMasterIds(fileIDs, parentType, bRecurse, childType, bRecurse, false, false, false);
            }
            catch (Exception ex)
            {
                VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            // Only the first entry of the reply is read; an empty reply or no associations gives
            // null, not an empty array.
            if (filePathsArray == null || filePathsArray.Length == 0 || filePathsArray[0].FilePaths.Length == 0)
                return null;

            string[] resultArray = new string[filePathsArray[0].FilePaths.Length];

            if (resultArray == null)
                return null;

            for (int i = 0; i < filePathsArray[0].FilePaths.Length; i++)
                resultArray[i] = vWorkspace.ConvertToLocalPath(filePathsArray[0].FilePaths[i].Path);

            return resultArray;
        }
        /// <summary>
        /// Lists knowledge vault names on strServer through a fresh service instance with only its
        /// host replaced, separate from the signed-in services. Null means either a failure or no
        /// vaults at all.
        /// </summary>
        public String[] GetKnowledgeVaultNamesByServer(String strServer)
        {
            String[] KVNames = null;
            KnowledgeVaultService knowledgeVaultService;
            System.UriBuilder docUri;
            KnowledgeVault[] knowledgeVaults;

            try
            {
                knowledgeVaultService = new KnowledgeVaultService();
                docUri = new System.UriBuilder(knowledgeVaultService.Url);

                docUri.Host = strServer;
                knowledgeVaultService.Url = docUri.Uri.ToString();

                knowledgeVaults = knowledgeVaultService.GetAllKnowledgeVaults();
                if (knowledgeVaults == null || knowledgeVaults.Length == 0)
                    return null;

                KVNames = new String[knowledgeVaults.Length];
                for (int i = 0; i < knowledgeVaults.Length; i++)
                    KVNames[i] = knowledgeVaults[i].Name;

            }
            catch (Exception ex)
            {
                VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            return KVNames;
        }

        /// <summary>
        /// Mirrors the flag a successful SignIn sets and SignOut clears.
        /// </summary>
        public bool ServerSupportsByParts()
        {
            return mSupportIncremental;
        }

        /// <summary>
        /// New sizes apply to the next chunked transfer and are used as given; they are not checked
        /// here against each other or against zero.
        /// </summary>
        public void SetStreamSizes(int iLarge, int iSmall)
        {
            mStreamSizeLarge = iLarge;
            mStreamSizeSmall = iSmall;
        }

        /// <summary>
        /// Returns the required working folder when the server enforces one; null both when it does
        /// not and when the query fails, so callers cannot tell those cases apart.
        /// </summary>
        public String GetEnforcedWorkspace()
        {
            DocumentService documentService;
            try
            {
                documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
                if (documentService.GetEnforceWorkingFolder())
                    return documentService.GetRequiredWorkingFolderLocation();
            }
            catch (Exception ex)
            {
                VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            return null;

        }

        /// <summary>
        /// Sets the workspace root from the vault root folder and registers each library folder
        /// among the root's children that has a UNC name, mapping that UNC name to its vault path.
        /// A null root counts as success with nothing registered; the GetFolderRoot call sits
        /// outside the try, so its exceptions reach the caller.
        /// </summary>
        public bool ProcessWorkspaces()
        {
            Folder[] workspaceFolders;
            Folder folderRoot;

            VaultWorkspace vWorkspace = null;
            DocumentService documentService = null;
            folderRoot = null;
            workspaceFolders = null;

            vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();
            documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            folderRoot = documentService.GetFolderRoot();

            if (folderRoot != null)
            {
                // The root is set before library folders are added, and AddFolder later stops its
                // upward walk at this root.
                vWorkspace.SetRoot(folderRoot.FullName);
                try
                {
                    // Only folders returned for the root's id are examined; non-library folders
                    // and library folders without a UNC name are skipped.
                    workspaceFolders = documentService.GetFoldersByParentId(folderRoot.Id, false);
                    for (int i = 0; i < workspaceFolders.Length; i++)
                    {
                        if (workspaceFolders[i].IsLib && workspaceFolders[i].FullUncName != null)
                            vWorkspace.AddLibraryWorkspace(workspaceFolders[i].FullUncName, workspaceFolders[i].FullName);
                    }
                }
                catch (Exception ex)
                {
                    VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                    VStatus.SendExceptionMessage(ex, false);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// First rung of the download ladder: fetches the whole content into memory and writes it
        /// to the temporary file. With chunking on, a file larger than mServerMaxFileSize is
        /// skipped with bTryAgain set and no message, so the chunked rungs take over. An
        /// out-of-memory error is reported only when chunking is off; every failure sets bTryAgain.
        /// </summary>
        private bool DownloadFileWhole(VaultFile VFile,
                                       String strTempFilename,
                                       bool bReadOnly,
                                       out bool bTryAgain)
        {
            VaultStatus VStatus;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            bTryAgain = false;

            bool retVal = true;
            byte[] contentArray = null;

            try
            {
                // The size check applies only when a chunked rung can follow; with chunking off
                // even very large files are tried whole.
                if (mSupportIncremental && VFile.mFile.FileSize > mServerMaxFileSize)
                {
                    bTryAgain = true;
                    return false;
                }

                DocumentService.DownloadFile(VFile.mFile.Id, true, out contentArray);

                // Writes the full content in one call, creating or overwriting the temporary file.
                System.IO.File.WriteAllBytes(strTempFilename, contentArray);

            }
            catch (OutOfMemoryException oomEx)
            {
                // With chunking on the chunked rungs are still to come, so the error is not
                // reported here.
                if (!mSupportIncremental)
                {
                    VStatus.SendExceptionMessage(oomEx, false);
                    VStatus.SendStatusMessage(127, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                }
                bTryAgain = true;
                retVal = false;
            }
            catch (Exception ex)
            {
                // Any other error is reported, but bTryAgain is still set, so a chunked retry
                // follows when chunking is on.
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(127, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                bTryAgain = true;
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Requests inclusive byte ranges of iStreamSize bytes and appends each reply to the
        /// temporary file until the range reaching the last byte has been written. Error handling
        /// follows DownloadFileWhole.
        /// </summary>
        private bool DownloadFileByParts(VaultFile VFile,
                                         String strTempFilename,
                                         bool bReadOnly,
                                         int iStreamSize,
                                         out bool bTryAgain)
        {
            VaultStatus VStatus;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            bTryAgain = false;

            bool retVal = true;
            FileStream ostream = null;

            try
            {
                // Create truncates any content a failed whole-file attempt left in the temporary
                // file.
                ostream = new FileStream(strTempFilename, FileMode.Create, FileAccess.ReadWrite);
                bool bSizeCheck = true;
                byte[] contentArray = null;
                long iLowerBound = 0;
                // Both bounds are inclusive, so the first range covers bytes 0 to iStreamSize − 1.
                long iUpperBound = iStreamSize - 1;

                while (bSizeCheck == true)
                {
                    // When fewer than two bytes would remain past this range, the range is
                    // stretched to the last byte and the loop ends. For example, 2,500,000 bytes
                    // with parts of 1,024,000 give ranges 0–1,023,999 and 1,024,000–2,047,999,
                    // then the third is cut to 2,048,000–2,499,999.
                    if (VFile.mFile.FileSize - iUpperBound < 2)
                    {
                        // make sure we don't have a chance of not getting the end of the previous part
                        iUpperBound = VFile.mFile.FileSize - 1;
                        bSizeCheck = false;
                    }

                    contentArray = DocumentService.DownloadFilePart(VFile.mFile.Id, iLowerBound, iUpperBound, true);

                    //write the file part in the local file
                    ostream.Write(contentArray, 0, contentArray.Length);

                    // Both ends move by a full part, so each range begins right after the previous
                    // requested end.
                    iLowerBound += iStreamSize;
                    iUpperBound += iStreamSize;
                }

            }
            catch (OutOfMemoryException oomEx)
            {
                if (!mSupportIncremental)
                {
                    VStatus.SendExceptionMessage(oomEx, false);
                    VStatus.SendStatusMessage(127, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                }
                bTryAgain = true;
                retVal = false;
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(127, VFile.GetFullFilePath(), VFile.mLocalFilename, false);
                bTryAgain = true;
                retVal = false;
            }
            finally
            {
                // Closing in finally releases the temporary file on every path, so DownloadFile
                // can move or delete it afterwards.
                if (ostream != null)
                    ostream.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Sends the local file in parts of at most iStreamSize bytes. The guid starts as passed in
        /// (Guid.Empty from both callers), each UploadFilePart call returns the guid to send with
        /// the next part, and the final one identifies the upload to AddUploadedFile or
        /// CheckinUploadedFile. Errors are reported here and set bTryAgain; success leaves it
        /// false.
        /// </summary>
        private bool UploadFileByParts(String strFilename,
                                       ref Guid guid,
                                       int iStreamSize,
                                       out bool bTryAgain)
        {
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            bTryAgain = false;
            bool	  retVal = true;
            byte[]	  uploadByteArray = null;
            FileStream     istream = null;

            // open the local file
            try
            {
                System.IO.FileInfo localFileInfo = new System.IO.FileInfo(strFilename);

                // Opened for reading while letting other readers open it, with a buffer size of 1.
                istream = new FileStream(localFileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1);

                // the end of the loop is bounded by the while statement below
                if (istream != null)
                {
                    long iFilePos,
                         iUploadLength = istream.Length;

                    iFilePos = 0; // start at the beginning of the file
                    // A zero-length file sends no parts and returns true with the guid unchanged.
                    while (iFilePos < iUploadLength)
                    {
                        // read a part from the stream
                        if (iUploadLength - iFilePos > iStreamSize)
                        {
                            // if the buffer is new or the correct size leave it alone
                            if (uploadByteArray == null || uploadByteArray.Length != iStreamSize)
                                uploadByteArray = new byte[iStreamSize];
                        }
                        else
                        {
                            // smaller than the default stream size so we have to make a new buffer of the exact size left in the file
                            uploadByteArray = new byte[(int)(iUploadLength - iFilePos)];
                        }

                        int iByteRead = 0;
                        // Read may return fewer bytes than asked, so it repeats until the buffer
                        // is full before the part is sent.
                        while (iByteRead < uploadByteArray.Length)
                        {
                            int iPartByteRead = istream.Read(uploadByteArray, iByteRead, uploadByteArray.Length - iByteRead);
                            iByteRead += iPartByteRead;
                        }
                        // The returned guid replaces the one passed in, and the caller sees it
                        // through ref once the loop ends.
                        guid = DocumentService.UploadFilePart(guid, uploadByteArray);

                        iFilePos += uploadByteArray.Length;
                    }
                }
            }
            catch (OutOfMemoryException oomEx)
            {
                // Both callers run only with chunking on, so an out-of-memory error is not
                // reported from here in practice, but it still sets bTryAgain.
                if (!mSupportIncremental)
                {
                    VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                    VStatus.SendExceptionMessage(oomEx, false);
                }
                bTryAgain = true;
                retVal = false;
            }
            catch (Exception ex)
            {
                VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                bTryAgain = true;
                retVal = false;
            }
            finally
            {
                if (istream != null)
                    istream.Close();
            }

            return retVal;
        }

        /// <summary>
        /// Makes sure the vault folder for the file exists, then uploads the whole file from memory
        /// with its last-write time, dependency and attachment arrays and a classification from its
        /// extension. A folder failure returns false with bTryAgain false, so no chunked retry
        /// follows; an oversized file with chunking on, or any upload failure, sets bTryAgain.
        /// </summary>
        private bool AddFileWhole(String strFilename,
                                  String strComment,
                                  bool bKeepCheckedOut,
                                  bool bHidden,
                                  long[] iDepFileIDArray,
                                  String[] strDepSources,
                                  long[] iAttachFileIDArray,
                                  String[] strAttachSources,
                                  out bool bTryAgain)
        {
            VaultStatus VStatus;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            bTryAgain = false;

            // Creates any missing folders on the path; those stay on the server even if the upload
            // below fails.
            Folder folderAdded = AddFolder(strFilename);

            if (folderAdded == null || folderAdded.Id == -1)
            {
                VStatus.SendStatusMessage(
                    117,
                    strFilename,
                    false);
                VStatus.SendStatusMessage(118, strFilename, false);
                return false;
            }

            System.IO.FileInfo localFileInfo = null;

            try
            {
                localFileInfo = new System.IO.FileInfo(strFilename);

                // The limit only applies while chunking is on, because only then can a chunked
                // rung take over.
                if (mSupportIncremental)
                {
                    if (localFileInfo.Length > mServerMaxFileSize)
                    {
                        bTryAgain = true;
                        return false;
                    }
                }

                // Reads the whole file into memory; a file too large for that throws
                // OutOfMemoryException, which is caught below and hands the ladder to chunked
                // uploads.
                byte[] contentArray = System.IO.File.ReadAllBytes(strFilename);
                DateTime modTime = localFileInfo.LastWriteTime;

                // The file is added under its local name in the found or created folder, with no
                // extra properties (the null argument) and the hidden flag passed through.
                DocumentService.AddFile(folderAdded.Id, localFileInfo.Name, strComment,
                                                        modTime, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, null,
                                                        GetFileClassification(localFileInfo.Extension), bHidden, contentArray);
            }
            catch (OutOfMemoryException oomEx)
            {
                // With chunking on the error is left for the chunked rungs, so nothing is reported
                // yet.
                if (!mSupportIncremental)
                {
                    VStatus.SendExceptionMessage(oomEx, false);
                    VStatus.SendStatusMessage(118, strFilename, false);
                }
                bTryAgain = true;
                return false;
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(118, strFilename, false);
                bTryAgain = true;
                return false;
            }

            // The reported vault path joins the folder's full name and the file name with a slash,
            // e.g. folder root/A and file x.dat give root/A/x.dat.
            string vaultPathname = folderAdded.FullName + "/";
            vaultPathname += localFileInfo.Name;

            // Only a file not kept checked out becomes read-only; a kept file stays writable for
            // the checkout AddFile makes next.
            if (bKeepCheckedOut == false)
                SetReadOnlyAttribute(strFilename, true);

            VStatus.SendStatusMessage(
                113,
                strFilename, vaultPathname,
                false);

            return true;
        }

        /// <summary>
        /// Chunked form of AddFileWhole: uploads parts through UploadFileByParts and then registers
        /// them as a new file with the same metadata. bTryAgain comes only from the upload, so a
        /// failure of the final AddUploadedFile call leaves it false and ends the ladder.
        /// </summary>
        private bool AddFileByParts(String strFilename,
                                    String strComment,
                                    bool bKeepCheckedOut,
                                    bool bHidden,
                                    long[] iDepFileIDArray,
                                    String[] strDepSources,
                                    long[] iAttachFileIDArray,
                                    String[] strAttachSources,
                                    int iStreamSize,
                                    out bool bTryAgain)
        {
            VaultStatus VStatus;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            bTryAgain = false;

            Folder folderAdded = AddFolder(strFilename);

            if (folderAdded == null || folderAdded.Id == -1)
            {
                VStatus.SendStatusMessage(
                    117,
                    strFilename,
                    false);
                VStatus.SendStatusMessage(118, strFilename, false);
                return false;
            }

            // Created outside the try; only its name, extension and last-write time are read,
            // after the upload.
            System.IO.FileInfo localFileInfo = new System.IO.FileInfo(strFilename);

            try
            {
                Guid guid = Guid.Empty;
                if (UploadFileByParts(strFilename, ref guid, iStreamSize, out bTryAgain))
                {
                    DateTime modTime = localFileInfo.LastWriteTime;

                    // The guid from the last uploaded part tells the server which parts make up
                    // the new file.
                    DocumentService.AddUploadedFile(folderAdded.Id, localFileInfo.Name, strComment,
												modTime, iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources,
                                                null, GetFileClassification(localFileInfo.Extension), bHidden, guid);
                }
                else
                {
                    // The upload already reported its error; bTryAgain from it decides whether the
                    // small-part rung follows.
                    VStatus.SendStatusMessage(118, strFilename, false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(118, strFilename, false);
                return false;
            }

            string vaultPathname = folderAdded.FullName + "/";
            vaultPathname += localFileInfo.Name;

            // Same read-only rule as the whole-file add.
            if (bKeepCheckedOut == false)
                SetReadOnlyAttribute(strFilename, true);

            VStatus.SendStatusMessage(
                113,
                strFilename, vaultPathname, false);


            return true;
        }

        /// <summary>
        /// Before uploading, a file not flagged modified is refreshed; if it is still unmodified no
        /// content is sent: with bKeepCheckedOut the checkout stays and status 292 is reported,
        /// otherwise status 131 is reported and the checkout is undone without touching the local
        /// copy. Either way true is returned, which stops the ladder.
        /// </summary>
        private bool CheckinWhole(VaultFile VFile,
                                  String strComment,
                                  bool bKeepCheckedOut,
                                  long[] iDepFileIDArray,
                                  String[] strDepSources,
                                  long[] iAttachFileIDArray,
                                  String[] strAttachSources,
                                  out bool bTryAgain)
        {
            VaultStatus VStatus;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            bTryAgain = false;

            // make sure we have the latest version of the file before checkin
            if ((VFile.mStatus & VaultFile.kVFStatusModified) == 0)
            {
                // Recomputes mStatus from the server and the local checksum, so a stale flag on
                // the cached object cannot alone decide whether to upload; a failed refresh leaves
                // the old flags in place.
                UpdateVaultFile(VFile);
                if ((VFile.mStatus & VaultFile.kVFStatusModified) == 0)
                {
                    if (bKeepCheckedOut)
                        VStatus.SendStatusMessage(292,
                            VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                    else
                    {
                        VStatus.SendStatusMessage(131,
                            VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                        // Undoing the checkout also marks the local copy read-only; the result of
                        // the undo is not checked.
                        UndoCheckout(VFile, false);
                    }

                    return true;
                }
            }

            try
            {
                System.IO.FileInfo localFileInfo = new System.IO.FileInfo(VFile.mLocalFilename);

                // With chunking on, a file above the server limit skips the whole-file upload and
                // goes straight to the chunked rungs.
                if (mSupportIncremental)
                {
                    if (localFileInfo.Length > mServerMaxFileSize)
                    {
                        bTryAgain = true;
                        return false;
                    }
                }

                // Reads the whole local file into memory, which is where an out-of-memory error
                // for large files comes from.
                byte[] contentArray = System.IO.File.ReadAllBytes(VFile.mLocalFilename);
                DateTime modTime = localFileInfo.LastWriteTime;

                // Checks in against the master id under the file's current vault name, with the
                // local last-write time as the modification time and no extra properties.
                DocumentService.CheckinFile(VFile.mFile.MasterId, strComment, bKeepCheckedOut, modTime,
                    iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources,
                    null, false, VFile.mFile.Name, GetFileClassification(localFileInfo.Extension), false, contentArray);
 
                // Records as dependency id the id mFile held before this checkin; mFile itself is
                // not refreshed here.
                VFile.mDepFileId = VFile.mFile.Id;
            }
            catch (OutOfMemoryException oomEx)
            {
                // With chunking on the error is left for the chunked rungs.
                if (!mSupportIncremental)
                {
                    VStatus.SendExceptionMessage(oomEx, false);
                    VStatus.SendStatusMessage(119,
                        VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                }
                bTryAgain = true;
                return false;
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(119,
                    VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                bTryAgain = true;
                return false;
            }

            // After a checkin that releases the file, the local copy becomes read-only; a kept
            // checkout leaves it writable.
            if (bKeepCheckedOut == false)
                SetReadOnlyAttribute(VFile.mLocalFilename, true);

            VStatus.SendStatusMessage(112,
                VFile.mLocalFilename, VFile.GetFullFilePath(), false);
            return true;
        }

        /// <summary>
        /// Chunked form of CheckinWhole with the same no-change shortcut: uploads parts, then
        /// checks them in by master id with the final guid. bTryAgain comes only from the upload,
        /// so a failure of the final CheckinUploadedFile call ends the ladder.
        /// </summary>
        private bool CheckinByParts(VaultFile VFile,
                                    String strComment,
                                    bool bKeepCheckedOut,
                                    long[] iDepFileIDArray,
                                    String[] strDepSources,
                                    long[] iAttachFileIDArray,
                                    String[] strAttachSources,
                                    int iStreamSize,
                                    out bool bTryAgain)
        {
            VaultStatus VStatus;

            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            bTryAgain = false;
            // make sure we have the latest version of the file before checkin
            if ((VFile.mStatus & VaultFile.kVFStatusModified) == 0)
            {
                // Same refresh as in CheckinWhole; on the ladder that step has already marked the
                // file modified, so this shortcut matters mainly for a file whose flags were
                // changed in between.
                UpdateVaultFile(VFile);
                if ((VFile.mStatus & VaultFile.kVFStatusModified) == 0)
                {
                    if (bKeepCheckedOut)
                        VStatus.SendStatusMessage(292,
                            VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                    else
                    {
                        VStatus.SendStatusMessage(131,
                            VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                        UndoCheckout(VFile, false);
                    }

                    return true;
                }
            }


            try
            {
                Guid guid = Guid.Empty;
                if (UploadFileByParts(VFile.mLocalFilename, ref guid, iStreamSize, out bTryAgain))
                {
                    System.IO.FileInfo localFileInfo = new System.IO.FileInfo(VFile.mLocalFilename);
                    DateTime modTime = localFileInfo.LastWriteTime;

                    // Same metadata as the whole-file checkin, with the guid from the last
                    // uploaded part in place of the content.
                    documentService.CheckinUploadedFile(VFile.mFile.MasterId, strComment, bKeepCheckedOut, modTime,
                        iDepFileIDArray, strDepSources, iAttachFileIDArray, strAttachSources, null, false, VFile.mFile.Name,
                        guid, GetFileClassification(localFileInfo.Extension), false);

                    // As in CheckinWhole, the id mFile held before the checkin becomes the
                    // dependency id.
                    VFile.mDepFileId = VFile.mFile.Id;
                }
                else
                {
                    // The upload already reported its error; only this checkin status is added.
                    VStatus.SendStatusMessage(119,
                        VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                VStatus.SendStatusMessage(119,
                    VFile.mLocalFilename, VFile.GetFullFilePath(), false);
                return false;
            }

            if (bKeepCheckedOut == false)
                SetReadOnlyAttribute(VFile.mLocalFilename, true);

            VStatus.SendStatusMessage(112,
                VFile.mLocalFilename, VFile.GetFullFilePath(), false);
            return true;
        }

        /// <summary>
        /// Maps a local filename to its vault folder path and returns that folder when it exists;
        /// null when the path lies outside the workspace, the lookup throws, or the folder comes
        /// back empty or with Id -1.
        /// </summary>
        private Folder FindFolder(String strFilename)
        {
            Folder[] pathArray;
            Folder pathTemp;
            String[] VaultPathname;
            String strTemp;
            VaultStatus VStatus = null;
            DocumentService DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            VaultWorkspace vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();

            pathTemp = null;
            strTemp = vWorkspace.ConvertToVaultPath(strFilename, true);
            if (strTemp == null)
                return null;

            VaultPathname = new String[1];
            VaultPathname[0] = strTemp;
            pathArray = null;

            try
            {
                pathArray = DocumentService.FindFoldersByPaths(VaultPathname);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            if (pathArray == null || pathArray.Length == 0 || pathArray[0].Id == -1)
                return null;

            pathTemp = pathArray[0];

            return pathTemp;
        }
        //
        // if the path does not exist create it
        //
        private Folder AddFolder(string strFilename)
        {
            // Returns the vault folder for a local file, creating every missing folder between the
            // nearest existing ancestor and the target. Returns null when the path lies outside
            // the workspace, no existing ancestor is found, a folder name cannot be cut from the
            // path, or a call fails.
            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

            VaultWorkspace vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();
            VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();

            // With true, the conversion yields the path that is looked up below as a folder; null
            // means the file lies outside the workspace.
            string combinedPath = vWorkspace.ConvertToVaultPath(strFilename, true);

            if (combinedPath == null)
                return null;

            string[] VaultPathname = new string[1];
            VaultPathname[0] = combinedPath;

            Folder[] pathArray = null;

            try
            {
                pathArray = documentService.FindFoldersByPaths(VaultPathname);
            }
            catch (Exception ex)
            {
                VStatus.SendExceptionMessage(ex, false);
                return null;
            }

            // An existing folder is returned at once and nothing is created.
            if (pathArray != null && pathArray.Length > 0 && pathArray[0].Id != -1)
                return pathArray[0];


            string folderName;
            string TestPath = combinedPath;
            bool bFound = false;
            long ParentId = -1;
            bool bIsLib = false;

            // Each pass strips one level and looks the shorter path up; the walk stops at the
            // first folder that exists or once the stripped path equals the workspace root without
            // a match. A lookup error also ends the walk with nothing found.
            while (!bFound && String.Compare(TestPath, vWorkspace.GetRoot()) != 0)
            {
                TestPath = vWorkspace.RemoveFileFromPath(TestPath);
                VaultPathname[0] = TestPath;
                try
                {
                    pathArray = documentService.FindFoldersByPaths(VaultPathname);
                }
                catch (Exception ex)
                {
                    VStatus.SendExceptionMessage(ex, false);
                    break;
                }
                if (pathArray != null && pathArray.Length > 0 && pathArray[0].Id != -1)
                {
                    ParentId = pathArray[0].Id;
                    // The library flag of the existing ancestor is carried down to every folder
                    // created below it.
                    bIsLib = pathArray[0].IsLib;
                    bFound = true;
                }
            }

            // No existing ancestor up to the root means nothing can be created.
            if (!bFound)
                return null;


            Folder folderTemp = null;
            Folder folderReturn = null;
            // Creation resumes at the first delimiter after the found parent's path, skipping the
            // delimiter that joins them.
            int iPathSearchOffset = TestPath.Length + 1;

            // For example, with R/A existing and a target of R/A/B/C (delimiter written as /), the
            // search starts just past R/A and finds the delimiter before C, so B is created under
            // A; no delimiter follows, so C is created under B and returned.
            while (String.Compare(TestPath, combinedPath) != 0)
            {
                int iNextDelimOffset = combinedPath.IndexOf(VaultDefs.VIRTUAL_PATH_DELIM, iPathSearchOffset);

                if (iNextDelimOffset == -1)
                    TestPath = combinedPath;
                else
                {
                    // TestPath grows by one level per pass, and the search offset moves past the
                    // delimiter just used.
                    TestPath = combinedPath.Substring(0, iNextDelimOffset);
                    iPathSearchOffset = iNextDelimOffset + 1;
                }

                int iLastDelimOffset = TestPath.LastIndexOf(VaultDefs.VIRTUAL_PATH_DELIM);

                // The new folder's name is the last segment of TestPath; a path with no delimiter
                // ends the method with null.
                if (iLastDelimOffset > -1)
                    folderName = TestPath.Substring(iLastDelimOffset + 1);
                else
                    return null;

                try
                {
                    // Each new folder's id becomes the parent of the next, and its library flag is
                    // passed on.
                    folderTemp = documentService.AddFolder(folderName, ParentId, bIsLib);
                }
                catch (Exception ex)
                {
                    VStatus.SendExceptionMessage(ex, false);
                    return null;
                }


                // A null or failed creation midway returns null; folders created before it remain
                // on the server.
                if (folderTemp == null)
                    return null;

                ParentId = folderTemp.Id;
                bIsLib = folderTemp.IsLib;
                folderReturn = folderTemp;
            }

            return folderReturn;
        }

        /// <summary>
        /// Builds a VaultFile for one local filename from the server: finds the latest file at its
        /// vault path, resolves version and status, then finds its folder. Returns null when the
        /// path is outside the workspace, the file or folder is not in the vault (MasterId or Id
        /// -1), or a call fails; GetVaultFile caches a non-null result.
        /// </summary>
        private VaultFile GetNewVaultFile(String strFilename)
        {

            String[] VaultPathname;
            Vault8WebServices.VaultDocumentService.File[] fileArray;
            VaultFile VFile;
            String pathTemp;

            VaultStatus vStatus;
            VaultWorkspace vWorkspace;
            DocumentService documentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();
            vStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
            vWorkspace = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultWorkspace();

            pathTemp = vWorkspace.ConvertToVaultPath(strFilename, false);
            if (pathTemp == null)
                return null;

            VFile = new VaultFile();
            VFile.mLocalFilename = strFilename;

            VaultPathname = new String[1];
            VaultPathname[0] = pathTemp;

            fileArray = null;

            try
            {
                // A one-element request; only the first element of the reply is read.
                fileArray = documentService.FindLatestFilesByPaths(VaultPathname);
            }
            catch (Exception ex)
            {
                vStatus.SendExceptionMessage(ex, false);
                return null;
            }

            // A MasterId of -1 means no file exists at that vault path.
            if (fileArray == null || fileArray.Length == 0 || fileArray[0].MasterId == -1)
                return null;


            // resolve version and status of file
            ResolveFileVersionAndStatus(VFile, fileArray[0], strFilename);

            // get the folder id of the file
            VaultPathname[0] = vWorkspace.RemoveFileFromPath(VaultPathname[0]);
            Folder[] folderArray = null;
            try
            {
                // The folder is looked up from the vault path with the file name removed, only
                // after the file itself was found.
                folderArray = documentService.FindFoldersByPaths(VaultPathname);
            }
            catch (Exception ex)
            {
                vStatus.SendExceptionMessage(ex, false);
                return null;
            }

            if (folderArray == null || folderArray.Length == 0 || folderArray[0].Id == -1)
                return null;

            // A VaultFile is returned only with both a file record and a folder set.
            VFile.mFolder = folderArray[0];

            return VFile;
        }

        /// <summary>
        /// Recomputes a VaultFile's flags, file record and dependency id from the latest version
        /// and the local copy's checksum, choosing the newest checked-in version whose checksum
        /// matches the local file. Returns false only when the version list cannot be fetched;
        /// VFile has already been partly updated by then.
        /// </summary>
        private bool ResolveFileVersionAndStatus(VaultFile VFile, Vault8WebServices.VaultDocumentService.File LatestFile, String strFilename)
        {
            System.IO.FileInfo localFileInfo = null;
            ChecksumCache ChecksumCache = null;
            ChecksumCacheEntry ChecksumEntry = null;
            VaultStatus VStatus = null;
            DocumentService DocumentService;

            DocumentService = null;
            Vault8WebServices.VaultDocumentService.File[] arrFile;

            // Status is rebuilt from scratch on each call, starting from the latest version as
            // file record and dependency id; later steps may swap both for an older matching
            // version.
            VFile.mStatus = VaultFile.kVFStatusNone;
            VFile.mFile = LatestFile;
            VFile.mDepFileId = LatestFile.Id;


            if (VFile.mFile.Hidden)
                VFile.mStatus |= VaultFile.kVFStatusHidden;

            bool bLocalFileExists = true;

            // A missing local file keeps the latest version, clears the stored checksum and date,
            // and skips all checksum work below.
            if (System.IO.File.Exists(VFile.mLocalFilename) == false)
            {
                bLocalFileExists = false;
                VFile.mChecksum = 0;
                VFile.mChecksumModifiedDate = 0;
                VFile.mStatus |= VaultFile.kVFStatusMissing;
            }

            // Checkout flags are added before the checksum shortcut below, whose outcome depends
            // on them.
            bool bVaultFileCheckedOut = ResolveCheckedOutStatus(VFile, LatestFile, strFilename);

            if (bLocalFileExists == true)
            {
                localFileInfo = new System.IO.FileInfo(strFilename);
                int iChecksum;

                // The stored checksum is reused when the file's last-write time, as a FILETIME
                // value, equals the date saved with it; otherwise the checksum cache supplies a
                // value and that pair is stored on VFile. No cache entry counts as checksum 0.
                if (localFileInfo.LastWriteTime.ToFileTime() == VFile.mChecksumModifiedDate)
                    iChecksum = VFile.mChecksum;
                else
                {
                    ChecksumCache = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetChecksumCache();
                    ChecksumEntry = ChecksumCache.GetChecksumCache(strFilename, true);

                    if (ChecksumEntry != null)
                    {
                        iChecksum = ChecksumEntry.mChecksum;
                        VFile.mChecksum = ChecksumEntry.mChecksum;
                        VFile.mChecksumModifiedDate = ChecksumEntry.mChecksumModifiedDate;
                    }
                    else
                        iChecksum = 0;
                }

                // An unchecked-out file whose checksum equals the latest version is current, and
                // the server is not asked for other versions.
                if (bVaultFileCheckedOut == false && LatestFile.Cksum == iChecksum)
                    return true;

                DocumentService = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetDocumentService();

                arrFile = null;
                try
                {
                    // A checked-out file always reaches this request, even when its checksum
                    // matches the latest version.
                    arrFile = DocumentService.GetFilesByMasterId(LatestFile.MasterId);
                }
                catch (Exception ex)
                {
                    VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                    VStatus.SendExceptionMessage(ex, false);
                    return false;
                }

                Vault8WebServices.VaultDocumentService.File fileVersion = null;
                Vault8WebServices.VaultDocumentService.File fileLinkVersion = null;
                int iVersion = -1;

                // Over all versions of the master: entries numbered above MaxCkInVerNum are
                // skipped, the highest version whose checksum matches the local one becomes
                // fileVersion, and the highest version seen becomes fileLinkVersion. A null reply
                // leaves both null.
                for (int i = 0; arrFile != null && i < arrFile.Length; i++)
                {
                    if (arrFile[i].VerNum > arrFile[i].MaxCkInVerNum)
                        continue;

                    if (arrFile[i].Cksum == iChecksum && arrFile[i].VerNum > iVersion)
                    {
                        iVersion = arrFile[i].VerNum;
                        fileVersion = arrFile[i];
                    }

                    if (fileLinkVersion == null || fileLinkVersion.VerNum < arrFile[i].VerNum)
                        fileLinkVersion = arrFile[i];
                }

                // For example, with checked-in versions 1, 2 and 3 holding checksums A, B and C, a
                // local checksum B selects version 2 and marks it out of date, C selects version 3
                // with no flag, and an unmatched checksum marks the file modified with the
                // dependency id pointing at version 3.
                if (fileVersion != null)
                {
                    VFile.mFile = fileVersion;
                    VFile.mDepFileId = fileVersion.Id;
                    // A match below MaxCkInVerNum means a newer checked-in version exists.
                    if (fileVersion.VerNum != fileVersion.MaxCkInVerNum)
                        VFile.mStatus |= VaultFile.kVFStatusOutOfDate;
                }
                else
                {
                    if (fileLinkVersion != null)
                        VFile.mDepFileId = fileLinkVersion.Id;

                    // Modified is set whenever no version matches the local checksum, including a
                    // local checksum of 0 from a missing cache entry.
                    VFile.mStatus |= VaultFile.kVFStatusModified;
                }
            }

            return true;
        }

        /// <summary>
        /// Adds checkout flags to VFile from the server record and returns whether the file is
        /// checked out at all. Also stores the checkout owner, or null when the file is not checked
        /// out.
        /// </summary>
        private bool ResolveCheckedOutStatus(VaultFile VFile, Vault8WebServices.VaultDocumentService.File LatestFile, string strFilename)
        {
            if (LatestFile.CheckedOut == true)
            {
                // Comparisons ignore case; the checkout counts as this session's only when the
                // user matches mUser and the checkout machine matches this machine.
                bool bUserMatch = String.Compare(LatestFile.CreateUserName, mUser, true) == 0;
                bool bMachMatch = String.Compare(LatestFile.CkOutMach, Environment.MachineName, true) == 0;

                if (bUserMatch == true && bMachMatch == true)
                    VFile.mStatus |= VaultFile.kVFStatusCheckedOut;
                else
                {
                    VFile.mStatus |= VaultFile.kVFStatusCheckedOutOther;
                    string uncLocal = VaultFile.ConvertLocalToUNC(strFilename);
                    string uncVault = VaultFile.ConvertLocalToUNC(LatestFile.CkOutSpec);

                    bool bUNCLocal = uncLocal.StartsWith(VaultDefs.UNC_START);
                    bool bUNCVault = uncVault.StartsWith(VaultDefs.UNC_START);

                    // A share lock is flagged when another user holds the checkout and both the
                    // local path and the checkout path convert to UNC paths that are equal
                    // ignoring case.
                    if (!bUserMatch && bUNCLocal && bUNCVault && string.Compare(uncLocal, uncVault, true) == 0)
                        VFile.mStatus |= VaultFile.kVFStatusShareLock;
                }
                // The owner comes from the record's CreateUserName, the same field compared with
                // mUser above.
                VFile.mCheckedOutUser = LatestFile.CreateUserName;
            }
            else
                VFile.mCheckedOutUser = null;

            return LatestFile.CheckedOut;
        }

        /// <summary>
        /// Turns chunked transfers on unconditionally; the server is not asked here.
        /// </summary>
        private void TestIncrementalSupport()
        {
            mSupportIncremental = true;
        }

        /// <summary>
        /// Replaces the size limit with the server's maximum times 1,024; a reported 204,800 gives
        /// 209,715,200, the constructor default. On failure the previous limit stays in force.
        /// </summary>
        private void GetServerMaxFileSize(string strServer)
        {
            KnowledgeVaultService KnowledgeVaultService;
            System.UriBuilder docUri;

            long iServerMaxFileSize = mServerMaxFileSize;

            try
            {
                KnowledgeVaultService = new KnowledgeVaultService();
                docUri = new System.UriBuilder(KnowledgeVaultService.Url);

                docUri.Host = strServer;
                KnowledgeVaultService.Url = docUri.Uri.ToString();

                iServerMaxFileSize = KnowledgeVaultService.GetMaximumFileSize() * 1024L;
            }
            catch (Exception ex)
            {
                VaultStatus VStatus = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper().GetVaultStatus();
                VStatus.SendExceptionMessage(ex, false);
                return;
            }

            // Only reached after the whole query succeeded, so a partial failure never leaves a
            // half-set value.
            mServerMaxFileSize = iServerMaxFileSize;
        }

        /// <summary>
        /// The Hashtable indexer adds the entry or replaces one already stored under the same
        /// filename.
        /// </summary>
        private void AddVaultFile(string strFilename, VaultFile VFile)
        {
            mVaultFiles[strFilename] = VFile;
        }

        /// <summary>
        /// Does nothing when the file does not exist, so callers can use it on files that have not
        /// been downloaded yet.
        /// </summary>
        private void SetReadOnlyAttribute(string strFilename, bool bReadOnly)
        {
            System.IO.FileInfo localFileInfo = new System.IO.FileInfo(strFilename);

            if (localFileInfo.Exists)
                localFileInfo.IsReadOnly = bReadOnly;
        }

        /// <summary>
        /// A file whose extension equals VaultDefs.DWF_EXT, ignoring case, is classed as design
        /// visualization; every other file gets no classification.
        /// </summary>
        private FileClassification GetFileClassification(string strExtension)
        {
            if (String.Compare(strExtension, VaultDefs.DWF_EXT, true) == 0)
                return FileClassification.DesignVisualization;

            return FileClassification.None;
        }

        /// <summary>
        /// Builds the source array that travels with an id array: same length and all null, or null
        /// when the id array is null or empty.
        /// </summary>
        private string[] GetSourcesArray
        (
            long[] iFileIDArray
        )
        {
            string[] strArray = null;

            if (iFileIDArray != null && iFileIDArray.Length > 0)
            {
                strArray = new string[iFileIDArray.Length];
                for (int i = 0; i < iFileIDArray.Length; i++)
                    strArray[i] = null;
            }
            return strArray;
        }

        /// <summary>
        /// Only suppresses finalization; no services, streams or cache entries are released.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// VaultFile cache keyed by the local filename callers pass in; filled by GetVaultFile and
        /// GetNewVaultFiles, refreshed in place by the update methods, and emptied by EmptyCache.
        /// </summary>
        private System.Collections.Hashtable mVaultFiles;
        /// <summary>
        /// Name from the last successful SignIn, null before it; checkout ownership is judged
        /// against it.
        /// </summary>
        private string mUser;

        /// <summary>
        /// Gates every chunked rung and the whole-file size check; set after a successful SignIn
        /// and cleared by SignOut.
        /// </summary>
        private bool mSupportIncremental;
        /// <summary>
        /// Part sizes in bytes for the two chunked rungs, defaulting to 1,024,000 and 10,240 and
        /// changed through SetStreamSizes.
        /// </summary>
        private int mStreamSizeLarge;
        private int mStreamSizeSmall;
        /// <summary>
        /// Byte limit above which whole-file transfers are skipped in favour of chunked ones,
        /// applied only while chunking is on.
        /// </summary>
        private long mServerMaxFileSize;


        /// <summary>
        /// Bit flags combined in the iFlags argument of GetLatestAssociatedLocalFilenames.
        /// </summary>
        public const int kVMFileAssocChildren = 1;
        public const int kVMFileAssocParents = 2;
        public const int kVMFileAssocRecurse = 4;


        // local defs
        private const int kVMFileAttribSystem = 1;
        private const int kVMFileAttribHidden = 2;
        private const int kBinaryWriteBuffer = 1024;
        private const int kDefFileByPartsBufferLarge = 1024000;
        private const int kDefFileByPartsBufferSmall = 10240;
        private static int kVMFileAttribHiddenSystem = 3;
    }
}
