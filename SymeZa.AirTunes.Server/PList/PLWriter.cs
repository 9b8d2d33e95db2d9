/*
 * Serializes a PLElement tree to indented UTF-8 XML with the plist doctype and a version 1.0 root.
 * WriteElement recurses: each dictionary entry becomes a key element followed by its value, array
 * children are written in order, and any other element writes its ElementString as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace SymeZa.AirTunes.Server.PList
{
	/// <summary>
	/// Writes a value as an XML property list.
	/// </summary>
	public class PLWriter
	{
		public byte[] Write(PLElement root)
		{
			MemoryStream data = new MemoryStream();
			// UTF8Encoding(false) leaves out the byte-order mark.
			XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
			using (XmlWriter writer = XmlWriter.Create(data, settings))
			{
				writer.WriteStartDocument();
				writer.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN", "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
				writer.WriteStartElement("plist");
				writer.WriteAttributeString("version", "1.0");
				WriteElement(writer, root);
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
			// Runs after the using block, so the writer has flushed everything into the stream.
			return data.ToArray();
		}

		private void WriteElement(XmlWriter writer, PLElement element)
		{
			writer.WriteStartElement(element.ElementName);
			if (element is PLDictionary)
			{
				foreach (KeyValuePair<string, PLElement> kvp in (PLDictionary)element)
				{
					writer.WriteElementString("key", kvp.Key);
					WriteElement(writer, kvp.Value);
				}
			}
			else if (element is PLArray)
			{
				foreach (PLElement child in (PLArray)element)
				{
					WriteElement(writer, child);
				}
			}
			else if (element.ElementString != null)
			{
				writer.WriteString(element.ElementString);
			}
			// A leaf with a null ElementString ends up as an empty element, such as <true/>.
			writer.WriteEndElement();
		}
	}
}
