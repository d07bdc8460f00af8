/*
 * Groups profiles, tags and onboarding monitor records. None of the lists is initialized, so each
 * starts null.
 */
using IXVEVO.Displays.CommandEngine.DTO;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class MaintenanceModel
    {
        public List<ProfileModel> ProfileModel { get; set; }

        public List<TagDto> TagModel { get; set; }

        public List<OnBoardMonitorDto> OnBoardDtos { get; set; }
    }
}
