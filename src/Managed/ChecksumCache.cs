using System;
using vshadow2;
using System.Collections;
using System.IO;
using System.IO.Hashing;

namespace WelnoVik
{
	#region ChecksumCacheEntry Class

	/// <summary>
	/// Life expectancy of a checksum cache is for the life of a vault
	/// explorer session.
	/// </summary>
	[Serializable]
	public class ChecksumCacheEntry
	{
		/// <summary>Checksum extracted from the dwf.</summary>
		public int mChecksum;

		/// <summary>The modified date of the dwf when we last read it.</summary>
		public Int64 mChecksumModifiedDate;

		/// <summary>Used to remove stale cache entries.</summary>
		public bool mTouched;
	
		#region Constructor(s)

		/// <summary>
		/// Default constructor.
		/// </summary>
		public ChecksumCacheEntry()
		{
			// -1 matches what FindChecksum returns when there is no entry.
			mChecksum = -1;
			mChecksumModifiedDate = 0;
			mTouched = false;
		}

		#endregion

	}

	#endregion

	#region ChecksumCache Class

	public partial class ChecksumCache
	{
		#region Member Variables

		/// <summary>
		/// Keyed by the filename string exactly as passed, so two spellings of one path make two
		/// separate entries.
		/// </summary>
		protected Hashtable mCache;

		#endregion

		#region Constructor(s)

		public ChecksumCache()
		{
			mCache = new Hashtable();
		}

		#endregion

		#region Finder Methods

		/// <summary>
		/// Returns -1 when there is no entry and bCreate is false, or when the file does not exist.
		/// </summary>
		public int FindChecksum(string strFilename, bool bCreate)
		{
			int iChecksum;
			ChecksumCacheEntry csEntry;

			csEntry = GetChecksumCache(strFilename, bCreate);

			if (csEntry != null)
				iChecksum = csEntry.mChecksum;
			else
				iChecksum = -1;

			return iChecksum;
		}

		#endregion

		#region Get Methods

		/// <summary>
		/// Returns the entry for strFilename. The checksum is read again when the file's last write
		/// time differs from the stored one. Returns null when the file is gone, or when no entry
		/// exists and bCreate is false.
		/// </summary>
		public ChecksumCacheEntry GetChecksumCache(string strFilename, bool bCreate)
		{
			ChecksumCacheEntry csEntry;
			Int64 iModifiedDate;

			csEntry = (ChecksumCacheEntry)mCache[strFilename];

			if (csEntry != null)
			{
				// Found a cache entry. Now make sure it's not stale..
				iModifiedDate = GetModifiedDate(strFilename);

				// Any difference counts, so a file restored with an older write time is also read
				// again.
				if (iModifiedDate != csEntry.mChecksumModifiedDate)
				{
					// The file is gone, so there is no checksum to give
					if (!File.Exists(strFilename))
						return null;

					// The file on disk is more recent than the one cached
					// so verify that we got the right checksum
					csEntry.mChecksumModifiedDate = iModifiedDate;
					csEntry.mChecksum  = GetChecksum(strFilename);
				}
				// This way when we clear the cache we can get rid of any items
				// in there that weren't looked at.
				csEntry.mTouched = true;

				return csEntry;
			}

			// No cached entry found for this file, so create one?
			if (bCreate)
			{	
				csEntry = CreateNewCacheEntry(strFilename);
				if (csEntry != null)
				{
					AddToCache(strFilename, csEntry);
					return csEntry;	
				}	
			}

			// No luck
			return null;
		}

		public ChecksumCacheEntry CreateNewCacheEntry(string strFilename)
		{
			ChecksumCacheEntry	csEntry = null;

			if (!File.Exists(strFilename))
				return null;

			csEntry = new ChecksumCacheEntry();

			// Fill in all the fields
			csEntry.mChecksum = GetChecksum(strFilename);
			csEntry.mChecksumModifiedDate = GetModifiedDate(strFilename);

			// Mark this as "searched in recent history" ie not stale
			csEntry.mTouched = true;

			return csEntry;
		}

		#endregion

		#region Cache Methods

		protected void AddToCache(string strFilename, ChecksumCacheEntry csEntry)
		{
			// The indexer replaces an existing entry for the same name instead of throwing as Add
			// would.
			mCache[strFilename] = csEntry;
		}

		/// <summary>
		/// CRC-32 of the file's bytes, the same checksum the vault keeps.
		/// </summary>
		protected int GetChecksum(string strFilename)
		{
			// Reads the whole file into memory. The unsigned CRC is cast to int, so values above
			// int.MaxValue come out negative; for example, 0x80000000 becomes -2147483648.
			return (int)Crc32.HashToUInt32(File.ReadAllBytes(strFilename));
		}

		#endregion

		protected Int64 GetModifiedDate(string strFilename)
		{
			FileInfo	fInfo = null;

			fInfo = new FileInfo(strFilename);

			// FILETIME ticks (100 ns since 1601 UTC), which are only ever compared for equality.
			return fInfo.LastWriteTime.ToFileTime();			
		}
	}

	#endregion
}
