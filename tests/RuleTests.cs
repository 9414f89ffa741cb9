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
		public void AnUnknownVaultOrServerGivesTheServersErrorCode()
		{
			long iErrorCode = 0;

			Assert.False(mManager.SignIn("alice", "", mHost, "Nowhere", &iErrorCode));
			Assert.Equal(VaultServerException.kUnknownVault, iErrorCode);

			Assert.Null(mManager.GetKnowledgeVaultNamesByServer("no-server.test"));
			Assert.Equal(VaultServerException.kNoServer, mWrapper.GetVaultStatus().GetLastExceptionErrorCode());
		}
	}
}
