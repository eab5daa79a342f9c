using System;
using System.Collections.Specialized;
using System.Web;

namespace IxteVio.Utilities
{
    /// <summary>
    /// The launch argument that the browser login hands back, a link such as
    /// daldabex://login?access_token=...&amp;refresh_token=...&amp;username=...
    /// </summary>
    public class CommandParser
    {
        private readonly string _accessToken;
        private readonly string _refreshToken;
        private readonly string _userName;

        private CommandParser(string accessToken, string refreshToken, string userName)
        {
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _userName = userName;
        }

        public static CommandParser Parse(string arg)
        {
            Uri uri = new Uri(arg);
            if (uri.Host != "login")
                throw new Exception("Unknown command: " + arg);

            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            return new CommandParser(query["access_token"], query["refresh_token"], query["username"]);
        }

        /// <summary>
        /// Logs in as the admin (OBR) the browser signed in.
        /// </summary>
        public void Execute()
        {
            Global.Login(_accessToken, _refreshToken, _userName);
        }
    }
}
