/*
 * Property-list dict node keyed by string. Keys are held in a SortedDictionary, so enumeration and
 * ToString emit them in sorted order rather than insertion order. ToString writes a key tag
 * followed by the value's own rendering for each entry, then indents the block and wraps it in
 * dict tags.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLDictionary : PLElement, IEnumerable<KeyValuePair<string, PLElement>>
	{
		private SortedDictionary<string, PLElement> mDictionary;

		public PLDictionary()
		{
			mDictionary = new SortedDictionary<string, PLElement>();
		}

		public void Add(string key, PLElement element)
		{
			// Adding an existing key throws ArgumentException.
			mDictionary.Add(key, element);
		}

		public PLElement this[string key]
		{
			// Throws KeyNotFoundException for a missing key, so callers check ContainsKey first.
			get { return mDictionary[key]; }
		}

		public bool ContainsKey(string key)
		{
			return mDictionary.ContainsKey(key);
		}

		public override string ToString()
		{
			string val = string.Empty;
			foreach (KeyValuePair<string, PLElement> kvp in mDictionary)
			{
				val += "<key>" + kvp.Key + "</key>";
				val += System.Environment.NewLine;
				val += kvp.Value.ToString();
				val += System.Environment.NewLine;
			}
			val = "<dict>" + System.Environment.NewLine + Utilities.IndentAllLines(val) + "</dict>";
			return val;
		}
		public string ElementName
		{
			get { return "dict"; }
		}
		public string ElementString
		{
			get { return null; }
		}

		public void Parse(string value)
		{
			// A dict is built with Add, so Parse always throws.
			throw new PListException("Cannot parse a dictionary!");
		}

		#region IEnumerable<KeyValuePair<string,PLElement>> Members

		public IEnumerator<KeyValuePair<string, PLElement>> GetEnumerator()
		{
			foreach (KeyValuePair<string, PLElement> kvp in mDictionary)
			{
				yield return kvp;
			}
		}
		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
		}
		#endregion
	}
}
