namespace Skipper.Agent.AddIn.Outlook;

using System;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;

internal static class OutlookStoreSubscriptionPolicy
{
  private const int OnlineStoreReceivedWorkerCount = 1;
  private const int LocalStoreReceivedWorkerCount = 2;
  private const int MapiNotFoundHResult = unchecked((int)0x8004010F);

  /// <summary>
  /// A null store or a store whose type cannot be read is never subscribed.
  /// </summary>
  public static bool ShouldSubscribeToUserMailbox(Store store)
  {
    if (store == null)
    {
      return false;
    }

    // Only the primary Exchange mailbox and non-Exchange stores qualify.
    // Unknown store type stays excluded.
    OlExchangeStoreType? storeType = TryGetExchangeStoreType(store);
    if (!storeType.HasValue)
    {
      return false;
    }

    return storeType.Value == OlExchangeStoreType.olPrimaryExchangeMailbox
        || storeType.Value == OlExchangeStoreType.olNotExchange;
  }

  public static bool IsMissingDefaultFolder(Exception exception)
  {
    // Compares the COM HRESULT exactly, so other COM errors are not treated as a missing default
    // folder.
    return exception is System.Runtime.InteropServices.COMException comException &&
           comException.ErrorCode == MapiNotFoundHResult;
  }

  /// <summary>
  /// Online Exchange stores keep polling serialized over one network round
  /// trip at a time. Cached Exchange stores and local stores dramatically
  /// reduce that cost, so two scans may overlap.
  /// </summary>
  public static int GetRecommendedReceivedWorkerCount(Store store)
  {
    // When nothing can be learned about a store, including a null store, the single-worker online
    // setting is used.
    if (store == null)
    {
      return OnlineStoreReceivedWorkerCount;
    }

    // The probes return null when a property throws, and "== true" then treats null as not
    // matching.
    if (TryGetIsCachedExchange(store) == true)
    {
      return LocalStoreReceivedWorkerCount;
    }

    if (TryGetIsDataFileStore(store) == true)
    {
      return LocalStoreReceivedWorkerCount;
    }

    OlExchangeStoreType? storeType = TryGetExchangeStoreType(store);
    return storeType == OlExchangeStoreType.olNotExchange
        ? LocalStoreReceivedWorkerCount
        : OnlineStoreReceivedWorkerCount;
  }

  /// <summary>
  /// Any exception from reading the property is turned into null, so a caller cannot tell a failed
  /// read from an unknown value.
  /// </summary>
  private static OlExchangeStoreType? TryGetExchangeStoreType(Store store)
  {
    try
    {
      return store.ExchangeStoreType;
    }
    catch
    {
      return null;
    }
  }

  private static bool? TryGetIsCachedExchange(Store store)
  {
    try
    {
      return store.IsCachedExchange;
    }
    catch
    {
      return null;
    }
  }

  private static bool? TryGetIsDataFileStore(Store store)
  {
    try
    {
      return store.IsDataFileStore;
    }
    catch
    {
      return null;
    }
  }
}
