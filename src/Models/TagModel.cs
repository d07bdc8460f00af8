/*
 * Identifies a tag by an int id, a name and a unique name.
 */
namespace IXVEVO.Hinch.Server.Web.Models
{
    public class TagModel
    {
        public int TagId {get; set; }

        public string TagName { get; set; }

        public string TagUniqueName { get; set; }

    }
}
