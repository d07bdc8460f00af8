/*
 * Bundles the lists a control screen works with: displays, profiles, tags and schedulers. None is
 * initialized, so each starts null.
 */
using IXVEVO.Displays.CommandEngine.DTO;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class ControlModel
    {
        public List<DisplayModel> DisplayModels { get; set; }
        public List<ProfileModel> Profiles { get; set; }

        public List<TagDto> Tags { get; set; }
        public List<SchedulerDto> SchedulerDtos { get; set; }
    }
}
