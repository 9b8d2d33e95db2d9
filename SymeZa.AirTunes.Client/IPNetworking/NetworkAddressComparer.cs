using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// Simple address comparer that ensures that same family addresses are grouped together
	/// </summary>
	class NetworkAddressComparer : IComparer<IPAddress>
	{
		/// <summary>
		/// This is always InterNetwork or InterNetworkV6; the constructor falls back to
		/// InterNetwork for any other family.
		/// </summary>
		private AddressFamily mPreferredAddressFamily;

		public NetworkAddressComparer()
		{
			mPreferredAddressFamily = AddressFamily.InterNetwork;
		}

		public NetworkAddressComparer(AddressFamily preferredAddressFamily)
		{
			mPreferredAddressFamily = preferredAddressFamily;

			// sanity check, we want to sort together same families, so we only need to 
			// separate v4 and v6.

			if (mPreferredAddressFamily != AddressFamily.InterNetwork && mPreferredAddressFamily != AddressFamily.InterNetworkV6)
			{
				mPreferredAddressFamily = AddressFamily.InterNetwork;
			}
		}

		#region IComparer<IPAddress> Members

		/// <summary>
		/// Addresses of the preferred family sort first. Ties are broken by comparing the text
		/// forms, so the order within a family is stable. A null argument throws.
		/// </summary>
		public int Compare(IPAddress x, IPAddress y)
		{
			// if x is the right family and y is not, x is less
			if (x.AddressFamily == mPreferredAddressFamily && y.AddressFamily != mPreferredAddressFamily)
			{
				return -1;
			}

			// if y is the right family and x is not, x is more
			if (y.AddressFamily == mPreferredAddressFamily && x.AddressFamily != mPreferredAddressFamily)
			{
				return 1;
			}
			
			// EVERYONE ELSE IS THE SAME(at least who cares)!
			return x.ToString().CompareTo((y.ToString()));
		}

		#endregion
	}
}
