/*
 * Holds settings for a disk-backed cache: size limits, an entry lifetime, an optional whitelist
 * and a read-only flag. The constructor builds the store folder from a registry value under the
 * local machine hive.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.ComponentModel;

namespace DalmeNo
{
	public class CacheOptions
	{
		public string StorePath;
		public bool ReadOnly = false;
		public List<string> Whitelist = null;
		public readonly int  OLDEST_ENTRIES_TRESHOLD_SIZE = 200;
		public readonly int OLDEST_ENTRIES_FULL_SIZE = 1024;
		public readonly int LOADED_RESOURCE_UNUSED_LIFETIME = 120000; // 2 minutes
		//in bytes
		public int MaxStoreSize = 1024*1024; 

		/// <summary>
		/// If the key is missing, StorePath stays null; if only the "Path" value is missing,
		/// concatenating null gives just "\ProxyCache".
		/// </summary>
		public CacheOptions()
		{
			RegistryKey key = null;
			try
			{
				key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\LANDETRO\\WebMonitor");
				// Throwing here sends a missing key to the catch, so it is logged like any other
				// failure instead of failing at GetValue.
				if (key == null)
					throw new Win32Exception();

				string path = (string)key.GetValue("Path");
				StorePath = path + @"\ProxyCache";
			}
			catch(Exception e)
			{
				Log.DebugFormat("CacheOptions", "ERROR opening the Webmon registry key {0}, {1}", e.Message, e.StackTrace);
			}
			finally
			{
				if (key != null)
					key.Close();
			}
		}

	}
}
