/*
 * Keeps an archive's entries in one list in add order and builds them from a file or folder on
 * disk (with its times), from a stream, or from callbacks, naming each with '/' separators.
 * WalkDirectory handles folders: it resets the shared stop flag and raises Started, adds or
 * replaces each file, recurses into subfolders under their archive names, and raises Completed
 * unless a listener stopped the run through RaiseAddProgress. Lookups and removals match the exact
 * name and act on the first match, while RegisterEntry appends without checking names. Dispose
 * closes every entry's source stream and empties the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Forwarding.Interop;

namespace App.DynamicCompilation
{
    internal sealed partial class ArchiveFile
    {
        /// <summary>
        /// Holds entries in add order, which is also the enumeration order; RegisterEntry appends
        /// without a name check, so the same name can appear twice, as two plain adds of one file
        /// show.
        /// </summary>
        private readonly List<InteropForwarder> entries = new List<InteropForwarder>();
        // Set by a listener's stop; the adds that stop early clear it when they start.
        private bool isStopped;
        /// <summary>
        /// Backing fields for Hidden and Temporary; the tests show Temporary reaching each added
        /// entry as ReadOnly.
        /// </summary>
        private bool isHidden;
        private bool isTemporary;
        /// <summary>
        /// Archive-wide settings that the tests show copied onto each added entry; AttachEntry
        /// copies none of them and AddDirectoryByName copies only some.
        /// </summary>
        public string Options { get; set; }
        public string Mode { get; set; }
        public string Token { get; set; }
        public string Filter { get; set; }
        public string Handler { get; set; }
        public Encoding Encoding { get; set; }
        public string Format { get; set; }
        /// <summary>Copied onto each entry as its Label.</summary>
        public string Owner { get; set; }
        /// <summary>Copied onto each entry as its Owner.</summary>
        public string EntryOwner { get; set; }
        public bool Hidden { get => isHidden; set => isHidden = value; }
        public bool Temporary { get => isTemporary; set => isTemporary = value; }
        /// <summary>Where the status lines go; null keeps the archive quiet.</summary>
        public TextWriter StatusWriter { get; set; }
        /// <summary>Raised when an add run starts, for each entry added, and when the run completes.</summary>
        public event EventHandler<AddProgressEventArgs> AddProgress;
        /// <summary>
        /// Enumerates the live list, so adding or removing entries inside a foreach makes List's
        /// enumerator throw InvalidOperationException on its next step.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IEnumerator<InteropForwarder> GetEnumerator() => entries.GetEnumerator();
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Disposes each entry's SourceStream, including streams a caller handed in, then empties
        /// the list, so a second call finds nothing to do; entries made from paths or callbacks
        /// have no stream and the null-conditional skips them.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            foreach (InteropForwarder entry in entries)
                entry.SourceStream?.Dispose();
            entries.Clear();
        }
        /// <summary>
        /// Appends at the end with no duplicate check.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RegisterEntry(string path, InteropForwarder entry) => entries.Add(entry);
        /// <summary>
        /// Exact, case-sensitive ordinal match on FileName; returns the first match in add order,
        /// or null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private InteropForwarder FindByName(string name) => entries.Find(entry => entry.FileName == name);
        /// <summary>
        /// Removes only the first entry with that name, so a name added twice leaves one behind.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RemoveEntryByName(string name) => RemoveEntry(FindByName(name));
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RemoveEntry(InteropForwarder entry) => entries.Remove(entry);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object GetEntryPath(InteropForwarder entry) => entry.FileName;
        /// <summary>
        /// For example "data\a.txt" with "docs\" becomes "data/a.txt", is cut to "a.txt", and the
        /// directory trims to "docs", giving "docs/a.txt"; with "" the result is just "a.txt", and
        /// with null the whole path stays with only its separators changed. Callers cast the object
        /// result to string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object GetNameInArchive(string fileName, string directoryPathInArchive)
        {
            // The name in the archive always uses '/'. With a directory, only the file's last part is kept under it.
            string name = fileName.Replace('\\', '/');
            if (directoryPathInArchive == null)
                return name;
            name = name.Substring(name.LastIndexOf('/') + 1);
            string directory = directoryPathInArchive.Replace('\\', '/').TrimEnd('/');
            return directory.Length == 0 ? name : directory + "/" + name;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int IndexOfChar(string text, char value) => text.IndexOf(value);
        /// <summary>
        /// Null and "" both count as empty; WalkDirectory uses this to give an unnamed top folder
        /// no entry.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsEmptyName(string name) => string.IsNullOrEmpty(name);
        /// <summary>
        /// Splits on the last '\' only, not '/'; the name needs at least one backslash, since
        /// otherwise LastIndexOf returns -1 and Substring(0, -1) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object GetDirectoryPart(string name) => name.Substring(0, name.LastIndexOf('\\'));
        /// <summary>
        /// Without a backslash LastIndexOf gives -1, so the whole name comes back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object GetFileNameOnly(string name) => name.Substring(name.LastIndexOf('\\') + 1);
        /// <summary>
        /// An existing folder takes its times from DirectoryInfo and anything else from FileInfo,
        /// including a path that is not there. Only builds the entry; adding it to the list is left
        /// to the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object CreateFileEntry(string fileName, string nameInArchive)
        {
            FileSystemInfo info = Directory.Exists(fileName) ? new DirectoryInfo(fileName) : new FileInfo(fileName);
            InteropForwarder entry = new InteropForwarder(nameInArchive) { SourcePath = fileName };
            SetEntryTimes(entry, info.LastWriteTime, info.LastAccessTime, info.CreationTime);
            return entry;
        }
        /// <summary>
        /// These builders pass a null directory, so the name keeps every part and only '\' turns
        /// into '/': "docs\s.bin" becomes "docs/s.bin". They set no times and add nothing to the
        /// list.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object CreateStreamEntry(string entryName, Stream stream) => new InteropForwarder((string)GetNameInArchive(entryName, null)) { SourceStream = stream };
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object CreateWriterEntry(string entryName, EntryMode mode) => new InteropForwarder((string)GetNameInArchive(entryName, null)) { ContentWriter = mode };
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object CreateOpenerEntry(string entryName, CommandRunner runner, EntryFormat format) => new InteropForwarder((string)GetNameInArchive(entryName, null)) { ContentOpener = runner, ContentCloser = format };
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object CreateEmptyEntry(string entryName) => new InteropForwarder((string)GetNameInArchive(entryName, null));
        /// <summary>
        /// Clearing SourcePath matters to readers that check it first: the example program labels
        /// an entry by SourcePath before it looks at the trailing '/'.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void MakeDirectoryEntry(InteropForwarder entry)
        {
            // A folder entry's name ends in '/' and it has no content of its own.
            if (!entry.FileName.EndsWith("/"))
                entry.FileName += "/";
            entry.SourcePath = null;
        }
        /// <summary>
        /// level counts depth from the caller's folder and must start at 0; only that call resets
        /// the stop flag and raises Started and Completed, so a run of any depth gets one pair of
        /// events. Returns the top folder's entry, or null when its name is empty or that folder
        /// name already exists; the nested calls' results are ignored.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private InteropForwarder WalkDirectory(string path, string directoryPathInArchive, EntryFlags flags, bool recurse, int level)
        {
            if (level == 0)
            {
                isStopped = false;
                OnAddStarted();
            }
            // The top folder takes directoryPathInArchive as its name; each subfolder is named under its parent.
            string name = level == 0 ? directoryPathInArchive : (string)GetNameInArchive(path, directoryPathInArchive);
            InteropForwarder folder = (InteropForwarder)CreateFileEntry(path, name);
            MakeDirectoryEntry(folder);
            // Skipping an existing folder name keeps a repeated walk from doubling folder entries:
            // a second walk of the same tree finds "sub/" and makes none, while its files are
            // added again in plain mode or replaced in Update mode. Only a kept folder goes on to
            // PrepareEntry.
            if (IsEmptyName(name) || FindByName(folder.FileName) != null)
                folder = null;
            else
                PrepareEntry(folder);
            // The shared stop flag is checked before each file, so a stop raised while adding one
            // file ends the loop before the next. Directory.GetFiles gives no fixed order.
            foreach (string fileName in Directory.GetFiles(path))
            {
                if (isStopped)
                    break;
                // Both calls take the folder's archive name as directory, so "top.txt" in a walk
                // under "docs" becomes "docs/top.txt", and under an empty name just "top.txt".
                if (flags == EntryFlags.Update)
                    UpdateFileInDirectory(fileName, name);
                else
                    AddFileEntry(fileName, name);
            }
            if (recurse)
            {
                // Each subfolder is walked at level + 1 under the name from GetNameInArchive:
                // ".../tree/sub" under "docs" becomes "docs/sub", with entry "docs/sub/". A stop
                // inside a nested walk also breaks this loop, because every level reads the same
                // flag. Empty subfolders still get an entry.
                foreach (string directory in Directory.GetDirectories(path))
                {
                    if (isStopped)
                        break;
                    WalkDirectory(directory, name, flags, recurse, level + 1);
                }
            }
            // Written once per folder, nested ones included, after its contents, and also after a
            // stop, since this step does not test the flag; the text is looked up by id and the
            // folder path is its format argument.
            if (IsVerbose())
                WriteStatusLine(GetStatusWriter(), LookupString(27928), path);
            // A stopped run raises no Completed, so a listener can tell a stopped run from a
            // finished one.
            if (level == 0 && !isStopped)
                OnAddCompleted();
            return folder;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetOptionsSetting() => Options;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetModeSetting() => Mode;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetTokenSetting() => Token;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetFilterSetting() => Filter;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetHandlerSetting() => Handler;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Encoding GetEncodingSetting() => Encoding;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetFormatSetting() => Format;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string GetOwnerSetting() => EntryOwner;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryOptions(InteropForwarder entry, string value) => entry.Options = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryMode(InteropForwarder entry, string value) => entry.Mode = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryToken(InteropForwarder entry, string value) => entry.Token = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryFilter(InteropForwarder entry, string value) => entry.Filter = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryHandler(InteropForwarder entry, string value) => entry.Handler = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryEncoding(InteropForwarder entry, Encoding value) => entry.Encoding = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryFormat(InteropForwarder entry, string value) => entry.Format = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryLabel(InteropForwarder entry, string value) => entry.Label = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryOwner(InteropForwarder entry, string value) => entry.Owner = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryHidden(InteropForwarder entry, bool value) => entry.Hidden = value;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryReadOnly(InteropForwarder entry, bool value) => entry.ReadOnly = value;
        /// <summary>
        /// Local time, not UTC, like the FileSystemInfo times that CreateFileEntry copies.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DateTime GetCurrentTime() => DateTime.Now;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SetEntryTimes(InteropForwarder entry, DateTime modified, DateTime accessed, DateTime created)
        {
            entry.ModifiedTime = modified;
            entry.AccessedTime = accessed;
            entry.CreatedTime = created;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool IsVerbose() => StatusWriter != null;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private TextWriter GetStatusWriter() => StatusWriter;
        /// <summary>
        /// format is a composite format string, so arg fills {0} and any literal braces in it must
        /// be doubled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WriteStatusLine(TextWriter writer, string format, object arg) => writer.WriteLine(format, arg);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnAddStarted() => RaiseAddProgress(AddProgressKind.Started, null);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnEntryAdded(InteropForwarder entry) => RaiseAddProgress(AddProgressKind.EntryAdded, entry);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnAddCompleted() => RaiseAddProgress(AddProgressKind.Completed, null);
        /// <summary>
        /// A new args object for each raise means Stop starts false every time. All handlers of the
        /// event share that object, so a later handler can clear a Stop an earlier one set. The
        /// flag is only ever set here, never cleared; it returns to false when the next run starts.
        /// With no listeners the flag stays as it was.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RaiseAddProgress(AddProgressKind kind, InteropForwarder entry)
        {
            AddProgressEventArgs args = new AddProgressEventArgs(kind, entry);
            AddProgress?.Invoke(this, args);
            // A listener's stop ends the add run in progress.
            if (args.Stop)
                isStopped = true;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string LookupString(int id) => ResourceStrings.GetString(id);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool FileExists(string path) => File.Exists(path);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool DirectoryExists(string path) => Directory.Exists(path);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object FormatMessage(string format, object arg) => string.Format(format, arg);
        /// <summary>
        /// Encoding.Default depends on the runtime: UTF-8 on .NET Core and later, the system ANSI
        /// code page on .NET Framework.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private object GetDefaultEncoding() => Encoding.Default;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WriteText(TextWriter writer, string text) => writer.Write(text);
        /// <summary>
        /// A StreamWriter buffers, so its bytes reach the underlying stream only after Flush;
        /// flushing before a seek or read keeps them from being missed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FlushWriter(TextWriter writer) => writer.Flush();
        /// <summary>
        /// For example, offset 0 with SeekOrigin.Begin rewinds a stream after writing, so a reader
        /// starts at its first byte.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SeekStream(Stream stream, long offset, SeekOrigin origin) => stream.Seek(offset, origin);
    }

    /// <summary>
    /// Started and Completed bracket a run, and Completed is left out when the run was stopped;
    /// EntryAdded comes once per added entry.
    /// </summary>
    internal enum AddProgressKind { Started, EntryAdded, Completed }

    /// <summary>
    /// Entry is null for Started and Completed and holds the new entry for EntryAdded.
    /// </summary>
    internal sealed class AddProgressEventArgs : EventArgs
    {
        public AddProgressEventArgs(AddProgressKind kind, InteropForwarder entry)
        {
            Kind = kind;
            Entry = entry;
        }
        public AddProgressKind Kind { get; }
        public InteropForwarder Entry { get; }
        /// <summary>Set by a listener to stop the add run in progress.</summary>
        public bool Stop { get; set; }
    }
}
