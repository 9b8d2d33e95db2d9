/*
 * Encodes a string as its UTF-8 bytes followed by one zero byte.
 */
using System;

namespace SymeZa.AirTunes.Client.Daap
{
    class DaapStringBlock : DaapBlock
    {
        private String mString;

		public DaapStringBlock(UInt32 tag, String value)
			: base(tag)
        {
            mString = value;
        }

		protected override Byte[] InternalData
		{
			get
			{
                // The extra byte stays zero, so "ab" yields 3 bytes: 'a', 'b', 0.
                Int32 length = System.Text.Encoding.UTF8.GetByteCount(mString) + 1;
				Byte[] data = new Byte[length];
                System.Text.Encoding.UTF8.GetBytes(mString, 0, mString.Length, data, 0);
                return data;
			}
		}
    }
}
