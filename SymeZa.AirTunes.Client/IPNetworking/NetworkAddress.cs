/*
 * Holds one process-wide preferred address family, IPv4 unless it is set, and orders a resolved
 * host's addresses by it.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	static class NetworkAddress
	{
		private static AddressFamily mPreferredAddressFamily = AddressFamily.InterNetwork;

		public static AddressFamily PreferredAddressFamily
		{
			get { return mPreferredAddressFamily; }
			set { mPreferredAddressFamily = value; }
		}

		/// <summary>
		/// The host's addresses, those of the preferred family first.
		/// </summary>
		public static IPAddress[] SortedAddressFromHostEntry(IPHostEntry hostEntry)
		{
			// Sorting a copy leaves the host entry's own AddressList in its original order.
			IPAddress[] addresses = (IPAddress[])hostEntry.AddressList.Clone();
			Array.Sort(addresses, new NetworkAddressComparer(mPreferredAddressFamily));
			return addresses;
		}
	}
}
