using System.Text;

namespace ZalmeDor.Obsidian;

/// <summary>File writes for the Obsidian module: editing a line, removing one, appending one, creating a note.
/// Only the lines we touch are rebuilt; every other byte of the note, including its line endings, comes
/// back exactly as it was.</summary>
internal static class ObWrite
{
    /// <summary>
    /// Throws on invalid bytes, so a note that isn't valid UTF-8 fails to open instead of being
    /// saved back with replacement characters. It emits no BOM, so a note read without one is
    /// written without one.
    /// </summary>
    static readonly UTF8Encoding Utf8Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static string Decode(byte[] b, out Encoding enc)
    {
        // The encoding kept for each BOM emits that same BOM, which Encode puts back in front. The
        // BOM is cut from the text so the first line doesn't carry it.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) { enc = new UTF8Encoding(true, true); return enc.GetString(b, 3, b.Length - 3); }
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) { enc = new UnicodeEncoding(false, true, true); return enc.GetString(b, 2, b.Length - 2); }
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) { enc = new UnicodeEncoding(true, true, true); return enc.GetString(b, 2, b.Length - 2); }
        enc = Utf8Strict;
        return Utf8Strict.GetString(b);          // no BOM: assume UTF-8
    }

    static byte[] Encode(string text, Encoding enc)
    {
        byte[] pre = enc.GetPreamble();           // the BOM goes back in front
        byte[] body = enc.GetBytes(text);
        if (pre.Length == 0) return body;
        byte[] r = new byte[pre.Length + body.Length];
        pre.CopyTo(r, 0);
        body.CopyTo(r, pre.Length);
        return r;
    }

    /// <summary>
    /// A record, so the != in Commit compares time and length by value.
    /// </summary>
    sealed record Snap(DateTime Time, long Len);

    /// <summary>
    /// FileInfo.Length throws for a file that doesn't exist, so a missing note fails here before
    /// anything is read.
    /// </summary>
    static Snap Stamp(string path)
    {
        var i = new FileInfo(path);
        return new(i.LastWriteTimeUtc, i.Length);
    }

    /// <summary>Replace a file's bytes without a window where it doesn't exist: write a sibling, stamp check, swap.</summary>
    static void Commit(string path, Snap before, string text, Encoding enc)
    {
        var bytes = Encode(text, enc);
        var dir = Path.GetDirectoryName(path)!;
        // The sibling sits in the note's own folder so File.Replace stays on one volume. The
        // random part keeps two concurrent saves from sharing a name.
        var tmp = Path.Combine(dir, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N")[..6] + ".sysalor-tmp");
        // On any failure, including the stamp check, the finally removes the sibling. A failed
        // delete is ignored so the first error is the one reported.
        try
        {
            // CreateNew, not Create: a tag alone can't promise us a slot nobody else is writing to (another hub sharing this vault).
            using (var o = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { o.Write(bytes); o.Flush(true); }
            // Checked after the sibling is written and just before the swap, so any write since
            // the read aborts and leaves the note as it was.
            if (Stamp(path) != before) throw new ObException("The note changed while saving. Try again.");
            File.Replace(tmp, path, null, ignoreMetadataErrors: true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>Every line of the note, each with the terminator it ends with (empty only for a final line with none).</summary>
    public static List<(string Text, string End)> Lines(string s)
    {
        // Concatenating Text + End over the result gives back s exactly. Example: "a\r\nb" gives
        // ("a","\r\n"), ("b",""), while "a\n" gives only ("a","\n").
        var lines = new List<(string, string)>();
        var start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\n') { lines.Add((s[start..i], "\n")); start = i + 1; }
            else if (s[i] == '\r')
            {
                // CRLF is one terminator; a lone CR also ends a line.
                bool crlf = i + 1 < s.Length && s[i + 1] == '\n';
                lines.Add((s[start..i], crlf ? "\r\n" : "\r"));
                if (crlf) i++;
                start = i + 1;
            }
        }
        // Text after the last terminator becomes a line with no end. An empty string yields a
        // single ("",""), so there is always at least one line.
        if (start < s.Length || lines.Count == 0) lines.Add((s[start..], ""));
        return lines;
    }

    /// <summary>The note's most common line ending, for lines we add that have none to borrow.</summary>
    static string EndingOf(List<(string Text, string End)> lines)
    {
        int crlf = lines.Count(l => l.End == "\r\n"), lf = lines.Count(l => l.End == "\n"), cr = lines.Count(l => l.End == "\r");
        // CRLF needs a strict majority over LF, and ties fall to LF. A note with no terminators
        // gets "\n". Example: 2 CRLF and 2 LF gives "\n".
        return crlf > lf && crlf >= cr ? "\r\n" : cr > lf ? "\r" : "\n";
    }

    /// <summary>Rewrite one line in place. `expect` is what was read: if it isn't there any more, say so
    /// rather than edit the wrong place. Returns the line as written.</summary>
    public static string EditLine(string path, int line, string expect, Func<string, string> edit)
    {
        // Stamped before reading, so a write after this read is caught at commit.
        var before = Stamp(path);
        var lines = Lines(Decode(File.ReadAllBytes(path), out var enc));
        if (line < 0 || line >= lines.Count || lines[line].Text != expect) throw new ObException("The note changed since it was read. Try again.");
        var now = edit(expect);
        // A break would split one line into several and shift every index after it.
        if (now.Contains('\n') || now.Contains('\r')) throw new ObException("A line can't hold a line break.");
        // Unchanged text writes nothing, so the file keeps its stamp.
        if (now == expect) return now;
        lines[line] = (now, lines[line].End);
        Commit(path, before, string.Concat(lines.Select(l => l.Text + l.End)), enc);
        return now;
    }

    /// <summary>Remove one line, taking its terminator with it. If it carried no terminator of its own (the
    /// note's last line), the previous line stops being the last and gives up its terminator too, so the note
    /// doesn't quietly gain or lose a newline at the end.</summary>
    public static void RemoveLine(string path, int line, string expect)
    {
        var before = Stamp(path);
        var lines = Lines(Decode(File.ReadAllBytes(path), out var enc));
        if (line < 0 || line >= lines.Count || lines[line].Text != expect) throw new ObException("The note changed since it was read. Try again.");
        // Example: removing "b" from "a\nb" leaves "a", not "a\n". Removing a note's only line
        // leaves an empty file.
        if (line == lines.Count - 1 && line > 0 && lines[line].End == "") lines[line - 1] = (lines[line - 1].Text, "");
        lines.RemoveAt(line);
        Commit(path, before, string.Concat(lines.Select(l => l.Text + l.End)), enc);
    }

    /// <summary>Append a line, under `heading` when there is one. The last line gets the note's own ending
    /// so the rest of the file keeps it; a new heading is added where there is none.</summary>
    public static int Append(string path, string add, string? heading)
    {
        var before = Stamp(path);
        var data = File.ReadAllBytes(path);
        var text = Decode(data, out var enc);
        var lines = Lines(text);
        // Taken before an empty note is cleared; with no terminators at all, new lines use "\n".
        var end = EndingOf(lines);
        if (lines.Count == 1 && lines[0].Text.Length == 0) lines.Clear();            // an empty note: the new line replaces it
        int at = lines.Count;
        heading = (heading ?? "").Trim();
        if (heading.Length > 0)
        {
            var want = heading.TrimStart('#').Trim();
            // "### Inbox" gives depth 3. A bare name gives 0, and a new heading then gets "##".
            int depth = heading.StartsWith('#') ? heading.TakeWhile(c => c == '#').Count() : 0;
            // First heading of any depth whose text matches, ignoring case.
            int h = lines.FindIndex(l =>
                l.Text.StartsWith('#') && l.Text.TrimStart('#').StartsWith(' ') &&
                l.Text.TrimStart('#').Trim().Equals(want, StringComparison.OrdinalIgnoreCase));
            if (h < 0)
            {
                // A heading added at the end needs the old last line terminated, and a blank line
                // after it when it has text.
                if (lines.Count > 0 && lines[^1].End == "") lines[^1] = (lines[^1].Text, end);
                if (lines.Count > 0 && lines[^1].Text.Trim().Length > 0) lines.Add(("", end));
                lines.Add(((depth > 0 ? new string('#', depth) : "##") + " " + want, end));
                at = lines.Count;
            }
            else
            {
                // Under the heading, before the next one of the same depth or shallower (a subheading belongs to it).
                int level = lines[h].Text.TakeWhile(c => c == '#').Count(), p = h + 1;
                // Only a run of '#' followed by a space ends the section, so a line like "#tag"
                // stays inside. Example: under "## Tasks", "### Sub" stays in, while "## Next" or
                // "# Top" ends it.
                while (p < lines.Count && !(lines[p].Text.StartsWith('#') &&
                    lines[p].Text.TakeWhile(c => c == '#').Count() <= level && lines[p].Text.TrimStart('#').StartsWith(' '))) p++;
                at = p;
                while (at > h + 1 && lines[at - 1].Text.Trim().Length == 0) at--;    // back of the section, not past its gap
            }
        }
        // The line before the insert point must end, or the new text would join it.
        if (at > 0 && lines[at - 1].End == "") lines[at - 1] = (lines[at - 1].Text, end);
        lines.Insert(at, (add, end));
        // At the very end of a note with no final newline, the new line takes none either.
        // Example: "a" plus "b" gives "a\nb".
        if (at == lines.Count - 1 && !text.EndsWith('\n') && !text.EndsWith('\r')) lines[at] = (add, "");
        Commit(path, before, string.Concat(lines.Select(l => l.Text + l.End)), enc);
        // Zero-based index of the added line in the note as written.
        return at;
    }

    /// <summary>Create a note that doesn't exist yet, never touching one that does.</summary>
    public static void Create(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Guid.NewGuid().ToString("N")[..6] + ".sysalor-tmp";
        try
        {
            // Always BOM-less UTF-8.
            File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(text));
            // With overwrite false the move throws if the note exists. That IOException is
            // swallowed, so an existing note, including one made by a concurrent create, is left
            // untouched.
            File.Move(tmp, path, false);
        }
        catch (IOException) when (File.Exists(path)) { }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }
}

/// <summary>
/// Messages are worded for the user.
/// </summary>
internal sealed class ObException(string message) : Exception(message) { }
