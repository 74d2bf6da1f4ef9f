using System;
using System.Text;

namespace TallySync
{
    class HttpHelper
    {
        /// <summary>
        /// The value of an HTTP Basic Authorization header.
        /// </summary>
        public static String HttpAuthorizationString(String login, String password)
        {
            return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        }
    }
}
