using System.IO;
using Vault8WebServices;
using Vault8WebServices.VaultDocumentService;
using WelnoVik;
using Xunit;

namespace WelnoVikTests
{
	/// <summary>
	/// One short test a job, in the order of the plug-in's jobs.
	/// </summary>
	public unsafe class JobTests : VaultTestBase
	{
		[Fact]
		public void ListsTheKnowledgeVaultsOfAServer()
		{
			mServer.AddKnowledgeVault("Designs");

			// The base constructor already added "Vault", so the server holds two vaults, and the
			// assertion expects them in the order they were added.
			Assert.Equal(new[] { "Vault", "Designs" }, mManager.GetKnowledgeVaultNamesByServer(mHost));
		}

		[Fact]
		public void SignsInAndOut()
		{
			// The helper returns the error code that SignIn wrote through its pointer, so 0 means
			// the sign-in went through.
			Assert.Equal(0, SignIn("alice"));
			Assert.True(mManager.ServerSupportsByParts());
			Assert.Equal("$", VaultFolder.GetVaultRoot().FullName);

			Assert.True(mManager.SignOut());
			Assert.Null(VaultFolder.GetVaultRoot());
			Assert.Equal(VaultServerException.kNotSignedIn, mWrapper.GetVaultStatus().GetLastExceptionErrorCode());
		}

		[Fact]
		public void MapsTheServersEnforcedWorkingFolder()
		{
			mServer.SetRequiredWorkingFolder("Vault", mFolder);
			SignIn("alice");

			// The enforced folder from the server is the test's own folder, and it is set with the
			// enforced flag true.
			mWorkspace.SetWorkspace(mManager.GetEnforcedWorkspace(), true);

			string strLocal = Path.Combine(mFolder, "sub", "a.txt");
			Assert.True(mWorkspace.IsEnforced());
			Assert.True(mWorkspace.Exists());
			// With the second argument false the whole file path maps, for example
			// mFolder/sub/a.txt to $/sub/a.txt. With it true only the folder part maps, giving
			// $/sub.
			Assert.Equal("$/sub/a.txt", mWorkspace.ConvertToVaultPath(strLocal, false));
			Assert.Equal("$/sub", mWorkspace.ConvertToVaultPath(strLocal, true));
			Assert.Equal(strLocal, mWorkspace.ConvertToLocalPath("$/sub/a.txt"));
		}

		[Fact]
		public void AddsAFileAndItsVaultFolders()
		{
			SignInToFolder();

			VaultFile VFile = Add("sub/deeper/a.txt", "one");
			string strKept = WriteLocal("kept.txt", "kept");
			// The third argument of AddFile set to true leaves the new file checked out, which the
			// checks at the end of this test rely on.
			Assert.True(mManager.AddFile(strKept, "", true, false, null, null));

			// Adding sub/deeper/a.txt is expected to create both vault folders on its way, so
			// $/sub/deeper can be found by path.
			Assert.Equal("$/sub/deeper", VaultFolder.GetFolderByPath("$/sub/deeper").FullName);
			Assert.Equal(1, VFile.mFile.VerNum);
			Assert.Equal(VaultFile.kVFStatusNone, VFile.GetStatus());
			Assert.True(IsReadOnly(VFile.mLocalFilename));
			Assert.Contains(VFile.mLocalFilename + " added to the vault as $/sub/deeper/a.txt", mTexts);

			// kept checked out: the writable local copy is the user's checkout
			VFile = mManager.GetVaultFile(strKept, true);
			Assert.Equal(VaultFile.kVFStatusCheckedOut, VFile.GetStatus());
			Assert.False(IsReadOnly(strKept));
		}

		[Fact]
		public void FindsAndCachesTheStatusOfLocalFiles()
		{
			SignInToFolder();
			string strA = WriteLocal("a.txt", "a");
			string strB = WriteLocal("sub/b.txt", "b");
			mManager.AddFile(strA, "", false, false, null, null);
			mManager.AddFile(strB, "", false, false, null, null);

			// One VaultFile comes back for each path, in the order given, and the second is also
			// cached under its local path.
			VaultFile[] VFiles = mManager.GetNewVaultFiles(new[] { strA, strB });

			Assert.Equal("$/a.txt", VFiles[0].GetFullFilePath());
			Assert.Equal("$/sub/b.txt", VFiles[1].GetFullFilePath());
			// Assert.Same checks that the cache hands back the same object, not an equal copy.
			// EmptyCache then makes the same lookup give null.
			Assert.Same(VFiles[1], mManager.GetVaultFile2(strB));
			Assert.True(mManager.UpdateVaultFiles(VFiles));
			mManager.EmptyCache();
			Assert.Null(mManager.GetVaultFile2(strB));
		}

		[Fact]
		public void ChecksOutWithOrWithoutReplacingTheLocalCopy()
		{
			SignInToFolder();
			VaultFile VFileA = Add("a.txt", "vault a");
			VaultFile VFileB = Add("b.txt", "vault b");
			// The local b.txt now differs from the vault, so the two checkouts below show the
			// effect of the replace flag.
			WriteLocal("b.txt", "local b");

			Assert.True(mManager.Checkout(VFileA, "", false));
			// The third argument true replaces the local copy with the vault's content, so "local
			// b" becomes "vault b". Both copies end up writable.
			Assert.True(mManager.Checkout(VFileB, "", true));

			Assert.False(IsReadOnly(VFileA.mLocalFilename));
			Assert.Equal("vault b", System.IO.File.ReadAllText(VFileB.mLocalFilename));
			Assert.False(IsReadOnly(VFileB.mLocalFilename));
			Assert.Contains("$/a.txt checked out to " + VFileA.mLocalFilename, mTexts);
			mManager.UpdateVaultFile(VFileA);
			Assert.Equal(VaultFile.kVFStatusCheckedOut, VFileA.GetStatus());
			Assert.Equal("alice", VFileA.GetCheckoutUserName());
		}

		[Fact]
		public void UndoesACheckout()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "vault");
			mManager.Checkout(VFile, "", false);
			WriteLocal("a.txt", "local");

			// Undoing with true overwrites the local "local" with the vault's "vault" and makes
			// the copy read-only again.
			Assert.True(mManager.UndoCheckout(VFile, true));

			Assert.Equal("vault", System.IO.File.ReadAllText(VFile.mLocalFilename));
			Assert.True(IsReadOnly(VFile.mLocalFilename));
			Assert.Contains("Checkout of $/a.txt undone", mTexts);
			mManager.UpdateVaultFile(VFile);
			Assert.Equal(VaultFile.kVFStatusNone, VFile.GetStatus());
		}

		[Fact]
		public void ChecksInANewVersion()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "one");

			CheckinNewVersion(VFile, "two");

			// The helper checks out, writes, checks in and refreshes the file, so one round takes
			// version 1 to version 2.
			Assert.Equal(2, VFile.mFile.VerNum);
			Assert.Equal(VaultFile.kVFStatusNone, VFile.GetStatus());
			Assert.True(IsReadOnly(VFile.mLocalFilename));
			Assert.Contains(VFile.mLocalFilename + " checked in to $/a.txt", mTexts);
		}

		[Fact]
		public void GetsTheLatestVersion()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "one");
			CheckinNewVersion(VFile, "two");
			// WriteLocal clears the read-only attribute the checkin left. The local copy then
			// holds version 1's content again, and the expected status is out of date, not
			// modified.
			WriteLocal("a.txt", "one");
			mManager.UpdateVaultFile(VFile);
			Assert.Equal(VaultFile.kVFStatusOutOfDate, VFile.GetStatus());

			Assert.True(mManager.GetLatest(VFile));

			Assert.Equal("two", System.IO.File.ReadAllText(VFile.mLocalFilename));
			Assert.Contains("Latest version of $/a.txt copied to " + VFile.mLocalFilename, mTexts);
		}

		[Fact]
		public void GetsAGivenVersion()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "one");
			CheckinNewVersion(VFile, "two");

			// Version 1 is fetched over the local copy even though version 2 is the latest, and
			// the copy stays read-only.
			Assert.True(mManager.GetVersion(VFile, 1));

			Assert.Equal("one", System.IO.File.ReadAllText(VFile.mLocalFilename));
			Assert.True(IsReadOnly(VFile.mLocalFilename));
			Assert.Contains("That version of $/a.txt copied to " + VFile.mLocalFilename, mTexts);
		}

		[Fact]
		public void ShowsHistoryAndDownloadsAnOlderVersion()
		{
			SignInToFolder();
			VaultFile VFile = Add("a.txt", "one");
			CheckinNewVersion(VFile, "two");
			VaultFileHistory history = VaultFileHistory.GetVaultFileHistory();

			Assert.True(history.BuildHistory(VFile));
			Assert.Equal(2, history.NumFiles());
			// History entries run oldest first: with two versions, index 0 is version 1, and
			// downloading it writes "one" locally.
			Assert.Equal(1, history.GetFile(0).VerNum);
			Assert.True(history.DownloadFile(0));

			Assert.Equal("one", System.IO.File.ReadAllText(VFile.mLocalFilename));
			Assert.Contains("Version 1 of $/a.txt downloaded to " + VFile.mLocalFilename, mTexts);
		}

		[Fact]
		public void BrowsesVaultFoldersSorted()
		{
			SignInToFolder();
			// The files are added out of name order, so the assertions below show that the cache
			// sorts folders and files by name.
			Add("zeta/b.txt", "b");
			Add("alpha/a.txt", "a");
			Add("b.txt", "b");
			Add("a.txt", "a");
			VaultFolderList list = VaultFolderList.GetVaultFolderList();
			VaultFolder folder = list.GetVaultFolder(list.NewVaultFolder());

			Assert.True(folder.BuildCache(VaultFolder.GetVaultRoot()));
			Assert.Equal(new[] { "alpha", "zeta" }, new[] { folder.GetFolder(0).Name, folder.GetFolder(1).Name });
			Assert.Equal(new[] { "a.txt", "b.txt" }, new[] { folder.GetFile(0).Name, folder.GetFile(1).Name });

			// GetFolder(1) is zeta after sorting. Rebuilding the cache on its id lists only b.txt,
			// with the root $ as parent.
			Assert.True(folder.BuildCache(folder.GetFolder(1).Id));
			Assert.Equal("$", folder.GetParent().FullName);
			Assert.Equal("b.txt", folder.GetFile(0).Name);
		}

		[Fact]
		public void ListsAssociatedFilesAsLocalPaths()
		{
			SignInToFolder();
			VaultFile VGrandChild = Add("g.txt", "g");
			// The dependency chain is p to c to g, built by passing each child's mDepFileId when
			// its parent is added.
			VaultFile VChild = Add("c.txt", "c", new[] { VGrandChild.mDepFileId });
			VaultFile VParent = Add("p.txt", "p", new[] { VChild.mDepFileId });

			// Without the recurse flag only the direct child c comes back. With it the grandchild
			// g follows, after c.
			Assert.Equal(new[] { VChild.mLocalFilename }, mManager.GetLatestAssociatedLocalFilenames(VParent, VaultManager.kVMFileAssocChildren));
			Assert.Equal(new[] { VChild.mLocalFilename, VGrandChild.mLocalFilename },
				mManager.GetLatestAssociatedLocalFilenames(VParent, VaultManager.kVMFileAssocChildren | VaultManager.kVMFileAssocRecurse));
			Assert.Equal(new[] { VParent.mLocalFilename }, mManager.GetLatestAssociatedLocalFilenames(VChild, VaultManager.kVMFileAssocParents));
			// p has no parents, and the expected result is null rather than an empty array.
			Assert.Null(mManager.GetLatestAssociatedLocalFilenames(VParent, VaultManager.kVMFileAssocParents));
		}

		[Fact]
		public void HandsStatusTextsAndTheLastErrorCodeToTheClient()
		{
			VaultStatus status = mWrapper.GetVaultStatus();

			// No sign-in is needed for status texts to reach the client. Code 129 with version 3
			// gives the same wording as a history download.
			status.SendStatusMessage(129, 3L, "$/a.txt", "/w/a.txt", false);
			// A 5000-character message is expected to arrive cut to 2047 characters, while the
			// exception's HResult, kTooLarge, is kept as the last error code.
			status.SendExceptionMessage(new VaultServerException(VaultServerException.kTooLarge, new string('x', 5000)), false);

			Assert.Equal("Version 3 of $/a.txt downloaded to /w/a.txt", mTexts[0]);
			Assert.Equal(VaultServerException.kTooLarge, status.GetLastExceptionErrorCode());
			Assert.Equal(2047, mTexts[1].Length);
		}

		[Fact]
		public void EncryptsAndDecryptsStrings()
		{
			string strEncrypted = Security.Encrypt("vault password");

			Assert.NotEqual("vault password", strEncrypted);
			// Encrypt must change the text, and Decrypt must give the original back.
			Assert.Equal("vault password", Security.Decrypt(strEncrypted));
		}

		[Fact]
		public void GivesTheModuleHandleToUnmanagedCode()
		{
			Assert.True(VaultMarshal.GetHINSTANCE() != null);
			// The handle must not be null and must be the same on every call.
			Assert.True(VaultMarshal.GetHINSTANCE() == VaultMarshal.GetHINSTANCE());
		}
	}
}
