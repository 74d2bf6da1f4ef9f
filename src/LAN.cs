/*
 * Carries the sync exchanges over plain HTTP. Upload, Append and GetFilesToDownload each build a
 * multipart/form-data POST through Post, and Download fetches one file with a GET. Every request
 * goes through CreateRequest, which uses the SyncStruct held since construction for the host, the
 * proxy and a Basic Authorization header. Post and Download add their byte counts to Traffic.
 * Replies are read as lines of name=value text: Upload and Append return the number after
 * "bytes=", and GetFilesToDownload collects every value after "uri=".
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace TallySync
{
    /// <summary>
    /// The LAN transport: the same HTTP exchanges that Telit writes by hand, through HttpWebRequest.
    /// A WebException is left to the caller, which turns its status into the code that Run() returns.
    /// </summary>
    class LAN
    {
        /// <summary>
        /// A copy of the caller's struct, taken at construction, so later changes to the caller's
        /// value do not reach this transport.
        /// </summary>
        private SyncStruct config;
        //----------------------------------------
        public LAN(SyncStruct settings)
        {
            config = settings;
        }
        //----------------------------------------
        public Boolean Open()
        {
            return true;
        }
        //----------------------------------------
        public Boolean Close()
        {
            return false;
        }
        //----------------------------------------
        public Int64 Upload(String filename, Byte[] b)
        {
            // Sends the field "dest" and then the file part; the result is the count the server
            // reports, or 0 when no "bytes=" line comes back.
            return SentBytes(Post(new String[] { "dest", config.RemotePath }, filename, b));
        }
        //----------------------------------------
        public Int64 Append(String filename, Byte[] b, long filesize)
        {
            // Same as Upload, with filesize sent as the extra field "size" beside the bytes in b.
            return SentBytes(Post(new String[] { "dest", config.RemotePath, "size", filesize.ToString() }, filename, b));
        }
        //----------------------------------------
        public String[] GetFilesToDownload(long since)
        {
            StringBuilder listFiles = new StringBuilder();
            // With b null, Post sends only the fields and no file part; each reply line is then
            // checked case-insensitively for "uri=".
            foreach (String line in Post(new String[] { "dest", config.RemotePath, "since", since.ToString() }, null, null))
            {
                if (line.ToLower().Contains("uri="))
                    listFiles.Append(line.Substring(line.IndexOf('=') + 1).Trim(new char[] { '\r', '\n' }) + ";");
            }
            // No matching line gives null, not an empty array.
            if (listFiles.Length == 0)
                return null;
            // Every name is followed by ';', so the split ends with an empty element: two names
            // give three elements, the last one "".
            return listFiles.ToString().Split(new char[] { ';' });
        }
        //----------------------------------------
        public Boolean Download(String file)
        {
            // The file is fetched from px.php at the same place as the configured dn.php service.
            String webService = config.WebService.Replace("dn.php", "px.php");
            // UrlPathEncode escapes characters such as spaces (to %20) before the name goes into
            // the query value f.
            HttpWebRequest request = CreateRequest(webService + "?f=" + HttpUtility.UrlPathEncode(file));
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream body = response.GetResponseStream())
            using (FileStream fs = File.Create(Path.Combine(config.LocalPath, Path.GetFileName(file))))
            {
                body.CopyTo(fs);
                Traffic.AddCount(fs.Length);
                // Succeeds only when the bytes written match the Content-Length header; a reply
                // without that header has ContentLength -1 and so gives false.
                return fs.Length == response.ContentLength;
            }
        }
        //----------------------------------------
        private HttpWebRequest CreateRequest(String path)
        {
            // Host may carry a port, as in "localhost:8080", and path is expected to begin with
            // "/".
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + config.Host + path);
            // An empty or missing proxy sets null, which makes the request connect directly.
            request.Proxy = String.IsNullOrEmpty(config.Proxy) ? null : new WebProxy(config.Proxy);
            request.Headers["Authorization"] = HttpHelper.HttpAuthorizationString(config.Login, config.Password);
            return request;
        }
        //----------------------------------------
        /// <summary>
        /// Posts the fields (name, value, ...) and, when b is not null, the file part "data" as
        /// multipart/form-data; returns the lines of the reply.
        /// </summary>
        private String[] Post(String[] fields, String filename, Byte[] b)
        {
            // A six-digit random boundary, used both in the body and in the Content-Type header.
            String seperator = new Random().Next(100000, 999999).ToString();
            StringBuilder sbHttpContent = new StringBuilder();
            // fields holds name/value pairs; an odd count makes fields[i + 1] throw
            // IndexOutOfRangeException.
            for (int i = 0; i < fields.Length; i += 2)
            {
                sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                sbHttpContent.Append(String.Format("Content-Disposition: form-data; name=\"{0}\"\r\n", fields[i]));
                sbHttpContent.Append("\r\n");
                sbHttpContent.Append(String.Format("{0}\r\n", fields[i + 1]));
            }
            // Only the part headers go into the text; the bytes of b are written raw later, so
            // they never pass through ASCII encoding.
            if (b != null)
            {
                sbHttpContent.Append(String.Format("--{0}\r\n", seperator));
                sbHttpContent.Append(String.Format("Content-Disposition: form-data; name=\"data\"; filename=\"{0}\"\r\n", filename));
                sbHttpContent.Append("Content-Type: application/octet-stream\r\n");
                sbHttpContent.Append("\r\n");
            }
            // Encoding.ASCII turns any non-ASCII character in a field value or file name into '?'.
            byte[] upContentHeader = Encoding.ASCII.GetBytes(sbHttpContent.ToString());
            byte[] upContentFooter = Encoding.ASCII.GetBytes(String.Format("\r\n--{0}--\r\n", seperator));

            HttpWebRequest request = CreateRequest(config.WebService);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + seperator;
            // Must equal the bytes written below exactly, or HttpWebRequest throws; for example
            // 200 header bytes, 10 data bytes and 12 footer bytes give 222.
            request.ContentLength = upContentHeader.Length + (b == null ? 0 : b.Length) + upContentFooter.Length;
            using (Stream s = request.GetRequestStream())
            {
                s.Write(upContentHeader, 0, upContentHeader.Length);
                if (b != null)
                    s.Write(b, 0, b.Length);
                s.Write(upContentFooter, 0, upContentFooter.Length);
            }
            String reply;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader sr = new StreamReader(response.GetResponseStream()))
            {
                reply = sr.ReadToEnd();
            }
            // Counts the request body plus the reply's character count, which is not its byte
            // count.
            Traffic.AddCount(request.ContentLength + reply.Length);
            return reply.Split(new char[] { '\n' });
        }
        //----------------------------------------
        private static Int64 SentBytes(String[] reply)
        {
            // The first "bytes=" line wins; a value that is not a number makes Convert.ToInt64
            // throw FormatException.
            foreach (String line in reply)
            {
                if (line.ToLower().Contains("bytes="))
                    return System.Convert.ToInt64(line.Substring(line.IndexOf('=') + 1).Trim(new char[] { '\r', '\n' }));
            }
            return 0;
        }
    }
}
