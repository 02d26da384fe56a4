/*
 * Checks that LauncherViewModel.SetServers merges a new server list into its existing Servers
 * collection by Id instead of rebuilding it.
 */
using CyneNex.Models;
using CyneNex.ViewModels;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CyneNex.Tests
{
    public class LauncherViewModelTests
    {
        [Fact]
        public void SetServersAddsUpdatesAndRemoves()
        {
            LauncherViewModel model = new LauncherViewModel();
            // The first call fills Servers. Entry 1 shows 1 online of 10, and its view model is
            // kept so the test can watch its change notices.
            model.SetServers(new List<ServerModel> { new ServerModel(1, 1, "vanilla", "Classic", "a.example", 25565, 1, 10, 1), new ServerModel(2, 2, "vanilla", "Creative", "b.example", 25566, 0, 10, 0) });
            ServerViewModel first = model.Servers[0];
            List<string> changed = new List<string>();
            first.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // In this list id 1 comes back with 5 online, id 2 is gone and id 3 is new, so a
            // single call updates, removes and adds.
            model.SetServers(new List<ServerModel> { new ServerModel(1, 1, "vanilla", "Classic", "a.example", 25565, 5, 10, 1), new ServerModel(3, 3, "modded", "Tech", "c.example", 25567, 0, 20, 1) });

            Assert.Equal(new[] { 1, 3 }, model.Servers.Select(server => server.Id));
            // Same instance, not a copy: the kept view model is updated in place and raises
            // PropertyChanged for OnlineText, which now reads "5 из 10".
            Assert.Same(first, model.Servers[0]);
            Assert.Equal("5 из 10", first.OnlineText);
            Assert.Contains("OnlineText", changed);
        }
    }
}
