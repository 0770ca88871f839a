/*
 * Loads named tables from the knowledge.xml data set beside the executable. Every call re-reads
 * the whole file. Failures are logged and reported as false with a null table rather than thrown.
 */
using System;
using System.Data;
using System.IO;

namespace KnowledgeWin.Lib
{
    internal static class kdb
    {
        private static readonly string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "knowledge.xml");

        public static bool GetContent(out DataTable table)
        {
            return read("content", out table);
        }
        public static bool GetCode(out DataTable table)
        {
            return read("code", out table);
        }
        public static bool GetImg(int fid, out DataTable table)
        {
            if (!read("image", out table)) return false;
            // The row filter is built as text. For example, fid 3 gives "fid=3". ToTable copies
            // the matching current rows into a new table that replaces the loaded one.
            table = new DataView(table, "fid=" + fid, null, DataViewRowState.CurrentRows).ToTable();
            return true;
        }
        private static bool read(string tableName, out DataTable table)
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(dbPath);
                table = ds.Tables[tableName];
                // A file that loads but lacks the table also yields false, such as one with its
                // image table removed.
                return table != null;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                table = null;
                return false;
            }
        }
    }
}
