/*
 * Describes one dashboard chart's place: which chart and chart type, whether it is shown or
 * minimized, and its position in the order.
 */
using IXVEVO.Displays.Crypto;
using IXVEVO.Displays.Enum;
using System;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class ChartOrderModel
    {
        public DashChart DashboardChartEnum { get; set; }

        public Boolean IsVisible { get; set; }

        public Boolean IsMinimized { get; set; }

        public int  ChartOrder { get; set; }

        public IXVEVO.Displays.Enum.ChartType ChartType { get; set; }
      
    }
}
