/*
 * Pairs a numeric AdId with its AdName, with no behavior.
 */
namespace IXVEVO.Hinch.Server.Web.Models
{
    public class ADModel
    {
        public long AdId { get; set; }
        public string AdName { get; set; }
    }
}
