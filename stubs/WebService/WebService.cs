// Stand-in for the web service that TallySync syncs with, which is not on these machines.
// WebService.exe <port> <folder> <login> <password> serves <folder> as the server's store on <port>:
//   POST dest + data [+ size]  stores the bytes as <folder>/<dest>/<name>; replies bytes=<count>
//   POST dest + since          replies uri=<dest>/<name>,<ticks> for each newer file, oldest first
//   GET ?f=<path>              the bytes of <folder>/<path>
// Each POST reply is its lines, each ending in "\n", then one empty line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TallySync.Stubs
{
    /// <summary>
    /// Serves requests one at a time in a single HttpListener loop, passing each to Handle, logging
    /// any exception it throws, and closing the response. Handle refuses a request whose
    /// Authorization header is not exactly the Basic value built from the login and password
    /// arguments, answers GET with a file's bytes, and otherwise splits the body on its multipart
    /// boundary into named fields. A POST with a since field lists newer files in dest; any other
    /// writes the data field under the uploaded file's name.
    /// </summary>
    class WebService
    {
        // Latin-1 maps each byte to one char and back, so file bytes survive the multipart parse.
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static String folder;
        static String authorization;

        static void Main(string[] args)
        {
            folder = args[1];
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[2] + ":" + args[3]));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("WebService stand-in serving " + folder + " on port " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            Console.WriteLine(request.HttpMethod + " " + request.RawUrl);
            if (request.Headers["Authorization"] != authorization)
            {
                response.StatusCode = 401;
                return;
            }
            if (request.HttpMethod == "GET")
            {
                String path = Path.Combine(folder, request.QueryString["f"] ?? "");
                if (!File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }
                Reply(response, File.ReadAllBytes(path));
                return;
            }
            Dictionary<String, String> fields = new Dictionary<String, String>();
            String fileName = null;
            String body = Latin1.GetString(ReadAll(request.InputStream));
            String boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
            foreach (String part in body.Split(new String[] { boundary }, StringSplitOptions.None).Skip(1))
            {
                if (part.StartsWith("--"))
                    break;
                int headerEnd = part.IndexOf("\r\n\r\n");
                String header = part.Substring(0, headerEnd);
                String name = Regex.Match(header, "name=\"([^\"]*)\"").Groups[1].Value;
                fields[name] = part.Substring(headerEnd + 4, part.Length - headerEnd - 6);
                Match file = Regex.Match(header, "filename=\"([^\"]*)\"");
                if (file.Success)
                    fileName = file.Groups[1].Value;
            }
            String dest = Path.Combine(folder, fields["dest"]);
            Directory.CreateDirectory(dest);
            StringBuilder reply = new StringBuilder();
            if (fields.ContainsKey("since"))
            {
                long since = Convert.ToInt64(fields["since"]);
                foreach (FileInfo info in new DirectoryInfo(dest).GetFiles().OrderBy(f => f.LastWriteTimeUtc.Ticks))
                {
                    if (info.LastWriteTimeUtc.Ticks > since)
                        reply.Append(String.Format("uri={0}/{1},{2}\n", fields["dest"], info.Name, info.LastWriteTimeUtc.Ticks));
                }
            }
            else
            {
                byte[] data = Latin1.GetBytes(fields["data"]);
                bool append = fields.ContainsKey("size");
                String target = Path.Combine(dest, fileName.Substring(fileName.LastIndexOfAny(new char[] { '/', '\\' }) + 1));
                using (FileStream fs = new FileStream(target, append ? FileMode.OpenOrCreate : FileMode.Create))
                {
                    // An append ends the file at size bytes, its new bytes written just before that.
                    long size = append ? Convert.ToInt64(fields["size"]) : data.Length;
                    fs.SetLength(size);
                    fs.Seek(size - data.Length, SeekOrigin.Begin);
                    fs.Write(data, 0, data.Length);
                }
                reply.Append(String.Format("bytes={0}\n", data.Length));
            }
            reply.Append("\n");
            Reply(response, Encoding.ASCII.GetBytes(reply.ToString()));
        }

        static byte[] ReadAll(Stream input)
        {
            MemoryStream buffer = new MemoryStream();
            input.CopyTo(buffer);
            return buffer.ToArray();
        }

        static void Reply(HttpListenerResponse response, byte[] content)
        {
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
