/*
 * A WebClient that gives each request the shared proxy, user-agent and header setup from Utils,
 * plus an optional per-request timeout in milliseconds.
 */
using System;
using System.Net;

namespace UpdateProgress
{
	public class BoxWebClient : WebClient
	{
        // time in milliseconds
        private int _downloadTimeout;

        public BoxWebClient(int downloadTimeout = 0)
        {
            _downloadTimeout = downloadTimeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest requestWeb = base.GetWebRequest(address);
            Utils.SetupWebRequestSettings(requestWeb);
            // Zero or a negative value keeps the request's default timeout.
            if (_downloadTimeout > 0)
            {
                requestWeb.Timeout = _downloadTimeout;
            }
            return (requestWeb);

        }
	}
}
