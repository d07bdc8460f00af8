/*
 * Names one profile by id, display name and unique name. ProfileFeatures starts null, unlike
 * DisplayModel.Feature.
 */
using IXVEVO.Displays.CommandEngine.DTO;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class ProfileModel
    {
        public long ProfileId { get; set; }

        public string ProfileName { get; set; }

        public string ProfileUniqueName { get; set; }

        public List<Feature> ProfileFeatures { get; set; }
    }
}
