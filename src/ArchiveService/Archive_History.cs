/*
 * A record built only from one-letter auto-properties: a string, two ints, two longs, a short, an
 * untyped object and a list of nested entries.
 */
using System.Collections.Generic;

namespace ClientService.ArchiveService
{
    public class Archive_History
    {
        public string D { get; set; }

        public int I { get; set; }

        public int C { get; set; }

        public long X { get; set; }

        public long R { get; set; }

        public short T { get; set; }

        public object O { get; set; }

        public List<Archive_History_File> F { get; set; }
        /// <summary>
        /// Element type of the F list, holding a string P and an int C.
        /// </summary>
        public class Archive_History_File
        {
            public string P { get; set; }

            public int C { get; set; }
        }
    }
}
