/*
 * Wraps a CSMessageBase response so that disposing the wrapper clears its reference.
 */
using System;

namespace GALLANIX.Util.CommcellEntityCache
{
    internal class CSMessageBaseDisposable : IDisposable
    {
        public CSMessageBase response;

        public void Dispose()
        {
            response = null;
        }
    }
}
