using CyneNex.Models;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace CyneNex.Sources
{
    class Servers
    {
        const int _Timeout = 15000;
        private Timer _OnUpdate;
        public delegate void OnUpdateContainer(UpdateServerArgs e);
        public event OnUpdateContainer OnUpdate;

        public Servers() => _OnUpdate = new Timer(UpdateServerList, null, Timeout.Infinite, _Timeout);

        public void StopUpdateServers() => _OnUpdate.Change(0, Timeout.Infinite);

        public void StartUpdateServers() => _OnUpdate.Change(0, _Timeout);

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
