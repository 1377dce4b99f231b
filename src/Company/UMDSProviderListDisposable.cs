/*
 * Wraps a provider list response in a public field; Dispose only drops the reference by setting it
 * to null.
 */
using System;
using System.Collections.Concurrent;
using EVGuiMsg;

namespace GALLANIX.Util.CommcellEntityCache.Company
{
    class UMDSProviderListDisposable : IDisposable
    {
        public UMDSProviderListResp umdsProviderListResponse;

        public void Dispose()
        {
            umdsProviderListResponse = null;
        }
    }
}
