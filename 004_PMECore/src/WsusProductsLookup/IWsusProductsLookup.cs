using System;
using MspPlatform.Contracts.Common;

namespace PME.Core.WsusProductsLookup
{
    public interface IWsusProductsLookup
    {
        /// <summary>
        /// Get corresponding windows os product Id by OS build version. Adjust for OS flight
        /// </summary>
        /// <returns></returns>
        Guid? GetDeviceProductId();

        /// <summary>
        /// Fetch Microsoft Windows WSUS ProductId by product details. Adjust to OS flight
        /// strict on arch, ser vs desktop
        /// If a specific build id match is not found (ex. 10240), try catch all general _RTM
        /// (base build) entry where build = 0, (ex. 1507_RTM)
        /// </summary>
        /// <param name="osVersion">OS version.</param>
        /// <param name="architecture">OS architecture (i386, amd64, armv7)</param>
        /// <returns>Windows OS WSUS productid.</returns>
        Guid? GetProductId(NormalizedVersion osVersion, WsusProduct.OSArchitecture architecture, bool isServerPlatform);
        
        /// <summary>
        /// Get corresponding windows os product Id by OS build version. No flight adjust
        /// </summary>
        /// <returns></returns>
        Guid? GetDeviceProductIdSpecific();

        /// <summary>
        /// Fetch product by its id from the WSUS products lookup list
        /// </summary>
        /// <param name="productId">Product id of the product</param>
        /// <returns>Product if found</returns>
        WsusProduct GetProductById(string productId);

        /// <summary>
        /// Fetch product by its name from the WSUS products lookup list
        /// </summary>
        /// <param name="name">Product name name</param>
        /// <returns>Product if found, otherwise null</returns>
        WsusProduct GetProductByName(string name);
    }
}
