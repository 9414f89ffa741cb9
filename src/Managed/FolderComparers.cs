using System;
using System.Collections;
using Vault8WebServices.VaultDocumentService;

/// <summary>
/// Sorts vault files by name.
/// </summary>
internal class myIComparerFiles : IComparer
{
	public myIComparerFiles()
	{
	}

	public virtual int Compare(object x, object y)
	{
		File fileX = (File)x;
		File fileY = (File)y;

		// Compares names under the current culture, case-sensitively; a null Name sorts before any
		// other name.
		return String.Compare(fileX.Name, fileY.Name);
	}
}

/// <summary>
/// Sorts vault folders by name.
/// </summary>
internal class myIComparerFolders : IComparer
{
	public myIComparerFolders()
	{
	}

	public virtual int Compare(object x, object y)
	{
		Folder folderX = (Folder)x;
		Folder folderY = (Folder)y;

		return String.Compare(folderX.Name, folderY.Name);
	}
}
