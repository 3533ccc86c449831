/*
 * Throttles clients by IP as an ASP.NET HTTP module. Each BeginRequest raises a per-IP counter in
 * a shared static dictionary, while a one-second timer lowers every counter by two and drops those
 * at zero or below. An IP whose counter has already reached the limit is moved into
 * HttpRuntime.Cache with a five-day sliding expiry and logged to a text file. Any later request
 * from a cached IP gets a 403 block page. The request handler and the timer callback run on
 * different threads, so both take the lock on the dictionary.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Timers;
using System.Text;
using System.IO;

namespace Library.Core.Utilities
{
    public class DosAttackModule : IHttpModule
    {
        /// <summary>
        /// Counter value at which an IP is blocked; since each tick takes off two, a burst or a
        /// steady rate above two requests a second can reach it.
        /// </summary>
        private const Int16 _MaxSameRequestPerSecond = 110;
        /// <summary>
        /// The decay timer's Timer.Interval: one tick a second.
        /// </summary>
        private const Int16 _ExpireTimeInMilliseconds = 1000;
        /// <summary>
        /// Sliding expiration, in days, of the block entry in the cache.
        /// </summary>
        private const Int16 _AllowTimeInDay = 5;

        //**** IHttpModule***
        public DosAttackModule()
        {
        }
        void IHttpModule.Dispose()
        {
        }
        void IHttpModule.Init(HttpApplication context)
        {
            // Every request passes this check before any page handler runs.
            context.BeginRequest += new EventHandler(this.InsertRequestToList);
        }
        private static System.Web.Caching.Cache _cache;
        static Dictionary<String, Int16> _connectionList = new Dictionary<String, Int16>();
        static Timer _timer = CreateAndStartTimer();

        private void InsertRequestToList(Object source, EventArgs e)
        {
            String ip = HttpContext.Current.Request.UserHostAddress;
            _cache = HttpRuntime.Cache;
            // A cache hit means this IP was blocked earlier and its block entry has not yet
            // expired.
            if (_cache[ip] != null)
            {
                StringBuilder blockPage = new StringBuilder();
                blockPage.Append("<div style=\"background-color:#ffffcc;");
                blockPage.Append(" margin-top:50px;");
                blockPage.Append(" padding-top:15px;");
                blockPage.Append(" padding-bottom:15px;");
                blockPage.Append(" padding-left:15px;");
                blockPage.Append(" padding-right:15px; ");
                blockPage.Append(" border-style:solid;");
                blockPage.Append(" border-color:Black;");
                blockPage.Append(" border-width:1px;");
                blockPage.Append(" text-align: center;");
                blockPage.Append(" color: red;");
                blockPage.Append(" font-size:larger");
                blockPage.Append("\">");
                blockPage.Append("Hệ thống phát hiện DoS");
                blockPage.Append("<BR>");
                blockPage.Append(HttpContext.Current.Request.UserHostAddress);
                blockPage.Append("<br/>Phần mềm chống hack được phát triển bởi Nguyễn Văn Minh - 0900 000 000 - YM; example_dev");
                blockPage.Append("</div>");
                HttpContext.Current.Response.StatusCode = 403;
                HttpContext.Current.Response.Write(blockPage.ToString());
                // Response.End stops the request here by aborting the thread, so the counting call
                // below is not reached for a blocked IP.
                HttpContext.Current.Response.End();
            }
            InsertRequestToList(ip);
        }
        private static void InsertRequestToList(String val)
        {
            lock (_connectionList)
            {
                // The first request sets the count to 1, so after 110 requests with no tick in
                // between, the 111th triggers the block.
                if (!(_connectionList.ContainsKey(val)))
                {
                    _connectionList[val] = 1;
                }
                else if (_connectionList[val] >= _MaxSameRequestPerSecond)
                {
                    _cache = HttpRuntime.Cache;
                    // Blocks the IP until five days pass without the entry being touched; the
                    // counter is dropped because the cache entry now decides.
                    _cache.Insert(val, 1,null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromDays(_AllowTimeInDay));
                    _connectionList.Remove(val);
                    // MapPath resolves the log under the application root, and FileMode.Append
                    // creates the file on first use.
                    using (FileStream fs = new FileStream(HttpContext.Current.Server.MapPath("~/FileManager/BlockIP.txt"),
                        FileMode.Append, FileAccess.Write))
                    {
                        using (StreamWriter s = new StreamWriter(fs))
                        {
                            s.WriteLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " ---> IP Dos :" + val);
                            s.Close();
                        }
                        fs.Close();
                    }
                }
                else
                {
                    // Int16 cannot overflow, since the count is removed once it reaches the limit.
                    _connectionList[val]++;
                }
            }
        }
        /// <summary>
        /// Runs during static initialization, so the timer starts the first time the module type is
        /// used.
        /// </summary>
        private static Timer CreateAndStartTimer()
        {
            Timer t = CreateAndStartTimer(_ExpireTimeInMilliseconds);
            t.Elapsed += new ElapsedEventHandler(RemoveFromListIfExpire);
            return t;
        }
        private static Timer CreateAndStartTimer(Int32 ExpiredTimeInMilliseconds)
        {
            Timer t1 = new Timer();
            t1.Interval = ExpiredTimeInMilliseconds;
            t1.Start();
            return t1;
        }
        private static void RemoveFromListIfExpire(object obj, ElapsedEventArgs e)
        {
            lock (_connectionList)
            {
                // Keys are copied out first because removing entries while enumerating the
                // dictionary's key collection would throw.
                String[] keys = new String[_connectionList.Keys.Count];
                int m = 0;
                foreach (string k in _connectionList.Keys)
                {
                    keys[m++] = k;
                }
                Array.ForEach(keys, RemoveSpecifiedElement);
            }
        }
        private static void RemoveSpecifiedElement(string key)
        {
            // Worked example: a count of 5 becomes 3 after one tick; counts of 1 or 2 become -1 or
            // 0 and the IP is forgotten.
            _connectionList[key] -= 2;
            if (!(_connectionList[key] > 0))
                _connectionList.Remove(key);
        }
    }
}
