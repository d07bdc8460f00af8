/*
 * Describes one monitor with its hardware, network, warranty and status details. Its text fields
 * are plain strings, and its four counters default to zero when unset.
 */
using IXVEVO.Displays.CommandEngine.DTO;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class DisplayModel
    {
        public string SerialNumber { get; set; }

        public string HostName { get; set; }

        public long MonitorId { get; set; }

        public string HostIp { get; set; }

        public string ModelNumber { get; set; }

        /// <summary>
        /// Kept as a string, so no date format is checked or parsed here.
        /// </summary>
        public string PurchaseDate { get; set; } 

        public string PartNumber { get; set; }

        public string PhysicalLocation { get; set; }

        public string ActiveDirectory { get; set; }

        public string WarrantyStatus { get; set; }

        public string DisplayStatus { get; set; }

        public string Manufacturer { get; set; }

        public int PowerConsumption { get; set; }

        public int BackLightAge { get; set; }

        public int PowerOnTime { get; set; }

        public int YearOfManufacture { get; set; }

        public string PolicyCompliant { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Each list starts empty so callers can add to it without a null check, unless a caller
        /// later assigns null.
        /// </summary>
        public List<Feature> Feature { get; set; } = new List<Feature>();

        public List<TagDto> Tags { get; set; } = new List<TagDto>();

        /// <summary>
        /// Holds ADModel entries despite the property name.
        /// </summary>
        public List<ADModel> UserDto { get; set; } = new List<ADModel>();

        public List<SchedulerDto> ScheduleDto { get; set; } = new List<SchedulerDto>();

        public bool isLegacy { get; set; }
    }

}
