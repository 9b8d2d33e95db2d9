/*
 * Nests child blocks: its payload is each child's full Data, headers included, joined in list
 * order.
 */
using System;
using System.Collections.Generic;

namespace SymeZa.AirTunes.Client.Daap
{
	class DaapContainerBlock : DaapBlock
    {
        private DaapBlock[] mContents;

		public DaapContainerBlock(UInt32 tag, List<DaapBlock> contents)
			: base(tag)
        {
        	// ToArray copies the list, so adding to or removing from the caller's list afterwards
        	// does not change this block.
        	mContents = contents.ToArray();
        }

        private Int32 GetLength()
        {
			Int32 length = 0;
            foreach (DaapBlock block in mContents)
            {
                length += block.Data.Length;
            }
            return length;
        }

        protected override Byte[] InternalData
        {
            get
            {
                // GetLength sizes the buffer by serializing every child once, and the loop below
                // serializes each child again to copy it; nested containers repeat this at every
                // level.
                Int32 totalLength = this.GetLength();
                Byte[] data = new Byte[totalLength];

				Int32 index = 0;
                Byte[] tempData;
				foreach (DaapBlock block in mContents)
				{
					tempData = block.Data;
					Array.Copy(tempData, 0, data, index, tempData.Length);
					index += tempData.Length;
				}
                return data;
            }
        }
    }
}
