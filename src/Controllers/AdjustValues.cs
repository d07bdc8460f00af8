/*
 * Plain data holder for one adjustment: an integer Id, with Value, FeatureValueId and FeatureType
 * all kept as strings.
 */
namespace IXVEVO.Hinch.Server.Web.Controllers
{
    public class AdjustValues
    {
        public int Id
        {
            get;
            set;
        }

        public string Value
        {
            get;
            set;
        }

        public string FeatureValueId
        {
            get;
            set;
        }

        public string FeatureType
        {
            get;
            set;
        }
    }
}
