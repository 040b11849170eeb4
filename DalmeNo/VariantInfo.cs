/*
 * Represents a cache entry for one variant of a resource, identified by the key together with its
 * vary header values. The store path is computed from both on first read and cached; with no vary
 * headers it is empty and recomputed on every read.
 */
using System;
using System.Collections.Generic;

namespace DalmeNo
{
  public class VariantInfo : EntityBase
  {
    public override String StoreFileName
    {
      get
      {
        if (String.IsNullOrEmpty(this._storeName))
          this._storeName = Helper.GetResourceLocatorNameForVariant(Key, VaryHeaders);

        return this._storeName;
      }
    }

    public Dictionary<String, String> VaryHeaders = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);

    public VariantInfo(EntityBase source)
      : base(source)
    {

    }

    public VariantInfo()
    {
    }

    /// <summary>
    /// Needs the same count and every name present with an equal, case-sensitive value; names match
    /// ignoring case.
    /// </summary>
    public Boolean IsSameVariant(VariantInfo toCompare)
    {
      Dictionary<String, String> varyHeaders = toCompare.VaryHeaders;

      if (this.VaryHeaders.Count != varyHeaders.Count)
        return false;

      foreach (String headerName in this.VaryHeaders.Keys)
      {
        if (!varyHeaders.ContainsKey(headerName))
          return false;

        if (!this.VaryHeaders[headerName].Equals(varyHeaders[headerName]))
          return false;
      }

      return true;
    }
  }
}
