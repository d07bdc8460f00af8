/*
 * Describes one feature setting: its id, numeric enum code, name, textual value, MinValue and
 * MaxValue bounds, its type, and any sub-features.
 */
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Enum;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class Feature
    {
        public long FeatureValueId { get; set; }

        public int FeatureEnum { get; set; }

        public string FeatureName { get; set; }

        /// <summary>
        /// Stored as text whatever the FeatureType; nothing here checks it against the bounds.
        /// </summary>
        public string FeatureValue { get; set; }

        public bool IsSubFeature { get; set; }

        public int MaxValue { get; set; }

        public int MinValue { get; set; }

        public FeatureType FeatureType { get; set; }

        /// <summary>
        /// Starts empty, so a feature without sub-features still has a list.
        /// </summary>
        public List<SubFeature> SubFeature { get; set; } = new List<SubFeature>();
              

    }
}
