/*
 * Loads news articles on a background thread, preferring the API and falling back to a JSON cache
 * file written after each successful fetch. Subscribers to onLoadNews are notified once articles
 * are available and then read them through AvialableNews.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyneNex.Sources
{
    class News
    {
        public delegate void MethodContainer();
        public event MethodContainer onLoadNews;
        private List<APIArticle> articles;
        /// <summary>
        /// The launcher directory is joined with no separator, so it must already end with one.
        /// </summary>
        private string CacheFile => $"{Config.LauncherDirectory}news.cache";
        public List<APIArticle> AvialableNews => articles;

        public void LoadNews() => new Thread(FetchNews).Start();

        private void WriteCache(List<APIArticle> articles)
        {
            using (StreamWriter streamWriter = new StreamWriter(CacheFile, false, Encoding.UTF8))
            {
                streamWriter.Write(new JavaScriptSerializer().Serialize(articles));
            }
        }
        /// <summary>
        /// Runs on the thread started by LoadNews, so onLoadNews handlers are called off the
        /// caller's thread. A null or empty API result leaves the cache as it is and reads from it
        /// instead. On success the event fires before the cache is rewritten.
        /// </summary>
        private void FetchNews()
        {
            List<APIArticle> articles = Config.APIHandler.GetNews(3);
            if (articles != null && articles.Count > 0)
            {
                this.articles = articles;
                onLoadNews();
                WriteCache(articles);
            }
            else
            {
                try
                {
                    using (StreamReader streamReader = new StreamReader(CacheFile, Encoding.UTF8))
                    {
                        this.articles = new JavaScriptSerializer().Deserialize<List<APIArticle>>(streamReader.ReadToEnd());
                        onLoadNews();
                    }
                }
                catch (FileNotFoundException)
                {
                    Logger.AddToLog("Файл кэша новостей не найден", MessageType.WARNING);
                }
                catch (Exception e)
                {
                    Logger.AddToLog(e, "News.FetchNews(): from cache");
                }

            }
        }
    }
}
