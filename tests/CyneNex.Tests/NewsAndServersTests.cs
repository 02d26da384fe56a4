/*
 * Runs News and Servers against the test server and waits on events for results that arrive from
 * background work. News must fall back to news.cache once the server is stopped, and Servers must
 * stop raising OnUpdate after StopUpdateServers.
 */
using CyneNex.Models;
using CyneNex.Sources;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CyneNex.Tests
{
    public class NewsAndServersTests : Fixture
    {
        static string[] Titles(News news) => news.AvialableNews.Select(article => article.title).ToArray();

        [Fact]
        public void LoadNewsShowsTheServersArticlesAndFallsBackToTheCache()
        {
            StartServer();
            string[] expected = { "Открытие сервера", "Обновление лаунчера", "Турнир" };
            string cache = Config.LauncherDirectory + "news.cache";
            // AutoResetEvent clears itself after each successful wait, so the same event serves
            // both loads.
            AutoResetEvent loaded = new AutoResetEvent(false);
            News news = new News();
            news.onLoadNews += () => loaded.Set();

            news.LoadNews();
            Assert.True(loaded.WaitOne(10000));
            Assert.Equal(expected, Titles(news));
            // The cache may be written after onLoadNews fires, so the test polls for up to five
            // seconds for a non-empty file.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(cache) && new FileInfo(cache).Length > 0, 5000));

            Server.Stop();
            News offline = new News();
            offline.onLoadNews += () => loaded.Set();
            offline.LoadNews();
            Assert.True(loaded.WaitOne(10000));
            Assert.Equal(expected, Titles(offline));
        }

        [Fact]
        public void ServersReportsTheServersList()
        {
            StartServer();
            List<ServerModel> list = null;
            int updates = 0;
            ManualResetEvent updated = new ManualResetEvent(false);
            Servers servers = new Servers();
            // OnUpdate can fire more than once and with a null list. Only the first non-null list
            // is kept, and WaitOne(0) tests the event without blocking.
            servers.OnUpdate += e =>
            {
                Interlocked.Increment(ref updates);
                if (e.AvailaibleServers == null || updated.WaitOne(0))
                    return;
                list = e.AvailaibleServers;
                updated.Set();
            };
            servers.StartUpdateServers();

            Assert.True(updated.WaitOne(10000));
            servers.StopUpdateServers();
            // The count is shared with the thread raising OnUpdate, hence Interlocked; no update
            // may arrive in the second after StopUpdateServers returns.
            int updatesAtStop = updates;
            Thread.Sleep(1000);
            Assert.Equal(updatesAtStop, updates);
            Assert.Equal(new[] { "Classic", "Creative" }, list.Select(server => server.Name));
            Assert.Equal(25566, list[1].Port);
        }
    }
}
