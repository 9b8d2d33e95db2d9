/*
 * Encodes a metadata dictionary as one DAAP listing-item container holding a string block for each
 * key typed as string; other keys are logged and dropped.
 */
using SymeZa.AirTunes.Client.Daap;
using System.Collections.Generic;

namespace SymeZa.AirTunes.Client.Rtsp
{
    class MetadataSerializer
    {
        public const string ArtistKey = "daap.songartist";
        public const string TitleKey = "dmap.itemname";
        public const string AlbumKey = "daap.songalbum";

        private MetadataSerializer()
        {

        }

        public static byte[] DataForMetadata(Dictionary<string,string> md) 
        {
            List<DaapBlock> subBlocks = new List<DaapBlock>();
            foreach (KeyValuePair<string, string> kvp in md)
            {
                string type = DAAPTypes.DataTypeForName(kvp.Key);
                // Unknown names yield an empty type and also fail this test, so they are logged
                // and skipped.
                if (type != "string")
                {
                    Logger.Write("Unknown type {0} for key {1} when encoding metadata", type, kvp.Key);
                    continue;
                }
                uint id = DAAPTypes.IDForName(kvp.Key);
                subBlocks.Add(new DaapStringBlock(id, kvp.Value));
            }

            // Children follow dictionary enumeration order; an empty dictionary still yields a
            // container with no children.
            DaapBlock rootMeta = new DaapContainerBlock(DAAPTypes.IDForName("dmap.listingitem"), subBlocks);

            return rootMeta.Data;
        }
    }
}
