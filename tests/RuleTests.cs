/*
 * Covers the rules and failure paths that the jobs rest on, each fact building its case on the
 * base class's fresh server and temporary folder. Cases are made by signing in as a second user on
 * the same manager, shrinking the server's size limit, cloaking folders or adding library folders.
 * Each fact then asserts return values, status flags, the last error code held by the status
 * object, and the texts the client received.
 */
using System.IO;
using System.IO.Hashing;
using System.Text;
using Vault8WebServices;
using WelnoVik;
using Xunit;

namespace WelnoVikTests
{
	/// <summary>
	/// The rules and error paths that the jobs rest on.
	/// </summary>
	public unsafe class RuleTests : VaultTestBase
	{
		[Fact]
		public void StatusFlagsFollowTheLocalCopyAndTheVault()
		{
			SignInToFolder();
			string strHidden = WriteLocal("h.txt", "h");
			// The fourth argument of AddFile set to true adds the file as hidden.
			mManager.AddFile(strHidden, "", false, true, null, null);
			VaultFile VHidden = mManager.GetVaultFile(strHidden, false);
			VaultFile VModified = Add("m.txt", "m");
			VaultFile VMissing = Add("gone.txt", "g");
			VaultFile VOther = Add("o.txt", "o");
			mManager.Checkout(VOther, "", false);
			// The modified case rewrites a read-only copy, and the missing case deletes one. The
			// other file was checked out by alice.
			WriteLocal("m.txt", "changed");
			System.IO.File.Delete(VMissing.mLocalFilename);

			// another user sees alice's checkout
			SignIn("bob");
			mManager.UpdateVaultFiles(new[] { VHidden, VModified, VMissing, VOther });

			Assert.Equal(VaultFile.kVFStatusHidden, VHidden.GetStatus());
			Assert.Equal(VaultFile.kVFStatusModified, VModified.GetStatus());
			Assert.Equal(VaultFile.kVFStatusMissing, VMissing.GetStatus());
			Assert.Equal(VaultFile.kVFStatusCheckedOutOther, VOther.GetStatus());
			Assert.Equal("alice", VOther.GetCheckoutUserName());
		}

		[Fact]
		public void AnUnknownVaultOrServerGivesTheServersErrorCode()
		{
			long iErrorCode = 0;

			// An unknown vault makes SignIn return false and write kUnknownVault through the
			// error-code pointer.
			Assert.False(mManager.SignIn("alice", "", mHost, "Nowhere", &iErrorCode));
			Assert.Equal(VaultServerException.kUnknownVault, iErrorCode);

			Assert.Null(mManager.GetKnowledgeVaultNamesByServer("no-server.test"));
			Assert.Equal(VaultServerException.kNoServer, mWrapper.GetVaultStatus().GetLastExceptionErrorCode());
		}

		[Fact]
		public void FilesOutsideTheWorkingFolderAreRefused()
		{
			SignInToFolder();
			string strInside = WriteLocal("a.txt", "a");
			// The outside path is a sibling of the working folder, in its parent directory, so no
			// vault path can be made for it.
			string strOutside = Path.Combine(Path.GetDirectoryName(mFolder), "outside.txt");
			mManager.AddFile(strInside, "", false, false, null, null);

			Assert.False(mManager.AddFile(strOutside, "", false, false, null, null));
			VaultFile[] VFiles = mManager.GetNewVaultFiles(new[] { strOutside, strInside });

			// The refused path is dropped from the result rather than left as a null entry, so the
			// inside file moves to index 0.
			Assert.Equal(strInside, VFiles[0].mLocalFilename);
			Assert.Equal(1, VFiles[0].mFile.VerNum);
			Assert.Contains("No vault folder could be made for " + strOutside, mTexts);
			Assert.Contains(strOutside + " could not be added", mTexts);
			Assert.Contains(strOutside + " is not in the working folder " + mFolder, mTexts);
		}

		[Fact]
		public void AFileCheckedOutByAnotherUserCannotBeCheckedOut()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "a");
			mManager.Checkout(VFile, "", false);
			SignIn("bob");

			// Bob can neither check out alice's file nor undo her checkout, and the last error
			// code is kCheckedOutByOther.
			Assert.False(mManager.Checkout(VFile, "", false));
			Assert.False(mManager.UndoCheckout(VFile, false));

			Assert.Contains("$/a.txt could not be checked out to " + VFile.mLocalFilename, mTexts);
			Assert.Contains("Checkout of $/a.txt could not be undone", mTexts);
			Assert.Equal(VaultServerException.kCheckedOutByOther, mWrapper.GetVaultStatus().GetLastExceptionErrorCode());
		}

		[Fact]
		public void CheckingInAnUnchangedFileUndoesOrKeepsTheCheckout()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "a");

			mManager.Checkout(VFile, "", false);
			// Checking in an unchanged file with the keep flag true makes no new version and
			// leaves the checkout in place.
			Assert.True(mManager.Checkin(VFile, "", true, null, null));
			mManager.UpdateVaultFile(VFile);
			Assert.Equal(VaultFile.kVFStatusCheckedOut, VFile.GetStatus());
			Assert.Contains(VFile.mLocalFilename + " is unchanged: $/a.txt stays checked out", mTexts);

			// With the flag false the unchanged checkin undoes the checkout instead, and the
			// version stays 1.
			Assert.True(mManager.Checkin(VFile, "", false, null, null));
			mManager.UpdateVaultFile(VFile);
			Assert.Equal(VaultFile.kVFStatusNone, VFile.GetStatus());
			Assert.Equal(1, VFile.mFile.VerNum);
			Assert.Contains(VFile.mLocalFilename + " is unchanged: checkout of $/a.txt undone", mTexts);
		}

		[Fact]
		public void FilesOverTheServersSizeGoByParts()
		{
			mServer.SetMaximumFileSize(1);
			SignInToFolder();
			mManager.SetStreamSizes(1000, 100);
			string strOne = new string('1', 2500);
			string strTwo = new string('2', 3100);

			VaultFile VFile = Add("big.txt", strOne);
			CheckinNewVersion(VFile, strTwo);
			VaultFileHistory history = new VaultFileHistory();
			history.BuildHistory(VFile);

			Assert.True(history.DownloadFile(0));
			Assert.Equal(strOne, System.IO.File.ReadAllText(VFile.mLocalFilename));
			mManager.UpdateVaultFile(VFile);
			Assert.True(mManager.GetLatest(VFile));
			Assert.Equal(strTwo, System.IO.File.ReadAllText(VFile.mLocalFilename));
		}

		[Fact]
		public void CloakedFoldersAreLeftOut()
		{
			SignInToFolder();
			Add("open/a.txt", "a");
			Add("secret/b.txt", "b");
			// The folder is cloaked after its file was added, so only the root cache build below
			// decides what is shown.
			mServer.CloakFolder("Vault", "$/secret");
			VaultFolder folder = new VaultFolder();

			Assert.True(folder.BuildCache(VaultFolder.GetVaultRoot()));
			Assert.Equal(1, folder.NumFolders());
			Assert.Equal("open", folder.GetFolder(0).Name);
		}

		[Fact]
		public void LibraryWorkspacesMapBothWays()
		{
			string strLibrary = Directory.CreateDirectory(Path.Combine(mFolder, "library")).FullName;
			mServer.AddLibraryFolder("Vault", "Parts", strLibrary);
			SignIn("alice");
			mWorkspace.SetWorkspace(Path.Combine(mFolder, "work"), false);

			// The library folder added above is taken as the last library workspace.
			WorkspaceEntry entry = mWorkspace.GetLibraryWorkspace(mWorkspace.NumLibraryWorkspaces() - 1);
			string strLocal = Path.Combine(strLibrary, "bolts", "m6.txt");

			Assert.Equal(strLibrary, entry.mWorkspace);
			Assert.Equal("$/Parts/bolts/m6.txt", mWorkspace.ConvertToVaultPath(strLocal, false));
			Assert.Equal(strLocal, mWorkspace.ConvertToLocalPath("$/Parts/bolts/m6.txt"));
			Assert.Equal(Path.Combine(mFolder, "work", "a.txt"), mWorkspace.ConvertToLocalPath("$/a.txt"));
			// $/Partsbin shares its first letters with the library $/Parts but must map into the
			// work folder. A library match has to end at a folder boundary.
			Assert.Equal(Path.Combine(mFolder, "work", "Partsbin", "a.txt"), mWorkspace.ConvertToLocalPath("$/Partsbin/a.txt"));
			// mFolder/a.txt lies in neither the work folder nor the library, so no vault path is
			// expected.
			Assert.Null(mWorkspace.ConvertToVaultPath(Path.Combine(mFolder, "a.txt"), false));
		}

		[Fact]
		public void AStaleChecksumCacheEntryIsRefreshed()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "one");
			ChecksumCache cache = mWrapper.GetChecksumCache();

			// Just after the add, the local file's checksum equals the vault version's Cksum.
			Assert.Equal(VFile.mFile.Cksum, cache.FindChecksum(VFile.mLocalFilename, true));

			WriteLocal("a.txt", "two");
			// After the content changes, the expected value is the CRC-32 of the UTF-8 bytes of
			// "two", cast to a signed int, so a stale cache entry must not be returned.
			Assert.Equal((int)Crc32.HashToUInt32(Encoding.UTF8.GetBytes("two")), cache.FindChecksum(VFile.mLocalFilename, false));

			File.Delete(VFile.mLocalFilename);
			// A deleted local file gives -1.
			Assert.Equal(-1, cache.FindChecksum(VFile.mLocalFilename, false));
		}

		[Fact]
		public void AnEmptyHistoryAndAnIndexOutOfRangeGiveNothing()
		{
			SignInToFolder();
			VaultFileHistory history = new VaultFileHistory();

			// A VaultFile with nothing behind it gives no history: false, and zero entries.
			Assert.False(history.BuildHistory(new VaultFile()));
			Assert.Equal(0, history.NumFiles());

			Assert.True(history.BuildHistory(Add("a.txt", "a")));
			// A one-version history has only index 0, so index 1 gives null and a download at -1
			// gives false.
			Assert.Null(history.GetFile(1));
			Assert.False(history.DownloadFile(-1));
		}
	}
}
