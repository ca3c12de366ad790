using System;
using System.Net;

namespace ValsaLor
{
    /// <summary>
    /// A WebClient whose requests time out after the given number of milliseconds.
    /// </summary>
    internal sealed class TimeoutWebClient : WebClient
    {
        private readonly int timeout;

        public TimeoutWebClient(int milliseconds)
        {
            timeout = milliseconds;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeout;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.ReadWriteTimeout = timeout;
            return request;
        }
    }
}
