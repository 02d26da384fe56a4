/*
 * Exception that keeps the WebResponse alongside its message, so handlers can inspect the reply.
 */
using System;
using System.Net;

namespace CyneNex.Exceptions
{
	class UnauthorizedWebException : Exception
    {
		public UnauthorizedWebException(string message, WebResponse response) : base(message)
		{
			this.Response = response;
		}

		public WebResponse Response { get; }
	}
}
