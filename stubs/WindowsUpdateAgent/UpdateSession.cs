// Stand-in for the Windows Update Agent COM server ("Microsoft.Update.Session" and
// "Microsoft.Update.UpdateColl"): searches and installs the updates in $HOME/stand-ins/windows-updates.tsv.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WindowsUpdateAgent
{
    [ComVisible(true)]
    [ProgId("Microsoft.Update.Session")]
    public sealed class UpdateSession
    {
        public UpdateSearcher CreateUpdateSearcher() { return new UpdateSearcher(); }
        public UpdateDownloader CreateUpdateDownloader() { return new UpdateDownloader(); }
        public UpdateInstaller CreateUpdateInstaller() { return new UpdateInstaller(); }
    }

    [ComVisible(true)]
    [ProgId("Microsoft.Update.UpdateColl")]
    public sealed class UpdateColl : IEnumerable
    {
        private readonly List<Update> items = new List<Update>();

        public int Count { get { return items.Count; } }

        public Update Item(int index) { return items[index]; }

        public int Add(object update)
        {
            Update item = update as Update;
            if (item == null)
            {
                throw new InvalidCastException("Only updates returned by a search can be added to an update collection.");
            }
            items.Add(item);
            return items.Count - 1;
        }

        public void Clear() { items.Clear(); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    [ComVisible(true)]
    public sealed class UpdateIdentity
    {
        internal UpdateIdentity(string updateId, int revisionNumber)
        {
            UpdateID = updateId;
            RevisionNumber = revisionNumber;
        }

        public string UpdateID { get; private set; }
        public int RevisionNumber { get; private set; }
    }

    [ComVisible(true)]
    public sealed class Update
    {
        internal Update(UpdateState.Row row)
        {
            Identity = new UpdateIdentity(row.UpdateId, row.Revision);
            Title = row.Title;
            Type = row.IsDriver ? 2 : 1;
            // Each search builds new Update objects with IsDownloaded false, so an update must be
            // downloaded through these same objects before it is installed. The real agent instead
            // reports IsDownloaded true for updates it already holds.
            IsInstalled = row.Installed;
        }

        public string Title { get; private set; }
        /// <summary>1 software, 2 driver.</summary>
        public int Type { get; private set; }
        public UpdateIdentity Identity { get; private set; }
        public bool EulaAccepted { get; private set; }
        public bool IsDownloaded { get; internal set; }
        public bool IsInstalled { get; internal set; }
        /// <summary>
        /// Fixed to false and read-only in this stub, whereas the real agent lets IsHidden be set
        /// to hide an update.
        /// </summary>
        public bool IsHidden { get { return false; } }

        public void AcceptEula() { EulaAccepted = true; }
    }

    [ComVisible(true)]
    public sealed class SearchResult
    {
        internal SearchResult(UpdateColl updates) { Updates = updates; }

        /// <summary>
        /// Always 2 (succeeded) in this stub, whereas the real searcher can also report a search
        /// that partly or fully failed.
        /// </summary>
        public int ResultCode { get { return 2; } }
        public UpdateColl Updates { get; private set; }
    }

    [ComVisible(true)]
    public sealed class UpdateSearcher
    {
        /// <summary>
        /// Understands terms "IsInstalled=0|1" and "IsHidden=0|1" joined by "and"; nothing in the
        /// state is hidden. Any other criteria is refused, as the real agent refuses bad criteria.
        /// </summary>
        public SearchResult Search(string criteria)
        {
            int installed = -1, hidden = -1;
            string text = (criteria ?? "").Trim();
            foreach (string term in Regex.Split(text, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                Match m = Regex.Match(term, @"^\s*(IsInstalled|IsHidden)\s*=\s*([01])\s*$", RegexOptions.IgnoreCase);
                if (!m.Success)
                {
                    throw new COMException("Search criteria is not supported: " + criteria, unchecked((int)0x80240032));
                }
                int value = m.Groups[2].Value == "1" ? 1 : 0;
                if (m.Groups[1].Value.Equals("IsInstalled", StringComparison.OrdinalIgnoreCase)) installed = value;
                else hidden = value;
            }

            UpdateColl found = new UpdateColl();
            foreach (UpdateState.Row row in UpdateState.Read())
            {
                if (installed >= 0 && row.Installed != (installed == 1)) continue;
                if (hidden == 1) continue;
                found.Add(new Update(row));
            }
            return new SearchResult(found);
        }
    }

    /// <summary>The state file: UpdateID, RevisionNumber, Title, software|driver, Installed, [HRESULT].</summary>
    internal static class UpdateState
    {
        internal sealed class Row
        {
            public string UpdateId;
            public int Revision;
            public string Title;
            public bool IsDriver;
            public bool Installed;
            public int FailureHResult;
        }

        private static readonly object Gate = new object();

        private static string Folder
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home)) throw new InvalidOperationException("HOME is not set.");
                return Path.Combine(home, "stand-ins");
            }
        }

        private static string UpdatesFile { get { return Path.Combine(Folder, "windows-updates.tsv"); } }

        public static bool ComponentStoreRepaired
        {
            get { return File.Exists(Path.Combine(Folder, "component-store-repaired")); }
        }

        public static List<Row> Read()
        {
            lock (Gate)
            {
                List<Row> rows = new List<Row>();
                if (!File.Exists(UpdatesFile)) return rows;
                foreach (string line in File.ReadAllLines(UpdatesFile))
                {
                    Row row = Parse(line);
                    if (row != null) rows.Add(row);
                }
                return rows;
            }
        }

        private static Row Parse(string line)
        {
            string[] f = line.Split('\t');
            int revision;
            if (f.Length < 5 || f[0].Trim().Length == 0 || !int.TryParse(f[1].Trim(), out revision)) return null;
            Row row = new Row();
            row.UpdateId = f[0].Trim();
            row.Revision = revision;
            row.Title = f[2];
            row.IsDriver = f[3].Trim().Equals("driver", StringComparison.OrdinalIgnoreCase);
            row.Installed = f[4].Trim() == "1";
            if (f.Length > 5 && f[5].Trim().Length > 0)
            {
                string hex = f[5].Trim();
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
                row.FailureHResult = unchecked((int)Convert.ToUInt32(hex, 16));
            }
            return row;
        }

        /// <summary>
        /// Installs one update: returns its failing HRESULT while the component store is not
        /// repaired, otherwise marks its row Installed=1 in the file and returns 0.
        /// </summary>
        public static int Install(string updateId, int revision)
        {
            lock (Gate)
            {
                string[] lines = File.Exists(UpdatesFile) ? File.ReadAllLines(UpdatesFile) : new string[0];
                for (int i = 0; i < lines.Length; i++)
                {
                    Row row = Parse(lines[i]);
                    if (row == null || row.Revision != revision
                        || !row.UpdateId.Equals(updateId, StringComparison.OrdinalIgnoreCase)) continue;
                    if (row.FailureHResult != 0 && !ComponentStoreRepaired) return row.FailureHResult;
                    string[] f = lines[i].Split('\t');
                    f[4] = "1";
                    lines[i] = string.Join("\t", f);
                    File.WriteAllLines(UpdatesFile, lines);
                    return 0;
                }
                // The update is no longer in the state: nothing applicable to install.
                return unchecked((int)0x80240017);
            }
        }
    }
}
