/*
 * SignalR hub whose SendData passes a list of display models to every connected client's
 * receiveData handler.
 */
using IXVEVO.Hinch.Server.Web.Models;

using Microsoft.AspNet.SignalR;

using System.Collections.Generic;

namespace IXVEVO.Hinch.Server.Web.WebHub
{
    public class SignalRHub : Hub
    {
        public void SendData(List<DisplayModel> displayModels)
        {
            Clients.All.receiveData(displayModels);
        }
    }
}
