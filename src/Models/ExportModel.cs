/*
 * Holds one flag for each DisplayModel column. Every flag defaults to false, so a new instance
 * selects no column.
 */
namespace IXVEVO.Hinch.Server.Web.Models
{
    public  class ExportModel
    {
        public bool SerialNumberField { get; set; }
        public bool ManufacturerField { get; set; }
        public bool DisplayStatusField { get; set; }
        /// <summary>
        /// Corresponds to DisplayModel.ModelNumber.
        /// </summary>
        public bool ModelNoField { get; set; }
        public bool HostNameField { get; set; }
        public bool UserNameField { get; set; }
        public bool HostIpField { get; set; }
        public bool BackLightAgeField { get; set; }

    }
}
