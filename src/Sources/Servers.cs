/*
 * Polls the API for the server list on a thread-pool timer and raises OnUpdate with the result
 * every 15 seconds while started.
 */
using CyneNex.Models;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace CyneNex.Sources
{
    class Servers
    {
        const int _UpdateInterval = 15000;
        private Timer _UpdateTimer;
        public delegate void OnUpdateContainer(UpdateServerArgs e);
        public event OnUpdateContainer OnUpdate;

        /// <summary>
        /// Created with an infinite due time, so nothing fires until StartUpdateServers, which
        /// fires at once and then repeats; StopUpdateServers disables both.
        /// </summary>
        public Servers() => _UpdateTimer = new Timer(UpdateServerList, null, Timeout.Infinite, _UpdateInterval);

        public void StopUpdateServers() => _UpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);

        public void StartUpdateServers() => _UpdateTimer.Change(0, _UpdateInterval);

        private void UpdateServerList(Object stateInfo)
        {           
            OnUpdate(new UpdateServerArgs(Config.APIHandler.GetServers()));
        }        
    }

    class UpdateServerArgs
    {
        public List<ServerModel> AvailaibleServers;

        public UpdateServerArgs(List<ServerModel> servers)
        {
            AvailaibleServers = servers;
        }
    }
}
