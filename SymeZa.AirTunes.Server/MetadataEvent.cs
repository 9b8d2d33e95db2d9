/*
 * Two event argument classes carry data to event handlers: one holds a string-to-string metadata
 * dictionary, the other an Image, each kept in a field behind a read-write property.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace SymeZa.AirTunes.Server
{
	public class MetadataEventArgs : EventArgs
	{
		private Dictionary<string, string> metadata;

		public MetadataEventArgs( Dictionary<string, string> metadata )
		{
			// Only the reference is stored, so later changes to the caller's dictionary show
			// through Metadata.
			this.metadata = metadata;
		}

		public Dictionary<string, string> Metadata
		{
			get
			{
				return this.metadata;
			}
			set
			{
				this.metadata = value;
			}
		}
	}

	public class MetadataImageEventArgs : EventArgs
	{
		private Image img;

		public MetadataImageEventArgs( Image img )
		{
			this.img = img;
		}

		public Image Image
		{
			get
			{
				return this.img;
			}
			set
			{
				this.img = value;
			}
		}

	}

}
