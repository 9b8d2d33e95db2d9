/*
 * Property-list array node that keeps its children in insertion order. ToString renders each child
 * on its own line, indents the whole block four spaces through Utilities.IndentAllLines, and wraps
 * it in array tags.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace SymeZa.AirTunes.Server.PList
{
	public class PLArray : PLElement, IEnumerable<PLElement>
	{
		private List<PLElement> mList;

		public PLArray()
		{
			mList = new List<PLElement>();
		}

		public void Add(PLElement element)
		{
			mList.Add(element);
		}

		public PLElement this[int key]
		{
			get { return mList[key]; }
		}

		public override string ToString()
		{
			string val = string.Empty;
			foreach (PLElement elem in mList)
			{
				val += elem.ToString();
				val += System.Environment.NewLine;
			}
			val = "<array>" + System.Environment.NewLine + Utilities.IndentAllLines(val) + "</array>";
			return val;
		}
		public string ElementName
		{
			get { return "array"; }
		}
		public string ElementString
		{
			// The content is the child elements, so there is no text value.
			get { return null; }
		}

		public void Parse(string value)
		{
			// Arrays are built with Add, not from text, so Parse always throws.
			throw new PListException("Cannot parse an array!");
		}

		#region IEnumerable<PLElement> Members

		public IEnumerator<PLElement> GetEnumerator()
		{
			foreach (PLElement elem in mList)
			{
				yield return elem;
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
