/*
 * Exception with no extra data, thrown when an update check finds the machine offline.
 */
using System;

namespace Sollaza
{
	public class NoInternetConnectionException : Exception
	{
		public NoInternetConnectionException()
		{
		}
	}
}
