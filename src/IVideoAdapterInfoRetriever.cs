using Torritix.GalveVex.Common;
using System.Collections.Generic;
using System.Threading;

namespace Torritix.GalveVex.Plugins
{
    // Summary:
    //     An interface for retrieving graphics adapter information.
    public interface IVideoAdapterInfoRetriever
    {
        //
        // Summary:
        //     Get a list of graphics adapter information.
        //
        // Returns:
        //     The information of each graphics adapter.
        List<VideoAdapterInfoEx> GetAllVideoAdapterInfo();

        /// <summary>
        /// Honors the token so hardware data collection can be cancelled.
        /// </summary>
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }
}
