using Vault8WebServices;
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
		public void SignsInAndOut()
		{
			Assert.Equal(0, SignIn("alice"));
			Assert.True(mManager.ServerSupportsByParts());
			Assert.Equal("$", VaultFolder.GetVaultRoot().FullName);

			Assert.True(mManager.SignOut());
			Assert.Null(VaultFolder.GetVaultRoot());
			Assert.Equal(VaultServerException.kNotSignedIn, mWrapper.GetVaultStatus().GetLastExceptionErrorCode());
		}
	}
}
