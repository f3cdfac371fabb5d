/*
 * Exercises ArchiveFile through its public adds, updates, removals and events, each test with its
 * own temporary folder and a new archive. Most tests build real files, add them, and check the
 * resulting names in add order or sorted order, along with the source path, times, streams or
 * callbacks kept on the entries. Others check which archive settings reach entries, which null or
 * empty inputs throw, and how a listener's stop ends an add run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.DynamicCompilation;
using Forwarding.Interop;
using Xunit;

public sealed class ArchiveFileTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder and an
    /// empty archive; Dispose deletes the folder with everything in it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly ArchiveFile archive = new ArchiveFile();

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Writes the relative path itself as the file's text, creating parent folders first, and
    /// returns the full path.
    /// </summary>
    private string Make(string relative)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, relative);
        return path;
    }

    private string[] Names() => archive.Select(entry => entry.FileName).ToArray();

    /// <summary>
    /// Builds tree/top.txt, tree/sub/deep.txt and an empty tree/sub/empty, so a walk yields two
    /// files and two subfolder entries, plus a top folder entry only when it is given a name.
    /// </summary>
    private string Tree()
    {
        Make("tree/top.txt");
        Make("tree/sub/deep.txt");
        Directory.CreateDirectory(Path.Combine(root, "tree/sub/empty"));
        return Path.Combine(root, "tree");
    }

    /// <summary>
    /// The "docs\" directory is trimmed and slashed into "docs/"; AddFiles keeps the full source
    /// path as the name, and the expected names show AddFilesCore with true doing the same despite
    /// its "docs". The first entry's time is the file's own last-write time.
    /// </summary>
    [Fact]
    public void AddFiles_NamesEachFileAndKeepsItsPathAndTimes()
    {
        string a = Make("a.txt"), b = Make("b.txt");
        archive.AddFilesInDirectory(new[] { a, b }, "docs\\");
        archive.AddFiles(new[] { a });
        archive.AddFilesCore(new[] { b }, true, "docs");
        Assert.Equal(new[] { "docs/a.txt", "docs/b.txt", a, b }, Names());
        InteropForwarder first = archive.First();
        Assert.Equal(a, first.SourcePath);
        Assert.Equal(File.GetLastWriteTime(a), first.ModifiedTime);
    }

    /// <summary>
    /// Two plain adds give [a.txt, a.txt]. UpdateFile adds the full path a, and each later update
    /// of a replaces it. UpdateFileInDirectory then takes out the first "a.txt" and appends the new
    /// one, leaving [a.txt, a, a.txt].
    /// </summary>
    [Fact]
    public void UpdateFile_ReplacesWhereAPlainAddKeepsBoth()
    {
        string a = Make("a.txt");
        archive.AddFileEntry(a, "");
        archive.AddFileEntry(a, "");
        Assert.Equal(2, archive.Count());
        archive.UpdateFile(a);
        archive.UpdateFile(a);
        archive.UpdateFiles(new[] { a, a });
        archive.UpdateFileInDirectory(a, "");
        Assert.Equal(new[] { "a.txt", a, "a.txt" }, Names());
    }

    /// <summary>
    /// AddDirectory gives no folder name, so it makes no top entry and returns null; under "docs"
    /// the top folder is "docs/". Names are sorted because folder listing order is not fixed, and
    /// folder entries carry no SourcePath.
    /// </summary>
    [Fact]
    public void AddDirectory_WalksNestedFoldersUnderTheirNames()
    {
        string tree = Tree();
        Assert.Null(archive.AddDirectory(tree));
        Assert.Equal("docs/", archive.AddDirectoryInDirectory(tree, "docs").FileName);
        Assert.Equal(new[] { "docs/", "docs/sub/", "docs/sub/deep.txt", "docs/sub/empty/", "docs/top.txt", "sub/", "sub/deep.txt", "sub/empty/", "top.txt" },
            Names().OrderBy(n => n, StringComparer.Ordinal));
        Assert.Null(archive.First(entry => entry.FileName == "sub/").SourcePath);
    }

    /// <summary>
    /// The "docs" walk gives five entries and the first plain walk four. The second plain walk
    /// finds its folder names already there and makes no folder entries, and its files replace
    /// their same-named entries, so the count stays 9 with no repeats.
    /// </summary>
    [Fact]
    public void UpdateDirectory_ReplacesTheFolderFilesInsteadOfDoublingThem()
    {
        string tree = Tree();
        archive.UpdateDirectoryInDirectory(tree, "docs");
        archive.UpdateDirectory(tree);
        archive.UpdateDirectory(tree);
        Assert.Equal(9, archive.Count());
        Assert.Equal(9, Names().Distinct().Count());
    }

    /// <summary>
    /// Both file updates use the name "a.txt", so the second replaces the first; the folder adds
    /// four entries, and a path that is neither file nor folder throws.
    /// </summary>
    [Fact]
    public void UpdateItem_TakesAFileOrAFolderAndRefusesAMissingPath()
    {
        string a = Make("a.txt"), tree = Tree();
        archive.UpdateItemInDirectory(a, "");
        archive.UpdateItemInDirectory(a, "");
        archive.UpdateItem(tree);
        Assert.Equal(new[] { "a.txt", "sub/", "sub/deep.txt", "sub/empty/", "top.txt" }, Names().OrderBy(n => n, StringComparer.Ordinal));
        Assert.Throws<FileNotFoundException>(() => archive.UpdateItem(Path.Combine(root, "missing")));
    }

    /// <summary>
    /// Encoding.Unicode writes its byte-order mark before the text, and the stream is left at
    /// position 0 so a reader starts at the mark.
    /// </summary>
    [Fact]
    public void TextEntries_HoldTheTextInTheirEncoding()
    {
        Assert.Equal("hello", new StreamReader(archive.AddTextEntry("a.txt", "hello").SourceStream).ReadToEnd());
        Stream stream = archive.WriteTextEntry("b.txt", "hi", Encoding.Unicode).SourceStream;
        Assert.Equal(Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("hi")), ((MemoryStream)stream).ToArray());
        Assert.Equal(0, stream.Position);
    }

    /// <summary>
    /// The entry holds the caller's own stream, and its time lies between the moments taken before
    /// and after the add.
    /// </summary>
    [Fact]
    public void AddStreamEntry_KeepsTheStreamAndStampsTheTime()
    {
        DateTime before = DateTime.Now;
        MemoryStream stream = new MemoryStream();
        InteropForwarder entry = archive.AddStreamEntry("docs\\s.bin", stream);
        Assert.Same(stream, entry.SourceStream);
        Assert.Equal("docs/s.bin", entry.FileName);
        Assert.InRange(entry.ModifiedTime, before, DateTime.Now);
    }

    /// <summary>
    /// Assert.Throws matches the exact type, so a null byte array must raise ArgumentException
    /// itself, not a subclass of it.
    /// </summary>
    [Fact]
    public void AddBytesEntry_WrapsTheBytesAndRefusesNull()
    {
        byte[] bytes = { 1, 2, 3 };
        Assert.Equal(bytes, ((MemoryStream)archive.AddBytesEntry("b.bin", bytes).SourceStream).ToArray());
        Assert.Throws<ArgumentException>(() => archive.AddBytesEntry("n.bin", null));
    }

    [Fact]
    public void CallbackEntries_KeepTheirCallbacks()
    {
        EntryMode mode = (name, stream) => stream.WriteByte(1);
        CommandRunner runner = name => new MemoryStream();
        EntryFormat format = (name, stream) => stream.Dispose();
        Assert.Same(mode, archive.AddEntryWithMode("m.bin", mode).ContentWriter);
        InteropForwarder entry = archive.AddEntryWithOptions("o.bin", runner, format);
        Assert.Same(runner, entry.ContentOpener);
        Assert.Same(format, entry.ContentCloser);
    }

    /// <summary>
    /// Every name, with '\' or '/', becomes "docs/r.txt", so each update replaces the single entry
    /// and the last one built is what remains. An empty or null name throws ArgumentNullException.
    /// </summary>
    [Fact]
    public void UpdateEntries_ReplaceBySameNameAndRefuseAnEmptyName()
    {
        archive.AddTextEntry("docs/r.txt", "1");
        archive.UpdateTextEntry("docs\\r.txt", "2");
        archive.UpdateTextEntryWithEncoding("docs/r.txt", "3", Encoding.UTF8);
        archive.UpdateStreamEntry("docs\\r.txt", new MemoryStream());
        archive.UpdateBytesEntry("docs\\r.txt", new byte[1]);
        archive.UpdateEntryWithMode("docs\\r.txt", (name, stream) => { });
        InteropForwarder last = archive.UpdateEntryWithOptions("docs\\r.txt", name => null, (name, stream) => { });
        Assert.Same(last, Assert.Single(archive));
        Assert.Throws<ArgumentNullException>(() => archive.UpdateTextEntry("", "x"));
        Assert.Throws<ArgumentNullException>(() => archive.UpdateBytesEntry(null, new byte[1]));
    }

    /// <summary>
    /// Attaching sets the entry's archive link but copies no settings, so Options stays null
    /// although the archive has one; an entry already linked cannot join a second archive.
    /// </summary>
    [Fact]
    public void AttachEntry_BindsAFreeEntryWithoutSettingsAndRefusesABoundOne()
    {
        archive.Options = "o";
        InteropForwarder entry = new InteropForwarder("x.txt");
        archive.AttachEntry(entry);
        Assert.Same(archive, entry.Archive.Archive);
        Assert.Null(entry.Options);
        Assert.Same(entry, Assert.Single(archive));
        Assert.Throws<InvalidOperationException>(() => new ArchiveFile().AttachEntry(entry));
    }

    /// <summary>
    /// The folder is marked Virtual and takes Format and Hidden but not Options, and nothing is
    /// made on disk.
    /// </summary>
    [Fact]
    public void AddDirectoryByName_AddsAVirtualFolderWithSomeSettings()
    {
        archive.Options = "o";
        archive.Format = "f";
        archive.Hidden = true;
        InteropForwarder entry = archive.AddDirectoryByName("docs");
        Assert.Equal(("docs/", EntryAttribute.Virtual, "f", true, (string)null), (entry.FileName, entry.Attribute, entry.Format, entry.Hidden, entry.Options));
        Assert.False(Directory.Exists(Path.Combine(root, "docs")));
    }

    [Fact]
    public void Removes_ByEntryAndByNameAndRefuseNull()
    {
        InteropForwarder a = archive.AddTextEntry("a", ""), b = archive.AddTextEntry("b", "");
        archive.AddTextEntry("c", "");
        archive.RemoveEntries(new[] { a });
        archive.RemoveEntriesByName(new[] { "c" });
        Assert.Same(b, Assert.Single(archive));
        Assert.Throws<ArgumentNullException>(() => archive.RemoveEntries(null));
        Assert.Throws<ArgumentNullException>(() => archive.RemoveEntriesByName(null));
        Assert.Throws<ArgumentNullException>(() => archive.AddFiles(null));
        Assert.Throws<ArgumentNullException>(() => archive.UpdateFiles(null));
    }

    /// <summary>
    /// Order is add order, not name order. After Dispose the list is empty and the entry's
    /// MemoryStream reports CanRead false.
    /// </summary>
    [Fact]
    public void Enumerates_InAddOrderAndDisposeClosesStreams()
    {
        InteropForwarder z = archive.AddTextEntry("z", ""), a = archive.AddTextEntry("a", "");
        Assert.Equal(new[] { z, a }, archive);
        archive.Dispose();
        Assert.Empty(archive);
        Assert.False(z.SourceStream.CanRead);
    }

    /// <summary>
    /// Owner lands on Label, EntryOwner on Owner, and Temporary on ReadOnly. The status line is the
    /// looked-up text for the id, which ResourceStrings hands back as the id's digits.
    /// </summary>
    [Fact]
    public void Settings_ReachEveryAddedEntryAndVerboseWritesAStatusLine()
    {
        StringWriter status = new StringWriter();
        archive.StatusWriter = status;
        archive.Options = "o"; archive.Mode = "m"; archive.Token = "t"; archive.Filter = "f"; archive.Handler = "h";
        archive.Encoding = Encoding.ASCII; archive.Format = "fm"; archive.Owner = "label"; archive.EntryOwner = "owner";
        archive.Hidden = true; archive.Temporary = true;
        InteropForwarder e = archive.AddFileEntry(Make("a.txt"), "");
        Assert.Equal(("o", "m", "t", "f", "h", Encoding.ASCII, "fm", "label", "owner", true, true),
            (e.Options, e.Mode, e.Token, e.Filter, e.Handler, e.Encoding, e.Format, e.Label, e.Owner, e.Hidden, e.ReadOnly));
        Assert.Same(archive, e.Archive.Archive);
        Assert.Equal("27928" + Environment.NewLine, status.ToString());
    }

    /// <summary>
    /// The listener stops on the first EntryAdded, so AddFiles hears Started and one EntryAdded,
    /// adds one file and raises no Completed. AddDirectory starts afresh, adds top.txt and stops
    /// again, bringing the events to 4 and the entries to 2. With stop off, both files are added
    /// and Completed is heard, for 4 entries.
    /// </summary>
    [Fact]
    public void ListenerStop_EndsTheRunWithoutCompletionAndTheNextRunStartsAfresh()
    {
        string[] files = { Make("a.txt"), Make("b.txt") };
        List<AddProgressKind> heard = new List<AddProgressKind>();
        bool stop = true;
        archive.AddProgress += (sender, args) => { heard.Add(args.Kind); args.Stop = stop && args.Kind == AddProgressKind.EntryAdded; };
        archive.AddFiles(files);
        Assert.Equal(new[] { AddProgressKind.Started, AddProgressKind.EntryAdded }, heard);
        archive.AddDirectory(Tree());
        Assert.Equal(4, heard.Count);
        Assert.Equal(2, archive.Count());
        heard.Clear();
        stop = false;
        archive.AddFiles(files);
        Assert.Equal(new[] { AddProgressKind.Started, AddProgressKind.EntryAdded, AddProgressKind.EntryAdded, AddProgressKind.Completed }, heard);
        Assert.Equal(4, archive.Count());
    }
}
