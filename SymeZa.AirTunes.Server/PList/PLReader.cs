/*
 * Parses bytes as XML with DTDs ignored and no resolver, then requires a plist root whose first
 * child is an element. That value is built recursively: dict and array walk their element
 * children, true and false become booleans, and each leaf is created empty and filled by Parse
 * from the element's text. XML errors and leaf FormatExceptions are rethrown as PListException.
 */
using System;
using System.Xml;

namespace SymeZa.AirTunes.Server.PList
{
	/// <summary>
	/// Reads an XML property list and returns its root value.
	/// </summary>
	public class PLReader
	{
		public PLElement Read(byte[] data)
		{
			XmlDocument document = new XmlDocument();
			// Without a resolver no external entity or DTD is fetched while loading.
			document.XmlResolver = null;
			try
			{
				using (XmlReader reader = XmlReader.Create(new System.IO.MemoryStream(data),
					new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
				{
					document.Load(reader);
				}
			}
			catch (XmlException e)
			{
				throw new PListException("Not a property list: " + e.Message, e);
			}

			XmlElement plist = document.DocumentElement;
			// A comment or other non-element node ahead of the value makes this check fail.
			if (plist == null || plist.Name != "plist" || !(plist.FirstChild is XmlElement))
			{
				throw new PListException("Not a property list");
			}
			return ReadElement((XmlElement)plist.FirstChild);
		}

		private PLElement ReadElement(XmlElement element)
		{
			switch (element.Name)
			{
				case "dict":
					PLDictionary dict = new PLDictionary();
					// Null means a key element is expected next; a trailing key with no value
					// after it is dropped when the loop ends.
					string key = null;
					foreach (XmlNode child in element.ChildNodes)
					{
						if (!(child is XmlElement))
							continue;
						if (key == null)
						{
							if (child.Name != "key")
								throw new PListException("Dictionary value without a key");
							key = child.InnerText;
						}
						else
						{
							dict.Add(key, ReadElement((XmlElement)child));
							key = null;
						}
					}
					return dict;
				case "array":
					PLArray array = new PLArray();
					foreach (XmlNode child in element.ChildNodes)
					{
						if (child is XmlElement)
							array.Add(ReadElement((XmlElement)child));
					}
					return array;
				case "true":
					return new PLBoolean(true);
				case "false":
					return new PLBoolean(false);
			}

			// Leaf types start empty and are filled by Parse below; any other element name throws.
			PLElement leaf;
			switch (element.Name)
			{
				case "string":
					leaf = new PLString();
					break;
				case "integer":
					leaf = new PLNumber(PLNumber.PLNumberType.PLNumberIntegerType);
					break;
				case "real":
					leaf = new PLNumber(PLNumber.PLNumberType.PLNumberRealType);
					break;
				case "data":
					leaf = new PLData();
					break;
				case "date":
					leaf = new PLDate();
					break;
				default:
					throw new PListException("Unknown property list element " + element.Name);
			}

			try
			{
				leaf.Parse(element.InnerText);
			}
			catch (FormatException e)
			{
				throw new PListException("Bad " + element.Name + " value", e);
			}
			return leaf;
		}
	}
}
