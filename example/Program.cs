// The host's part, and no more (the CAD program's asset-tracking client and its native provider
// are not to be had here): starts the stand-in vault server, hands the plug-in a status callback,
// signs in, adds the files given, checks the first one out, changes it and checks it in.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Vault8WebServices;
using vshadow2;
using WelnoVik;

namespace WelnoVikExample
{
	public static unsafe class Program
	{
		[UnmanagedCallersOnly]
		private static void SendStatusText(char* pText, int iSend)
		{
			Console.WriteLine("  status: " + new string(pText));
		}

		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: dotnet run --project example -- <working folder> <file in it>...");
				return 1;
			}

			VaultServer.Start("localhost").AddKnowledgeVault("Vault");

			GALVEFENProviderWrapper wrapper = GALVEFENProviderWrapper.GetGALVEFENProviderWrapper();
			IATSClientAccess* pClient = (IATSClientAccess*)NativeMemory.AllocZeroed((nuint)sizeof(IATSClientAccess));
			pClient->SendStatusText = &SendStatusText;
			wrapper.GetVaultStatus().SetIATSClientAccess(pClient);

			VaultManager manager = wrapper.GetVaultManager();
			foreach (string strVault in manager.GetKnowledgeVaultNamesByServer("localhost"))
				Console.WriteLine("vault on localhost: " + strVault);

			long iErrorCode = 0;
			if (!manager.SignIn(Environment.UserName, "", "localhost", "Vault", &iErrorCode))
			{
				Console.WriteLine("sign-in failed with error code " + iErrorCode);
				return 1;
			}

			wrapper.GetVaultWorkspace().SetWorkspace(Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar), false);

			string[] strFiles = new string[args.Length - 1];
			for (int i = 0; i < strFiles.Length; i++)
			{
				strFiles[i] = Path.GetFullPath(args[i + 1]);
				manager.AddFile(strFiles[i], "added by the example", false, false, null, null);
			}

			VaultFile VFile = manager.GetVaultFile(strFiles[0], false);
			if (VFile != null && manager.Checkout(VFile, "changed by the example", false))
			{
				System.IO.File.AppendAllText(strFiles[0], "changed by the example" + Environment.NewLine);
				manager.Checkin(VFile, "changed by the example", false, null, null);
			}

			foreach (string strFile in strFiles)
			{
				VFile = manager.GetVaultFile(strFile, true);
				if (VFile == null)
					Console.WriteLine(strFile + ": not in the vault");
				else
					Console.WriteLine(strFile + ": status flags " + VFile.GetStatus() + ", version " + VFile.GetFile().VerNum + " at " + VFile.GetFullFilePath());
			}

			manager.SignOut();
			return 0;
		}
	}
}
