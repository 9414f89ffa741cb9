using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Vault8WebServices;
using vshadow2;
using WelnoVik;
using Xunit;

// the wrapper is one object per process: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelnoVikTests
{
	/// <summary>
	/// Each test gets its own stand-in server host with a vault "Vault", its own working folder,
	/// and the texts the client receives, through the wrapper's objects as the host uses them.
	/// </summary>
	public abstract unsafe class VaultTestBase : IDisposable
	{
		private static IATSClientAccess*	mpClient;
		private static int					mHostCount;

		protected static List<string>		mTexts = new List<string>();
		protected GALVEFENProviderWrapper	mWrapper = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper();
		protected VaultManager				mManager;
		protected VaultWorkspace			mWorkspace;
		protected VaultServer				mServer;
		protected string					mHost;
		protected string					mFolder;

		/// <summary>
		/// Needed so the address can be stored as an unmanaged function pointer; the texts go to a
		/// static list for that reason.
		/// </summary>
		[UnmanagedCallersOnly]
		private static void SendStatusText(char* pText, int iSend)
		{
			mTexts.Add(new string(pText));
		}

		protected VaultTestBase()
		{
			if (mpClient == null)
			{
				// Allocated once per process and never freed, since the wrapper keeps the pointer
				// across tests; zeroing leaves every other callback null.
				mpClient = (IATSClientAccess*)NativeMemory.AllocZeroed((nuint)sizeof(IATSClientAccess));
				mpClient->SendStatusText = &SendStatusText;
			}

			// Set again for every test because the wrapper object outlives each test.
			mWrapper.GetVaultStatus().SetIATSClientAccess(mpClient);
			// Each test sees only its own texts.
			mTexts.Clear();
			// A fresh host per test, vault1.test, vault2.test and so on, so no server state is
			// shared.
			mHost = "vault" + (++mHostCount) + ".test";
			mServer = VaultServer.Start(mHost);
			mServer.AddKnowledgeVault("Vault");
			mFolder = Directory.CreateTempSubdirectory("welnovik").FullName;
			mManager = mWrapper.GetVaultManager();
			mManager.EmptyCache();
			mWorkspace = mWrapper.GetVaultWorkspace();
		}

		public void Dispose()
		{
			Directory.Delete(mFolder, true);
		}

		protected long SignIn(string strUser)
		{
			long iErrorCode = 0;

			// The error code comes back through the pointer; 0 means success.
			mManager.SignIn(strUser, "secret", mHost, "Vault", &iErrorCode);
			return iErrorCode;
		}

		/// <summary>
		/// Signs in as alice with the test's folder as the working folder.
		/// </summary>
		protected void SignInToFolder()
		{
			Assert.Equal(0, SignIn("alice"));
			mWorkspace.SetWorkspace(mFolder, false);
		}

		protected string WriteLocal(string strRelative, string strContent)
		{
			string strPath = Path.Combine(mFolder, strRelative);

			Directory.CreateDirectory(Path.GetDirectoryName(strPath));
			// A file left read-only, such as after a check-in, would make WriteAllText throw, so
			// its attributes are reset first.
			if (System.IO.File.Exists(strPath))
				System.IO.File.SetAttributes(strPath, FileAttributes.Normal);
			System.IO.File.WriteAllText(strPath, strContent);
			return strPath;
		}

		protected VaultFile Add(string strRelative, string strContent, long[] iDepIds = null)
		{
			string strPath = WriteLocal(strRelative, strContent);

			Assert.True(mManager.AddFile(strPath, "", false, false, iDepIds, null));
			return mManager.GetVaultFile(strPath, false);
		}

		/// <summary>
		/// Checks the file out, writes the content and checks it in as the next version.
		/// </summary>
		protected void CheckinNewVersion(VaultFile VFile, string strContent)
		{
			Assert.True(mManager.Checkout(VFile, "", false));
			WriteLocal(VFile.mLocalFilename, strContent);
			Assert.True(mManager.Checkin(VFile, "", false, null, null));
			Assert.True(mManager.UpdateVaultFile(VFile));
		}

		protected static bool IsReadOnly(string strPath)
		{
			return new FileInfo(strPath).IsReadOnly;
		}
	}
}
