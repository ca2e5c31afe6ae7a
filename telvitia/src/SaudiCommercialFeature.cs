/*
 * Describes one Saudi commercial feature by key, display name and description; its mode starts as
 * Disabled and can be changed only from inside the assembly.
 */
using System.ComponentModel;
using System.Data.SqlClient;

namespace telvitia
{
    internal sealed class SaudiCommercialFeature
    {
        public string FeatureKey { get; private set; }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public SaudiFeatureMode Mode { get; internal set; }

        public SaudiCommercialFeature(string featureKey, string displayName, string description)
        {
            FeatureKey = featureKey;
            DisplayName = displayName;
            Description = description;
            Mode = SaudiFeatureMode.Disabled;
        }
    }
}
