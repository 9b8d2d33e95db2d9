/*
 * Counts events per speaker. A speaker registers the keys it owns, such as addresses or
 * connections. An event posted against a key is charged to that key's current owner, and counts
 * are read back by speaker, event and category. Both dictionaries are guarded by a lock on the
 * manager. Each count key joins the speaker's identity hash with "event/category", so a speaker's
 * counts can be dropped by their prefix.
 */
using System;
using System.Collections.Generic;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client.Stats
{
	public enum StatisticsEvent
	{
		PacketReceived
	}

	/// <summary>
	/// Counts events per speaker and category. Events are posted with a key, an address or a
	/// connection, that a speaker has registered as its own.
	/// </summary>
	public sealed class StatisticsManager
	{
		private static StatisticsManager mSharedManager = new StatisticsManager();

		private Dictionary<object, Speaker> mOwners = new Dictionary<object, Speaker>();
		private Dictionary<string, int> mCounts = new Dictionary<string, int>();

		public static StatisticsManager SharedManager()
		{
			return mSharedManager;
		}

		public void RegisterObject(object key, Speaker speaker)
		{
			if (key == null)
				return;
			lock (this)
			{
				mOwners[key] = speaker;
			}
		}

		public void DeregisterObject(object key, Speaker speaker)
		{
			if (key == null)
				return;
			lock (this)
			{
				Speaker owner;
				// Removes the key only while it still belongs to this speaker, so a key that was
				// since registered to another speaker is not taken from it.
				if (mOwners.TryGetValue(key, out owner) && owner == speaker)
				{
					mOwners.Remove(key);
				}
			}
		}

		/// <summary>
		/// Forgets the speaker's counts, as a new connection starts.
		/// </summary>
		public void ResetSpeaker(Speaker speaker)
		{
			lock (this)
			{
				// An empty name gives "hash:", which every count key of this speaker starts with;
				// the colon stops a hash of 12 from matching keys of a hash of 123.
				string prefix = CountKey(speaker, "");
				// Iterates over a copy of the keys, because removing entries from the dictionary
				// while enumerating it would throw.
				foreach (string key in new List<string>(mCounts.Keys))
				{
					if (key.StartsWith(prefix, StringComparison.Ordinal))
					{
						mCounts.Remove(key);
					}
				}
			}
		}

		public void PostEvent(StatisticsEvent statisticsEvent, string category, object key)
		{
			lock (this)
			{
				Speaker speaker;
				// Events for a null key or a key no speaker registered are dropped without a
				// count.
				if (key != null && mOwners.TryGetValue(key, out speaker))
				{
					string countKey = CountKey(speaker, statisticsEvent + "/" + category);
					int count;
					// A missing key leaves count at 0, so the first event stores 1.
					mCounts.TryGetValue(countKey, out count);
					mCounts[countKey] = count + 1;
				}
			}
		}

		public int EventCount(Speaker speaker, StatisticsEvent statisticsEvent, string category)
		{
			lock (this)
			{
				int count;
				mCounts.TryGetValue(CountKey(speaker, statisticsEvent + "/" + category), out count);
				return count;
			}
		}

		private static string CountKey(Speaker speaker, string name)
		{
			// Uses the identity hash rather than Speaker's own GetHashCode; for hash 42, event
			// PacketReceived and category "audio" the key is "42:PacketReceived/audio".
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(speaker) + ":" + name;
		}
	}
}
