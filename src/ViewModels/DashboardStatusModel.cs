/*
 * View model that groups dashboard status data with a user list and a chart list.
 */
using IXVEVO.Displays.CommandEngine.DTO.DashBoardStatus;
using IXVEVO.Hinch.Server.Web.Models;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.ViewModels
{
    public class DashboardStatusModel
    {
        public List<ADModel> UserDTO { get; set; }

        public DashBoardStatusDto DashBoardStatusDTO { get; set; }

        public List<ChartOrderModel> DashboardCharts { get; set; }

        /// <summary>
        /// Both lists start empty, so views can enumerate them without null checks.
        /// DashBoardStatusDTO stays null until it is assigned.
        /// </summary>
        public DashboardStatusModel()
        {
            this.UserDTO = new List<ADModel>();
            this.DashboardCharts = new List<ChartOrderModel>();
        }
    }
}
