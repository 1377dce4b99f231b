// Stand-in for the product's generated GUI message library (EVGuiMsg): the company list response.
using System.Collections.Generic;
using AppMsg;

namespace EVGuiMsg
{
    public class UMDSProviderListResp : ProcessingInfoBase
    {
        public int filterQueryCount { get; set; }
        public List<UMDSProvider> providers { get; set; }
    }
}
