/*
 * Holds a named sub-feature value; SubFeatureEnum is nullable, so it may be absent.
 */
namespace IXVEVO.Hinch.Server.Web.Models
{
    public class SubFeature
    {
        public int? SubFeatureEnum { get; set; }

        public string SubFeatureName { get; set; }

        public string SubFeatureValue { get; set; }
    }
}
