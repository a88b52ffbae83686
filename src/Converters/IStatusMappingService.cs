using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Models;

namespace Brarovo.Front.Api.WebKDS.Converters
{
    /// <summary>
    /// Service for mapping kitchen statuses between WebKDS and Front API representations.
    /// Handles V9Preview7 status enum/string payloads and preserves a V9Preview6 compatibility path.
    /// Implemented in StatusMappingServiceV9Preview7.cs.
    /// </summary>
    public interface IStatusMappingService
    {
        /// <summary>
        /// Gets the default processing status when no value is provided.
        /// </summary>
        KitchenOrderProcessingStatus DefaultProcessingStatus { get; }

        /// <summary>
        /// Maps KitchenOrderProcessingStatus to WebKDS display status.
        /// </summary>
        KDSOrderKitchenStatus MapToKDSOrderKitchenStatus(KitchenOrderProcessingStatus status);

        /// <summary>
        /// Checks if a predicate status matches an actual order status.
        /// </summary>
        bool MatchesOrderProcessingStatus(KitchenOrderProcessingStatus predicateStatus, KitchenOrderProcessingStatus actualStatus);

        /// <summary>
        /// Maps WebKDS KDSOrderKitchenIndependentStatus to KitchenOrderProcessingStatus.
        /// </summary>
        KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenIndependentStatus status);

        /// <summary>
        /// Maps WebKDS KDSOrderKitchenStatus to KitchenOrderProcessingStatus.
        /// </summary>
        KitchenOrderProcessingStatus MapToKitchenOrderProcessingStatus(KDSOrderKitchenStatus status);

        /// <summary>
        /// Parses an untrusted status string into KitchenOrderProcessingStatus.
        /// Accepts current V9Preview7 names and V9Preview6 legacy names.
        /// </summary>
        KitchenOrderProcessingStatus ParseProcessingStatus(string value);
    }
}
