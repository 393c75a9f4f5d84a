using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace prineTia.Framework
{
    /// <summary>
    /// The fax queue: faxes waiting for the fax proxy process. The database (DbFilenameProvider
    /// names it) is a folder with one file per row, the fax in the wire messages' serialization,
    /// named so that rows sort in the order they were saved. Each row is written whole (a temp file
    /// renamed), so the connector and the proxy process share the table without locks.
    /// </summary>
    public static class xFaxQueueTable
    {
        public static Func<string> DbFilenameProvider;

        private static string DbDir
        {
            get
            {
                string dir = DbFilenameProvider();
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Adds the fax as a row; each save stands alone, so there is no transaction_ to join (null).</summary>
        public static void Save(xwmFax fax_, object transaction_)
        {
            string row = Path.Combine(DbDir, $"{DateTime.UtcNow.Ticks:D19}-{fax_.MessageUid:N}.fax");
            File.WriteAllBytes(row + ".tmp", fax_.Serialize());
            File.Move(row + ".tmp", row);
        }

        /// <summary>Every queued fax, oldest first.</summary>
        public static List<xwmFax> Pending()
        {
            var faxes = new List<xwmFax>();
            foreach (var row in Directory.GetFiles(DbDir, "*.fax").OrderBy(f => f, StringComparer.Ordinal))
            {
                var ps = new xWireParseState();
                ps.AppendData(new PacketBuffer(File.ReadAllBytes(row), true));
                if (ps.TryParseHeader() && xWireMessageBase.Deserialize(ps) is xwmFax fax)
                    faxes.Add(fax);
            }
            return faxes;
        }

        public static void Delete(Guid messageUid_)
        {
            foreach (var row in Directory.GetFiles(DbDir, $"*-{messageUid_:N}.fax"))
                File.Delete(row);
        }
    }
}
