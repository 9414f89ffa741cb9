// Stand-in for the vault server's security web service proxy: signs in to the in-process
// VaultServer on the host of its Url. Any non-empty user name and any password are taken.
namespace Vault8WebServices.VaultSecurityService
{
	public class SecurityHeader
	{
		public string	Ticket;
		public long		UserId;
	}

	public class SecurityService
	{
		public string			Url = "http://localhost/VaultServices/SecurityService";
		public SecurityHeader	SecurityHeaderValue;

		public void SignIn(string strUser, string strPassword, string strVault)
		{
			if (SecurityHeaderValue == null)
				SecurityHeaderValue = new SecurityHeader();

			VaultServer.Find(Url).SignIn(strUser, strVault, out SecurityHeaderValue.Ticket, out SecurityHeaderValue.UserId);
		}

		public void SignOut()
		{
			VaultServer.Find(Url).SignOut(SecurityHeaderValue == null ? null : SecurityHeaderValue.Ticket);
			if (SecurityHeaderValue != null)
				SecurityHeaderValue.Ticket = null;
		}
	}
}
