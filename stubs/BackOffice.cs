// Stand-in for the POS back-office server's HTTP API (/resto/...), which can't be had here.
// Every answer is computed from the request and the data file, read again on every request,
// so that events appended while the service runs are served.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Stubs
{
    public class BackOffice
    {
        private readonly string dataFile;
        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> tokens = new HashSet<string>();
        /// <summary>
        /// Milliseconds that the events page takes to answer, as on a busy back-office.
        /// </summary>
        public int EventsDelay;

        public BackOffice(string dataFile, int port)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add("http://*:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Answer(context));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.TrimEnd('/');
            string key = context.Request.QueryString["key"] ?? "";
            int status = 200;
            string body;
            try
            {
                XElement data = XElement.Load(dataFile);
                if (path == "/resto/api/auth")
                {
                    body = Login(data, context.Request.QueryString["login"], context.Request.QueryString["pass"]);
                }
                else if (path == "/resto/api/licence/info")
                {
                    body = "0";
                }
                else if (path == "/resto/service/maintance/sql.jsp")
                {
                    body = Sql(data, context.Request.QueryString["sql"]).ToString();
                }
                else if (path == "/resto/api/events/metadata" || path == "/resto/api/events")
                {
                    bool known;
                    lock (tokens) { known = tokens.Contains(key); }
                    Thread.Sleep(path.EndsWith("metadata") ? 0 : EventsDelay);
                    body = !known ? null : path.EndsWith("metadata") ? data.Element("groupsList").ToString()
                        : Events(data, context.Request.QueryString["from_rev"]).ToString();
                }
                else
                {
                    status = 404;
                    body = "not found";
                }
                if (body == null)
                {
                    status = 401;
                    body = "wrong login, password or key";
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = ex.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A new token when the login and the lower-case SHA1 hex of the password match the data.
        /// </summary>
        private string Login(XElement data, string login, string pass)
        {
            XElement user = data.Element("login");
            byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes((string)user.Attribute("password")));
            if (login != (string)user.Attribute("name") || pass != BitConverter.ToString(hash).Replace("-", "").ToLower())
            {
                return null;
            }
            string token = Guid.NewGuid().ToString();
            lock (tokens) { tokens.Add(token); }
            return token;
        }

        /// <summary>
        /// The events numbered from 1 in file order, those from from_rev on, and the last number.
        /// </summary>
        private static XElement Events(XElement data, string fromRev)
        {
            XElement[] events = data.Element("events").Elements("event").ToArray();
            int from = fromRev == null ? 1 : int.Parse(fromRev);
            return new XElement("eventsList", events.Skip(from - 1), new XElement("revision", events.Length));
        }

        /// <summary>
        /// Runs a select over the data's entities: the "where type ='X'" filter, "[deleted]=N" where
        /// the query has it, and one element a column, named by its alias, taken from the entity's
        /// attribute of that name or from the &lt;r&gt; element that ".value('(/r/NAME)[1]'" picks.
        /// </summary>
        private static XElement Sql(XElement data, string sql)
        {
            Match type = Regex.Match(sql, @"where\s+type\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
            Match deleted = Regex.Match(sql, @"\[deleted\]\s*=\s*(\d+)");
            string select = Regex.Match(sql, @"select\s+(.*)\s+FROM\s", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            List<string> columns = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= select.Length; i++)
            {
                if (i == select.Length || (select[i] == ',' && depth == 0))
                {
                    columns.Add(select.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (select[i] == '(') { depth++; }
                else if (select[i] == ')') { depth--; }
            }
            XElement result = new XElement("resultSet");
            foreach (XElement entity in data.Element("entities").Elements("entity"))
            {
                if ((type.Success && (string)entity.Attribute("type") != type.Groups[1].Value)
                    || (deleted.Success && (string)entity.Attribute("deleted") != deleted.Groups[1].Value))
                {
                    continue;
                }
                XElement row = new XElement("row");
                foreach (string column in columns)
                {
                    Match alias = Regex.Match(column, @"\s+AS\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase);
                    Match field = Regex.Match(column, @"'\(/r/(\w+)\)\[1\]'");
                    string name = alias.Success ? alias.Groups[1].Value : column;
                    string value = field.Success ? (string)entity.Element("r").Element(field.Groups[1].Value) : (string)entity.Attribute(name);
                    row.Add(new XElement(name, value ?? ""));
                }
                result.Add(row);
            }
            return result;
        }
    }
}
