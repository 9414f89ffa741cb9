// Stand-in for the vault server's knowledge vault web service proxy: asks the in-process
// VaultServer on the host of its Url; no ticket is needed.
namespace Vault8WebServices.VaultKnowledgeVaultService
{
	public class KnowledgeVault
	{
		public string	Name;
	}

	public class KnowledgeVaultService
	{
		public string	Url = "http://localhost/VaultServices/KnowledgeVaultService";

		public KnowledgeVault[] GetAllKnowledgeVaults()
		{
			string[] strNames = VaultServer.Find(Url).GetVaultNames();
			KnowledgeVault[] vaults = new KnowledgeVault[strNames.Length];

			for (int i = 0; i < strNames.Length; i++)
			{
				vaults[i] = new KnowledgeVault();
				vaults[i].Name = strNames[i];
			}

			return vaults;
		}

		/// <summary>
		/// The server's maximum file size in KB.
		/// </summary>
		public long GetMaximumFileSize()
		{
			return VaultServer.Find(Url).GetMaximumFileSize();
		}
	}
}
