/*
 * Holds the list of web users and one UserDto; both start null.
 */
using IXVEVO.Displays.CommandEngine.DTO;
using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.Models
{
    public class UserModel
    {
        public List<UserDto> WebUsers { get; set; }

        public UserDto UserDto { get; set; }
    }
}
