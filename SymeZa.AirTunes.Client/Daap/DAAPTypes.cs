/*
 * Maps DAAP/DMAP content codes between three forms: a four-character tag packed into a uint, a
 * dotted name, and a word naming the value's type. One static table of entries is built once, and
 * IntFromChars computes each entry's code from its four characters. The lookup methods scan that
 * table linearly, by name or by code, and return the first hit. A failed lookup returns an empty
 * string or zero rather than throwing, so callers such as MetadataSerializer must check the result
 * themselves. There is no instance state, and nothing here writes to the table once it has been
 * built.
 */
using System;

namespace SymeZa.AirTunes.Client.Daap
{
    /// <summary>
    /// All members are static, so the class is used without creating an instance; its public
    /// surface is the packing helper plus three lookups that translate between names, codes and
    /// type words.
    /// </summary>
    class DAAPTypes
    {
        /// <summary>
        /// One row of the lookup table, tying a packed code to its value type and dotted name;
        /// nothing shown writes these fields except the constructor.
        /// </summary>
        private class NameMapEntry
        {
            /// <summary>
            /// Holds four ASCII characters packed by IntFromChars with the first character in the
            /// high byte, so it reads like the tag written out.
            /// </summary>
            public uint ID;
            /// <summary>
            /// Type word for the value; the table uses int, list, string, byte, long, version,
            /// short and date, and MetadataSerializer encodes only entries whose word is string.
            /// </summary>
            public string Type;
            /// <summary>
            /// Dotted name that EntryForName compares exactly, so spelling and case must match what
            /// callers pass in.
            /// </summary>
            public string Name;
            public NameMapEntry(uint id, string type, string name)
            {
                this.ID = id;
                this.Type = type;
                this.Name = name;
            }
        }

        /// <summary>
        /// Built by the static initializer before any lookup runs, with every code computed by
        /// IntFromChars. Order matters because both scans return the first match, so when a name or
        /// code appears twice, as mdcl does, the earlier row is the one found. Names that differ
        /// only by prefix are separate rows with separate codes, e.g. unknown.serverrevision under
        /// musr and dmap.serverrevision under msur.
        /// </summary>
        private static NameMapEntry[] gNameMap = new NameMapEntry[] {
            new NameMapEntry(IntFromChars(new char[] {'m','c','t','c'}),
                "int",
                "unknown.playlistcount"),
            new NameMapEntry(IntFromChars(new char[] {'m','u','s','r'}),
                "int",
                "unknown.serverrevision"),
            new NameMapEntry(IntFromChars(new char[] {'m','d','c','l'}),
                "list",
                "dmap.dictionary"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','t','t'}),
                "int",
                "dmap.status"),
            new NameMapEntry(IntFromChars(new char[] {'m','i','i','d'}),
                "int",
                "dmap.itemid"),
            new NameMapEntry(IntFromChars(new char[] {'m','i','n','m'}),
                "string",
                "dmap.itemname"),
            new NameMapEntry(IntFromChars(new char[] {'m','i','k','d'}),
                "byte",
                "dmap.itemkind"),
            new NameMapEntry(IntFromChars(new char[] {'m','p','e','r'}),
                "long",
                "dmap.persistentid"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','o','n'}),
                "list",
                "dmap.container"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','t','i'}),
                "int",
                "dmap.containeritemid"),
            new NameMapEntry(IntFromChars(new char[] {'m','p','c','o'}),
                "int",
                "dmap.parentcontainerid"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','t','s'}),
                "string",
                "dmap.statusstring"),
            new NameMapEntry(IntFromChars(new char[] {'m','i','m','c'}),
                "int",
                "dmap.itemcount"),
            new NameMapEntry(IntFromChars(new char[] {'m','r','c','o'}),
                "int",
                "dmap.returnedcount"),
            new NameMapEntry(IntFromChars(new char[] {'m','t','c','o'}),
                "int",
                "dmap.specifiedtotalcount"),
            new NameMapEntry(IntFromChars(new char[] {'m','l','c','l'}),
                "list",
                "dmap.listing"),
            new NameMapEntry(IntFromChars(new char[] {'m','l','i','t'}),
                "list",
                "dmap.listingitem"),
            new NameMapEntry(IntFromChars(new char[] {'m','b','c','l'}),
                "list",
                "dmap.bag"),
            new NameMapEntry(IntFromChars(new char[] {'m','d','c','l'}),
                "list",
                "dmap.dictionary"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','r','v'}),
                "list",
                "dmap.serverinforesponse"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','a','u'}),
                "int",
                "dmap.authenticationmethod"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','l','r'}),
                "byte",
                "dmap.loginrequired"),
            new NameMapEntry(IntFromChars(new char[] {'m','p','r','o'}),
                "version",
                "dmap.protocolversion"),
            new NameMapEntry(IntFromChars(new char[] {'a','p','r','o'}),
                "version",
                "daap.protocolversion"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','a','l'}),
                "byte",
                "dmap.supportsuatologout"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','u','p'}),
                "byte",
                "dmap.supportsupdate"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','p','i'}),
                "byte",
                "dmap.supportspersistentids"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','e','x'}),
                "byte",
                "dmap.supportsextensions"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','b','r'}),
                "byte",
                "dmap.supportsbrowse"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','q','y'}),
                "byte",
                "dmap.supportsquery"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','i','x'}),
                "byte",
                "dmap.supportsindex"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','r','s'}),
                "byte",
                "dmap.supportsresolve"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','t','m'}),
                "int",
                "dmap.timeoutinterval"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','d','c'}),
                "int",
                "dmap.databasescount"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','c','r'}),
                "list",
                "dmap.contentcodesresponse"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','n','m'}),
                "int",
                "dmap.contentcodesnumber"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','n','a'}),
                "string",
                "dmap.contentcodesname"),
            new NameMapEntry(IntFromChars(new char[] {'m','c','t','y'}),
                "short",
                "dmap.contentcodestype"),
            new NameMapEntry(IntFromChars(new char[] {'m','l','o','g'}),
                "list",
                "dmap.loginresponse"),
            new NameMapEntry(IntFromChars(new char[] {'m','l','i','d'}),
                "int",
                "dmap.sessionid"),
            new NameMapEntry(IntFromChars(new char[] {'m','u','p','d'}),
                "list",
                "dmap.updateresponse"),
            new NameMapEntry(IntFromChars(new char[] {'m','s','u','r'}),
                "int",
                "dmap.serverrevision"),
            new NameMapEntry(IntFromChars(new char[] {'m','u','t','y'}),
                "byte",
                "dmap.updatetype"),
            new NameMapEntry(IntFromChars(new char[] {'m','u','d','l'}),
                "list",
                "dmap.deletedidlisting"),
            new NameMapEntry(IntFromChars(new char[] {'a','v','d','b'}),
                "list",
                "daap.serverdatabases"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','r','o'}),
                "list",
                "daap.databasebrowse"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','a','l'}),
                "list",
                "daap.browsealbumlistung"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','a','r'}),
                "list",
                "daap.browseartistlisting"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','c','p'}),
                "list",
                "daap.browsecomposerlisting"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','g','n'}),
                "list",
                "daap.browsegenrelisting"),
            new NameMapEntry(IntFromChars(new char[] {'a','d','b','s'}),
                "list",
                "daap.databasesongs"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','a','l'}),
                "string",
                "daap.songalbum"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','a','r'}),
                "string",
                "daap.songartist"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','b','t'}),
                "short",
                "daap.songsbeatsperminute"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','b','r'}),
                "short",
                "daap.songbitrate"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','c','m'}),
                "string",
                "daap.songcomment"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','c','o'}),
                "byte",
                "daap.songcompilation"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','a'}),
                "date",
                "daap.songdateadded"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','m'}),
                "date",
                "daap.songdatemodified"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','c'}),
                "short",
                "daap.songdisccount"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','n'}),
                "short",
                "daap.songdiscnumber"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','b'}),
                "byte",
                "daap.songdisabled"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','e','q'}),
                "string",
                "daap.songeqpreset"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','f','m'}),
                "string",
                "daap.songformat"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','g','n'}),
                "string",
                "daap.songgenre"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','t'}),
                "string",
                "daap.songdescription"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','r','v'}),
                "byte",
                "daap.songrelativevolume"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','s','r'}),
                "int",
                "daap.songsamplerate"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','s','z'}),
                "int",
                "daap.songsize"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','s','t'}),
                "int",
                "daap.songstarttime"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','s','p'}),
                "int",
                "daap.songstoptime"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','t','m'}),
                "int",
                "daap.songtime"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','t','c'}),
                "short",
                "daap.songtrackcount"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','t','n'}),
                "short",
                "daap.songtracknumber"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','u','r'}),
                "byte",
                "daap.songuserrating"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','y','r'}),
                "short",
                "daap.songyear"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','d','k'}),
                "byte",
                "daap.songdatakind"),
            new NameMapEntry(IntFromChars(new char[] {'a','s','u','l'}),
                "string",
                "daap.songdataurl"),
            new NameMapEntry(IntFromChars(new char[] {'a','p','l','y'}),
                "list",
                "daap.databaseplaylists"),
            new NameMapEntry(IntFromChars(new char[] {'a','b','p','l'}),
                "byte",
                "daap.baseplaylist"),
            new NameMapEntry(IntFromChars(new char[] {'a','p','s','o'}),
                "list",
                "daap.playlistsongs"),
            new NameMapEntry(IntFromChars(new char[] {'p','r','s','v'}),
                "list",
                "daap.resolve"),
            new NameMapEntry(IntFromChars(new char[] {'a','r','i','f'}),
                "list",
                "daap.resolveinfo"),
            new NameMapEntry(IntFromChars(new char[] {'a','e','N','V'}),
                "int",
                "com.apple.itunes.norm-volume"),
            new NameMapEntry(IntFromChars(new char[] {'a','e','S','P'}),
                "byte",
                "com.apple.itunes.smart-playlist"),
        };

        /// <summary>
        /// Packs exactly four characters into one uint, shifting the first into the top byte and
        /// the last into the bottom byte. Example: m, i, n, m are 0x6D, 0x69, 0x6E, 0x6D, giving
        /// 0x6D696E6D. The table initializer relies on this for every entry, and because the method
        /// is public, a code can also be built directly from characters without a name lookup.
        /// </summary>
        public static uint IntFromChars(char[] chars)
        {
            // Any other length, including an empty array, yields 0 rather than an exception; a
            // null array still throws when Length is read.
            if (chars.Length != 4)
            {
                // This 0 is the same value IDForName returns for an unknown name, so a caller
                // cannot tell a bad tag length from a missing name.
                return 0;
            }

            // Each char is cast to uint and shifted into its own byte slot, and the ORs join the
            // four slots. Every character in the table is ASCII, so each fits in its eight bits
            // and the slots do not overlap.
            return (((((uint)chars[0]) << 24) |
                (((uint)chars[1]) << 16)) |
                (((uint)chars[2]) << 8)) | ((uint)chars[3]);
        }

        /// <summary>
        /// Walks the table in declaration order and returns the first entry whose Name equals the
        /// argument. String == in C# is ordinal and case-sensitive, so a name differing only in
        /// case does not match, and a null name matches nothing and gives null. The cost grows
        /// linearly with the table, which has a fixed size.
        /// </summary>
        static private NameMapEntry EntryForName(string name)
        {
            foreach (NameMapEntry entry in gNameMap)
            {
                if (entry.Name == name)
                {
                    return entry;
                }
            }
            // Null signals no match; the public wrappers below turn it into an empty string or 0
            // so that callers never receive the private entry type.
            return null;
        }

        /// <summary>
        /// Same scan as EntryForName but keyed on the packed code. For the duplicated mdcl code
        /// both rows carry the same type and name, so which one is found does not change any
        /// result.
        /// </summary>
        static private NameMapEntry EntryForID(uint id)
        {
            foreach (NameMapEntry entry in gNameMap)
            {
                if (entry.ID == id)
                {
                    return entry;
                }
            }
            // Unknown codes, including 0, give null here and an empty name from NameForID.
            return null;
        }

        /// <summary>
        /// Looks up the type word for a dotted name, e.g. daap.songartist gives string and
        /// dmap.itemid gives int.
        /// </summary>
        static public string DataTypeForName(string name)
        {
            NameMapEntry entry = EntryForName(name);
            if (entry == null)
            {
                // An unknown name gets an empty result, which equals none of the table's type
                // words, so a check such as MetadataSerializer's string test rejects it.
                return "";
            }
            
            return entry.Type;
        }

        /// <summary>
        /// Looks up the packed code for a dotted name, e.g. dmap.itemname gives 0x6D696E6D,
        /// computed by IntFromChars when the table was built.
        /// </summary>
        static public uint IDForName(string name)
        {
            NameMapEntry entry = EntryForName(name);
            if (entry == null)
            {
                // 0 for an unknown name; no table entry has code 0, because each is packed from
                // four nonzero ASCII characters.
                return 0;
            }
            return entry.ID;
        }

        /// <summary>
        /// Reverse of IDForName: a code packed from a, s, a, r, for example, gives daap.songartist.
        /// Because the scan stops at the first hit, a code listed twice yields the name from its
        /// earlier row.
        /// </summary>
        static public string NameForID(uint id)
        {
            NameMapEntry entry = EntryForID(id);
            if (entry == null)
            {
                // Empty string for a code that is not in the table, in place of a null that
                // callers would have to guard against.
                return "";
            }
            return entry.Name;
        }
    }
}
