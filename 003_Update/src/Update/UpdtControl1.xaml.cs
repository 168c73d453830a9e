/*
 * Compares the main window's server and local repository line lists and shows the outcome in
 * lblText2. Lines containing "|" are treated as update entries, and those present on the server
 * but absent locally are returned. When such entries exist, "Version:" lines are compared by their
 * text after the last colon, and each side's differing lines are listed. Init must be called
 * first, since every path reads _mw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace Update
{
    /// <summary>
    /// Interaction logic for UpdtControl1.xaml
    /// </summary>
    public partial class UpdtControl1 : UserControl
    {
        private MainWindow _mw;

        /// <summary>
        /// Public and never cleared here, so repeated calls append to the text of earlier ones.
        /// </summary>
        public StringBuilder Messages;

        public UpdtControl1()
        {
            InitializeComponent();
            Messages = new StringBuilder();

        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
        }

        /// <summary>
        /// The caller's list is replaced by a new empty list. The return value is null when the
        /// server list is missing.
        /// </summary>
        public IEnumerable<string> GetServerVersionUpdates(ref List<string> updateSQLList)
        {
            IEnumerable<string> srvSQLLines = null;
            updateSQLList = new List<string>();
            if (_mw.ServerRepoList == null)
                Messages.AppendLine("Remote server is not available.");
            else
            {
                // A lazy query, re-evaluated on each enumeration against the current lists; e.g.
                // server lines "A|1" and "B|2" with local "A|1" yield only "B|2".
                srvSQLLines = _mw.ServerRepoList.Where(p => p.Contains("|")).Where(t => !_mw.LocalRepoList.Where(l => l.Contains("|")).Contains(t));
                if (srvSQLLines.Any())
                {
                    var verServLines = _mw.ServerRepoList.Where(line => line.Contains("Version:"));
                    var verLocalLines = _mw.LocalRepoList.Where(l => l.Contains("Version:"));

                    // Compares only the text after the last colon; e.g. server "Version:2.1"
                    // against local "Version:2.0" lists 2.1 under server versions and 2.0 under
                    // current versions.
                    var verSrv = verServLines.Where(t => !verLocalLines.Select(v => v.Substring(v.LastIndexOf(':') + 1)).Contains(t.Substring(t.LastIndexOf(':') + 1)));
                    var verLocal = verLocalLines.Where(t => !verServLines.Select(v => v.Substring(v.LastIndexOf(':') + 1)).Contains(t.Substring(t.LastIndexOf(':') + 1)));

                    if (verLocal.Any())
                    {
                        Messages.AppendLine("Current versions:");
                        foreach (var info in verLocal)
                        {
                            Messages.AppendLine(info);
                        }
                    }

                    if (verSrv.Any())
                    {
                        Messages.AppendLine();
                        Messages.AppendLine("Server versions:");
                        foreach (var info in verSrv)
                        {
                            Messages.AppendLine(info);
                        }
                    }
                }
                else
                {
                    lblText2.Content = string.Empty;
                    // Matches "VERSION" anywhere in the line, ignoring case, which is broader than
                    // the "Version:" filter above.
                    var curVerLines = _mw.LocalRepoList.Where(t => t.ToUpper().Contains("VERSION"));
                    if (curVerLines.Any())
                    {
                        Messages.AppendLine("Current versions:");
                        foreach (var info in curVerLines)
                        {
                            Messages.AppendLine(info);
                        }
                    }
                    Messages.AppendLine();
                    Messages.AppendLine("No Server Updates.");
                }
            }

            // Replaces the label with the whole accumulated builder text, including output from
            // earlier calls.
            lblText2.Content = Messages.ToString();

            return srvSQLLines;
        }
    }
}
