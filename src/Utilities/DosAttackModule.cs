using System;
using System.Web;
using System.Collections.Generic;
using System.Timers;
using System.Text;
using System.IO;

namespace Library.Core.Utilities
{
    /// <summary>
    /// Counts requests per client address. A timer lowers every count by 2 each tick, and an
    /// address whose count reaches 110 is blocked through the ASP.NET cache.
    /// </summary>
    public class DosAttackModule : IHttpModule
    {
        private const Int16 _MaxSameRequestPerSecond = 110;
        /// <summary>
        /// Used as Timer.Interval, which is in milliseconds, so a tick is 1000 ms.
        /// </summary>
        private const Int16 _ExpireTimeInSecond = 1000;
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
            context.BeginRequest += new EventHandler(this.InsertRequestToList);
        }
        private static System.Web.Caching.Cache _cache;
        /// <summary>
        /// Shared by all requests and module instances. Read or change it only while holding a lock
        /// on this dictionary.
        /// </summary>
        static Dictionary<String, Int16> _connectionList = new Dictionary<String, Int16>();
        /// <summary>
        /// The static initializer starts the decay timer once per application domain.
        /// </summary>
        static Timer _timer = CreateAndStartTimer();

        private void InsertRequestToList(Object source, EventArgs e)
        {
            String ip = HttpContext.Current.Request.UserHostAddress;
            _cache = HttpRuntime.Cache;
            // A cache entry under the address means it is blocked. Response.End stops the request
            // here, so a blocked request is never counted.
            if (_cache[ip] != null)
            {
                StringBuilder tump = new StringBuilder();
                tump.Append("<div style=\"background-color:#ffffcc;");
                tump.Append(" margin-top:50px;");
                tump.Append(" padding-top:15px;");
                tump.Append(" padding-bottom:15px;");
                tump.Append(" padding-left:15px;");
                tump.Append(" padding-right:15px; ");
                tump.Append(" border-style:solid;");
                tump.Append(" border-color:Black;");
                tump.Append(" border-width:1px;");
                tump.Append(" text-align: center;");
                tump.Append(" color: red;");
                tump.Append(" font-size:larger");
                tump.Append("\">");
                tump.Append("Hệ thống phát hiện DoS");
                tump.Append("<BR>");
                tump.Append(HttpContext.Current.Request.UserHostAddress);
                tump.Append("<br/>Phần mềm chống hack được phát triển bởi Nguyễn Văn Minh - 0900 000 000 - YM; example_dev");
                tump.Append("</div>");
                HttpContext.Current.Response.StatusCode = 403;
                HttpContext.Current.Response.Write(tump.ToString());
                HttpContext.Current.Response.End();
            }
            InsertRequestToList(ip);
        }
        private static void InsertRequestToList(String val)
        {
            lock (_connectionList)
            {
                if (!(_connectionList.ContainsKey(val)))
                {
                    _connectionList[val] = 1;
                }
                else if (_connectionList[val] >= _MaxSameRequestPerSecond)
                {
                    _cache = HttpRuntime.Cache;
                    // Sliding 5-day expiry. Every later request reads this entry, which renews it,
                    // so the block ends only after 5 quiet days.
                    _cache.Insert(val, 1,null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromDays(_AllowTimeInDay));
                    // Dropping the counter means counting restarts at 1 once the block expires.
                    _connectionList.Remove(val);
                    // Writes happen inside the lock, so lines from concurrent blocks do not
                    // interleave in BlockIP.txt.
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
                    _connectionList[val]++;
                }
            }
        }
        private static Timer CreateAndStartTimer()
        {
            Timer t = CreateAndStartTimer(_ExpireTimeInSecond);
            t.Elapsed += new ElapsedEventHandler(RemoveFromListIfExpire);
            return t;
        }
        private static Timer CreateAndStartTimer(Int32 ExpiredTimeInSecond)
        {
            Timer t1 = new Timer();
            t1.Interval = ExpiredTimeInSecond;
            t1.Start();
            return t1;
        }
        private static void RemoveFromListIfExpire(object obj, ElapsedEventArgs e)
        {
            lock (_connectionList)
            {
                // The keys are copied first because entries are removed below, and a dictionary
                // cannot change while its keys are being enumerated.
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
            // For example, a count of 3 becomes 1 on one tick, then -1 on the next, and is
            // removed.
            _connectionList[key] -= 2;
            if (!(_connectionList[key] > 0))
                _connectionList.Remove(key);
        }
    }
}
