/*
 * I18N formats message strings with string.Format, and SupportLog keeps a bounded in-memory list
 * of timestamped log lines while echoing each message to the console. The line list is shared by
 * all callers, and every access locks on it, so logging, reading and clearing can happen from
 * different threads.
 */
using System;
using System.Collections.Generic;

namespace QuadeVan.Helpers
{
    public class I18N
    {
        private static Dictionary<string, string> map = new Dictionary<string, string>();

        public static void load_PO_file(string fpath)
        {
            map.Clear();
        }

        public static string _T(string msgid, params object[] args)
        {
            // Formats msgid directly with args; placeholders that do not match args raise
            // FormatException.
            return string.Format(msgid, args);
        }
    }

    public class SupportLog
    {
        /// <summary>
        /// Used only as the StringBuilder starting capacity in log(Exception); the stored-line cap
        /// is the 1024 in log.
        /// </summary>
        private const int MAX_LINES = 2048;

        private static LinkedList<string> lines = new LinkedList<string>();

        public static void log(string msg, bool printToConsole=true)
        {
            DateTime dt = DateTime.Now;
            String s = dt.ToString() + ": " + msg;
            if ( printToConsole )
                Console.WriteLine(msg);
            lock ( lines )
            {
                lines.AddLast(s);
                // Once more than 1024 lines are held, the oldest is dropped, so the newest 1024
                // are kept.
                if ( lines.Count > 1024 )
                    lines.RemoveFirst();
            }
        }

        public static void log(Exception ex)
        {
            String[] parts = ex.ToString().Split('\n');
            string pfx = " in ";
            System.Text.StringBuilder out_msg = new System.Text.StringBuilder(MAX_LINES);
            out_msg.Append(parts[0]);
            for ( int i=1; i<parts.Length; i++ )
            {
                string elt = parts[i].Trim();

                int k = elt.IndexOf(pfx);
                int l = elt.LastIndexOf("line ");
                if ( k > 0 && l > k )
                    elt = elt.Substring(0, k) + " " + elt.Substring(l);

                // only include a little of the path of the source file line number is from
                out_msg.Append("\r\n\t");
                out_msg.Append(elt);
            }
            log(out_msg.ToString());
        }

        public static void getLines(System.Text.StringBuilder sb)
        {
            // Every stored line is appended with CRLF while the lock is held, so logging threads
            // cannot change the list during the copy.
            lock ( lines )
            {
                foreach ( string s in lines )
                {
                    sb.Append(s);
                    sb.Append("\r\n");
                }
            }
        }

        public static void clear()
        {
            lock ( lines )
            {
                lines.Clear();
            }
        }
    }
}
