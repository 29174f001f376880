/*
 * JSON over HTTP for the game server's API. Every call blocks and none throws: a server that
 * can't be reached answers 0, any other answer its HTTP status with its JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace EvdaLin
{
    static class Net
    {
        /// <summary>
        /// Sends body as JSON when it is not null and token as a Bearer header when not empty.
        /// r holds the reply's JSON object, also for 4xx/5xx, and is empty when there is none.
        /// </summary>
        public static int Call(string method, string url, Dictionary<string, object> body, string token, out Dictionary<string, object> r)
        {
            r = new Dictionary<string, object>();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = 15000;
                if (!string.IsNullOrEmpty(token)) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    req.ContentType = "application/json; charset=utf-8";
                    using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                }
                else if (method != "GET") req.ContentLength = 0;
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e)
                {
                    // 4xx and 5xx arrive as an exception that still carries the reply.
                    resp = e.Response as HttpWebResponse;
                    if (resp == null) return 0;
                }
                using (resp)
                {
                    string text;
                    using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
                    try
                    {
                        var d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
                        if (d != null) r = d;
                    }
                    catch { }
                    return (int)resp.StatusCode;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// A number from the reply, 0 when it is absent or not a number.
        /// </summary>
        public static long N(Dictionary<string, object> r, string key)
        {
            object v;
            if (r == null || !r.TryGetValue(key, out v) || v == null) return 0;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return 0; }
        }

        /// <summary>
        /// A string from the reply, "" when it is absent.
        /// </summary>
        public static string S(Dictionary<string, object> r, string key)
        {
            object v;
            if (r == null || !r.TryGetValue(key, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A list of objects from the reply; anything else in the list is skipped.
        /// </summary>
        public static List<Dictionary<string, object>> L(Dictionary<string, object> r, string key)
        {
            var list = new List<Dictionary<string, object>>();
            object v;
            if (r == null || !r.TryGetValue(key, out v) || v is string) return list;
            var items = v as IEnumerable;
            if (items != null)
                foreach (var item in items)
                    if (item is Dictionary<string, object>) list.Add((Dictionary<string, object>)item);
            return list;
        }

        /// <summary>
        /// The server's own error text when it sent one, else a plain message for the code.
        /// </summary>
        public static string Err(int code, Dictionary<string, object> r)
        {
            string e = S(r, "error");
            if (e.Length > 0) return e;
            return code == 0 ? "Нет связи с сервером" : "Ошибка сервера (" + code + ")";
        }
    }
}
