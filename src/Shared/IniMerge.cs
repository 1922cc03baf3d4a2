namespace Alrolio.NetworkMonitor.Shared;

/// <summary>
/// Pure text merges over the INI configs (~/.alrolio/config and the machine config).
///
/// Both merges change only the lines they own: every other line — other tools'
/// tables, comments, blank lines, line endings — comes back byte for byte, because
/// several writers (the app, the service, an admin's editor) share these files and
/// none may clobber another's keys. Lines are classified with IniReader, so the
/// merge sees exactly the tables and keys the readers see.
/// </summary>
public static class IniMerge
{
    /// <summary>
    /// Sets api_key, api_url and agent_slug in the <c>[tool]</c> table: each is
    /// replaced where present and appended at the end of the table where missing; the
    /// table is appended when the text has none. Everything else is left untouched.
    /// </summary>
    public static string MergeTool(string existing, string tool, string apiKey, string apiUrl, string agentSlug)
    {
        var doc = new Doc(existing ?? "");
        var wanted = new (string Key, string Value)[]
        {
            ("api_key", Clean(apiKey)), ("api_url", Clean(apiUrl)), ("agent_slug", Clean(agentSlug)),
        };
        var tables = doc.Tables(tool);
        if (tables.Count == 0)
        {
            doc.AppendTable(tool, wanted.Select(w => Entry(w.Key, w.Value)));
            return doc.ToString();
        }

        // A table may be repeated; the readers merge the repeats, so a key is replaced
        // wherever it appears and only keys found in none of them are appended.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in tables)
        {
            for (var i = t.Header + 1; i < t.End; i++)
            {
                if (!IniReader.TryKeyValue(doc.Lines[i].Trim(), out var key, out _)) continue;
                foreach (var (k, v) in wanted)
                {
                    if (!string.Equals(key, k, StringComparison.OrdinalIgnoreCase)) continue;
                    doc.Replace(i, Indent(doc.Lines[i]) + Entry(k, v));
                    seen.Add(k);
                }
            }
        }

        var missing = wanted.Where(w => !seen.Contains(w.Key)).Select(w => Entry(w.Key, w.Value)).ToList();
        // After the table's last key (or its header), so the new keys land before any
        // blank lines or comments that lead into the next table.
        if (missing.Count > 0) doc.InsertAfter(tables[0].LastContent, missing);
        return doc.ToString();
    }

    /// <summary>
    /// Replaces the whole <c>[capture]</c> block (or appends one) with
    /// <c>enabled</c>, <c>intercept_hosts</c> and <c>intercept_processes</c>, the keys
    /// AlrolioConfig.ResolveCapturePolicy reads. <paramref name="enabled"/> is "1" or
    /// "0"; hosts and processes are comma-joined. Other tables are left untouched.
    /// </summary>
    public static string MergeCapture(string existing, string enabled, string hosts, string processes)
    {
        var doc = new Doc(existing ?? "");
        var block = new List<string>
        {
            "[" + CaptureSection + "]",
            Entry("enabled", Clean(enabled)),
            Entry("intercept_hosts", Clean(hosts)),
            Entry("intercept_processes", Clean(processes)),
        };
        var tables = doc.Tables(CaptureSection);
        if (tables.Count == 0)
        {
            doc.AppendTable(CaptureSection, block.Skip(1));
            return doc.ToString();
        }

        // Later repeats of the block are dropped: the readers let a later key win, so a
        // stale repeat would otherwise override the block just written. Working from the
        // end keeps the earlier indices valid.
        for (var n = tables.Count - 1; n >= 1; n--)
            doc.RemoveRange(tables[n].Header, tables[n].LastContent);
        // The block runs from its header to its last key; blank lines and comments after
        // that lead into the next table and stay.
        doc.RemoveRange(tables[0].Header, tables[0].LastContent);
        doc.InsertAt(tables[0].Header, block);
        return doc.ToString();
    }

    /// <summary>
    /// Drops every <c>[name]</c> table, each from its header through the line before the
    /// next header. Without such a table the text comes back unchanged.
    /// </summary>
    public static string RemoveTable(string existing, string name)
    {
        var doc = new Doc(existing ?? "");
        var tables = doc.Tables(name);
        // From the end, so the earlier indices stay valid.
        for (var n = tables.Count - 1; n >= 0; n--)
            doc.RemoveRange(tables[n].Header, tables[n].End - 1);
        return doc.ToString();
    }

    private const string CaptureSection = "capture";

    private static string Entry(string key, string value) => key + " = " + value;

    // A line break inside a value would start a new line the readers take for a key or
    // header of their own; the readers cannot carry one anyway.
    private static string Clean(string? value) => (value ?? "").Replace("\r", "").Replace("\n", "");

    private static string Indent(string raw) => raw[..(raw.Length - raw.TrimStart().Length)];

    /// <summary>
    /// The text as raw lines. Each line keeps its own trailing '\r', so lines that are
    /// not touched are joined back exactly as they were read.
    /// </summary>
    private sealed class Doc
    {
        public readonly List<string> Lines;
        private readonly bool _crlf;
        private bool _endsWithNewline;

        public Doc(string text)
        {
            _crlf = text.Contains("\r\n", StringComparison.Ordinal);
            Lines = text.Length == 0 ? new List<string>() : text.Split('\n').ToList();
            _endsWithNewline = text.EndsWith('\n');
            if (_endsWithNewline) Lines.RemoveAt(Lines.Count - 1);
        }

        public readonly record struct Table(int Header, int LastContent, int End);

        /// <summary>Every table named exactly <paramref name="name"/>, in file order.</summary>
        public List<Table> Tables(string name)
        {
            var found = new List<Table>();
            for (var i = 0; i < Lines.Count; i++)
            {
                if (!IniReader.TryHeader(Lines[i].Trim(), out var header) || header != name) continue;
                var end = i + 1;
                var last = i;
                while (end < Lines.Count && !IniReader.TryHeader(Lines[end].Trim(), out _))
                {
                    var t = Lines[end].Trim();
                    if (t.Length > 0 && !t.StartsWith('#')) last = end;
                    end++;
                }
                found.Add(new Table(i, last, end));
                i = end - 1;
            }
            return found;
        }

        public void Replace(int index, string content)
            => Lines[index] = content + (Lines[index].EndsWith('\r') ? "\r" : "");

        public void RemoveRange(int first, int last)
        {
            Lines.RemoveRange(first, last - first + 1);
            // The text ended without a line break, so the line that is now last loses its own.
            if (!_endsWithNewline && first == Lines.Count && Lines.Count > 0) Lines[^1] = Lines[^1].TrimEnd('\r');
        }

        public void InsertAfter(int index, IReadOnlyList<string> contents) => InsertAt(index + 1, contents);

        public void InsertAt(int index, IReadOnlyList<string> contents)
        {
            if (index >= Lines.Count)
            {
                // Adding after what was the last line: that line needs a terminator now,
                // and the text ends with one as a fresh write would.
                if (Lines.Count > 0 && !_endsWithNewline && _crlf && !Lines[^1].EndsWith('\r'))
                    Lines[^1] += "\r";
                _endsWithNewline = true;
            }
            Lines.InsertRange(index, contents.Select(Terminated));
        }

        public void AppendTable(string name, IEnumerable<string> entries)
        {
            var block = new List<string>();
            // One blank line between the previous table and the new one.
            if (Lines.Count > 0 && Lines[^1].Trim().Length > 0) block.Add("");
            block.Add("[" + name + "]");
            block.AddRange(entries);
            InsertAt(Lines.Count, block);
        }

        private string Terminated(string content) => _crlf ? content + "\r" : content;

        public override string ToString()
            => string.Join('\n', Lines) + (_endsWithNewline && Lines.Count > 0 ? "\n" : "");
    }
}
