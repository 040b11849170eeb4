/*
 * Declares the result codes shared by cache lookup and response processing, and the callback
 * signatures an entities window uses to report a deleted resource (with its key and size) or a
 * resource being added.
 */
using System;

namespace DalmeNo
{
  #region ReceiveRequestResult
  public enum RetrieveResult : int
  {
    ResourceNotFound = 0,
    RequestForServer = 1,
    ResponseFromCache = 2
  }
  #endregion ReceiveRequestResult

  #region Response Processor
  public enum ResponseProcessResult : int
  {
    WaitMoreData = 0,
    DataCompleted = 1,
    DirectResponse = 2
  }
  #endregion Response Processor

  #region Entities Manager
  internal delegate void ResourceDeletedHandler(EntitiesWindow sender, String key, Int32 resourceSize);
  internal delegate void ResourceAddingHandler(EntitiesWindow sender, EntityBase resource);
  #endregion Entities Manager
}
