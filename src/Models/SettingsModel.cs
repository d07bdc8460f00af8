/*
 * Combines user, export and chart-order settings into one object.
 */
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class SettingsModel
    {
        public UserModel UserModel { get; set; }

        public ExportModel ExportModel { get; set; }

        public List<ChartOrderModel> ChartModel { get; set; }
        public SettingsModel()
        {
            // Only ChartModel is created here; UserModel and ExportModel stay null until set.
            ChartModel = new List<ChartOrderModel>();
        }

    }
}
