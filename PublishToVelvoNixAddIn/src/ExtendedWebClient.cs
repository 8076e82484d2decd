/*
 * WebClient whose requests get a settable Timeout, in milliseconds, applied in GetWebRequest; it
 * defaults to 100000, which is 100 seconds.
 */
using System;
using System.Net;
using System.Net.Cache;
using RestSharp;

namespace PublishToVelvoNixAddIn
{
	public class ExtendedWebClient : WebClient
	{
		public int Timeout { get; set; }
		protected override WebRequest GetWebRequest(Uri address)
		{
			var r = base.GetWebRequest(address);
			if (r != null)
				r.Timeout = this.Timeout;
			return r;
		}
		public ExtendedWebClient()
			: base()
		{
			this.Timeout = 100000;
		}
	}
}
