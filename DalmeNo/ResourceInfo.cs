/*
 * Represents a cached resource that can carry variants, each selected by its vary header values.
 * AddVariant replaces an entry that IsSameVariant matches, RemoveVariant also deletes the
 * variant's store file, and each change sets the modified flag. Once a variant list exists,
 * LoadData does nothing, ExistsRemoteData reports true and ReleaseRemoteData is passed on to each
 * variant.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace DalmeNo
{
  public class ResourceInfo : EntityBase
  {
    protected List<VariantInfo> _Variants;

    /// <summary>
    /// Shares the source's variant list instance rather than copying it.
    /// </summary>
    public ResourceInfo(ResourceInfo source)
      : base(source)
    {
      _Variants = source._Variants;
    }

		public ResourceInfo(EntityBase baseSource)
      : base(baseSource)
    {
    }

		public ResourceInfo()
			: base()
		{
		}

    public ReadOnlyCollection<VariantInfo> Variants
    {
      get
      {
        // Null means no variant was ever added; an empty list still makes ExistsRemoteData return
        // true.
        if (_Variants == null)
          return null;
        else
          return _Variants.AsReadOnly();
      }
    }

    public void AddVariant(VariantInfo newVariant)
    {
      if (_Variants == null)
        _Variants = new List<VariantInfo>();

      VariantInfo oldVersion = null;
      foreach (VariantInfo variant in _Variants)
      {
        if (variant.IsSameVariant(newVariant))
        {
          oldVersion = variant;
          break;
        }
      }

      if (oldVersion != null)
        _Variants.Remove(oldVersion);

      _Variants.Add(newVariant);
      this._DataModified = true;
    }

    public void RemoveVariant(VariantInfo oldVariant)
    {
      this._Variants.Remove(oldVariant);

      String fileName = oldVariant.StoreFileName;

      if (File.Exists(fileName))
        File.Delete(fileName);

      this._DataModified = true;
    }

    public void ReplaceVariant(VariantInfo newVariant, VariantInfo oldVariant)
    {
      this._Variants.Remove(oldVariant);
      this._Variants.Add(newVariant);
      newVariant.DataModified = true;
      this._DataModified = true;
    }



    public override void LoadData()
    {
      if (this._Variants != null)
        return;

      base.LoadData();
    }

    public override void ReleaseRemoteData()
    {
      if (_Variants != null)
      {
        foreach (VariantInfo currentVariant in _Variants)
          currentVariant.ReleaseRemoteData();
      }


      base.ReleaseRemoteData();
    }

    public override bool ExistsRemoteData()
    {
      if (_Variants != null)
        return true;

      return base.ExistsRemoteData();
    }
  }

}
