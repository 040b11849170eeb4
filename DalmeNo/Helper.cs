/*
 * Maps URLs and cache keys to locations under the cache socket's store path. A key is MD5-hashed
 * and written as four base-X words, and the sum of those words (the checksum) picks a bucket
 * folder such as store\34\hash, or store\!!!Var_NN\hash for variants; folders are created as
 * needed. Temp file names come from one shared counter that wraps. Two small parsers split the
 * host and the path out of http URLs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalmeNo
{
  public class Helper
  {
    public static String VARIANT_FOLDER_NAME = "!!!Var_";
    public static String CACHE_TEMP_FOLDER_NAME = "!!!temp";

    /// <summary>
    /// Shared counter for temp names, guarded by the lock in GetTempFileName; once it passes
    /// MaxTemp it restarts at 0, so the names tmp0000 to tmp9999 are reused in turn.
    /// </summary>
    protected static Int32 TempCount = 0;
    protected static Int32 MaxTemp = 9999;
    protected static String TempFormat = "tmp{0:0000}.tmp";

		public static String ExtractHostFromUrl(String url)
		{
			String host = "";

			Int32 hostStart = 0;

			if (url.StartsWith("http://"))
				hostStart += 7;

			if (url.Length >= hostStart + 4 && url.IndexOf("www.", hostStart, 4) > -1)
				hostStart += 4;

			Int32 hostEnd = url.IndexOf('/', hostStart);

			if (hostEnd == -1)
				host = url.Substring(hostStart);
			else
				host = url.Substring(hostStart, (hostEnd - hostStart));

			return host;
		}

    /// <summary>
    /// Digit alphabet for ToBaseXString; its length is the number base.
    /// </summary>
    protected static readonly string baseCharValues = "abcdefghijklmnopqrstuvxz0123456789()!=-$+_%#@&~;^[]";

    /// <summary>
    /// Turns a value into digits of the alphabet and adds the value into checksum. The digits come
    /// out least significant first: with the 51-character alphabet, 53 is 1*51+2, so the list holds
    /// b,c and the returned string is cb. Zero yields an empty string.
    /// </summary>
    protected static String ToBaseXString(UInt32 targetValue, ref UInt32 checksum)
    {
      List<char> baseXChar = new List<char>();

      UInt32 baseXValue = targetValue;

      UInt32 remainder;
      char character;

      while (baseXValue > 0)
      {
        remainder = baseXValue % (UInt32)baseCharValues.Length;
        character = baseCharValues[(Int32)remainder];

        baseXChar.Insert(0, character);

        baseXValue = baseXValue / (UInt32)baseCharValues.Length;
      }

      checksum += targetValue;

      StringBuilder resultValue = new StringBuilder();
      for (int i = baseXChar.Count - 1; i >= 0; i--)
        resultValue.Append(baseXChar[i]);
			
      return resultValue.ToString();
    }

    /// <summary>
    /// Hashes the UTF-16 bytes of url with MD5 and concatenates the base-X form of the digest's
    /// four 32-bit words, read in machine byte order. The checksum is the sum of those words and
    /// chooses the bucket folder. Hash length varies because smaller words give fewer digits.
    /// </summary>
    public static String HashUrl(String url, out UInt32 checksum)
    {
			checksum = 0;
			MD5 md5 = MD5.Create();

			Byte[] transient = md5.ComputeHash(Encoding.Unicode.GetBytes(url));

			String hash = ToBaseXString(BitConverter.ToUInt32(transient, 0), ref checksum)
                  + ToBaseXString(BitConverter.ToUInt32(transient, 4), ref checksum)
                  + ToBaseXString(BitConverter.ToUInt32(transient, 8), ref checksum)
                  + ToBaseXString(BitConverter.ToUInt32(transient, 12), ref checksum);

			return hash;
		}

    public static String GetMapFileName()
    {
      return String.Format("{0}\\MAP_CACHE", CacheSocket.GetInstance().Options.StorePath);
    }

    /// <summary>
    /// Returns a path under store\!!!temp and creates that folder first; returns an empty string
    /// when no socket instance exists.
    /// </summary>
    public static String GetTempFileName()
    {
      if (CacheSocket.GetInstance() == null)
        return String.Empty;

      //DalmeNo guarantees the uniqueness of file names concurrent through lock
      StringBuilder str = new StringBuilder();

      // The static format string serves as the lock object, so the wrap check, the folder creation
      // and the counter increment happen as one step for each caller.
      lock (TempFormat)
      {
        if (TempCount > MaxTemp)
          TempCount = 0;

        str.Append(CacheSocket.GetInstance().Options.StorePath);
        str.Append("\\" + CACHE_TEMP_FOLDER_NAME);
        if (!Directory.Exists(str.ToString()))
          Directory.CreateDirectory(str.ToString());

        str.Append("\\");
        str.AppendFormat(TempFormat, TempCount++);
      }

      return str.ToString();
    }

    /// <summary>
    /// The bucket is the checksum modulo 100 printed with two digits, so a checksum of 1234 gives
    /// store\34\hash. Only the bucket folder is created; the returned path names the file itself.
    /// </summary>
    public static String GetResourceLocatorName(String key)
    {
      if (CacheSocket.GetInstance() == null)
        return String.Empty;

      // Lets get store path
      String storePath = CacheSocket.GetInstance().Options.StorePath;

      UInt32 checksum;
      String keyPath = GetKeyPath(key, out checksum);
      // Real Path is Store\\XX\\KEY
      String realPath = String.Format("{0}\\{1:00}\\{2}", storePath, (checksum % 100), keyPath);
      

      String filePath = Path.GetDirectoryName(realPath);
      if (!Directory.Exists(filePath))
        Directory.CreateDirectory(filePath);

      return realPath;
    }

    private static String GetKeyPath(String key, out UInt32 checksum)
    {
      return HashUrl(key, out checksum);
    }

    /// <summary>
    /// Writes each variant as name: value; in the dictionary's enumeration order, prefixes that to
    /// the key, hashes the result and places it inside the key's variant folder. Returns an empty
    /// string when there are no variants.
    /// </summary>
    public static String GetResourceLocatorNameForVariant(String key, Dictionary<String, String> variants)
    {
      if (variants == null || variants.Count == 0)
        return "";

      StringBuilder variantsString = new StringBuilder();

      // Follow RFC Rules for Caching
      // This function MUST be consistent with VerifyVariantMap
      foreach (String variantKey in variants.Keys)
        variantsString.AppendFormat("{0}: {1};", variantKey, variants[variantKey]);

      UInt32 checksum;
      String variantKeyHashed = HashUrl(variantsString.ToString() + key, out checksum);
      return GetVariantFolder(key) + "\\" + variantKeyHashed;
    }

    /// <summary>
    /// Same scheme as GetResourceLocatorName, but the bucket is the checksum modulo 50 with the
    /// !!!Var_ prefix, and the full key path is created as a folder because it holds one file per
    /// variant plus the variant map.
    /// </summary>
    public static String GetVariantFolder(String key)
    {
      if (CacheSocket.GetInstance() == null)
        return String.Empty;

      // Lets get store path
      String storePath = CacheSocket.GetInstance().Options.StorePath;

      UInt32 checksum;
      String keyPath = GetKeyPath(key, out checksum);
      // Real Path is Store\\VAR_XX\\KEY
      String realPath = String.Format("{0}\\{1}{2:00}\\{3}", storePath, VARIANT_FOLDER_NAME, checksum % 50, keyPath);
      
      //Creating Directories
      if (!Directory.Exists(realPath))
        Directory.CreateDirectory(realPath);

      return realPath;
    }

    /// <summary>
    /// Creates the variant folder as a side effect of calling GetVariantFolder.
    /// </summary>
    public static String GetVariantMapFile(String key)
    {

      String variantFolderForKey = GetVariantFolder(key);
      String realPath = variantFolderForKey + "\\MAP_VARIANTS";

      return realPath;
    }

    public static String CalculateRelativePath(String absolutePath, out String host)
    {
      host = "";
      Int32 pathStart = 0;

      if (absolutePath.StartsWith("http://"))
        pathStart = 7;

      Int32 hostEnd = absolutePath.IndexOf('/', pathStart);

      if (hostEnd == -1)
        hostEnd = absolutePath.Length;

      host = absolutePath.Substring(pathStart, hostEnd - pathStart);

      return absolutePath.Substring(hostEnd);
    }
  }
}
