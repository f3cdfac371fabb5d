/*
 * Builds and replaces the entries of an archive from files, directories, text, byte arrays and
 * streams. The file, stream, text, byte, mode and option adds each create an entry through a
 * creation helper and may write a status line when verbose. Each of them then finishes in
 * PrepareEntry, which copies the archive's current settings onto the entry, registers it under its
 * path and raises the added notification. Each Update variant first removes an entry already found
 * under the same name, then delegates to the matching Add method. Directory adds go through
 * AddDirectoryCore and WalkDirectory, while AddDirectoryByName and AttachEntry register entries
 * without PrepareEntry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Forwarding.Interop;

namespace App.DynamicCompilation
{
    internal sealed partial class ArchiveFile : IEnumerable<InteropForwarder>, IEnumerable, IDisposable
    {
        /// <summary>
        /// Adds one file entry. directoryPathInArchive is used only to compute the entry's name,
        /// which CreateFileEntry receives together with the file name. The new entry then passes
        /// through PrepareEntry, so the returned entry is already registered and announced.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddFileEntry(string fileName, string directoryPathInArchive)
        {
            string nameInArchive = (string)GetNameInArchive(fileName, directoryPathInArchive);
            InteropForwarder entry = (InteropForwarder)CreateFileEntry(fileName, nameInArchive);
            if (IsVerbose())
                WriteStatusLine(GetStatusWriter(), LookupString(27928), fileName);
            return PrepareEntry(entry);
        }
        /// <summary>
        /// Removes each given entry in the collection's enumeration order through RemoveEntry. A
        /// null collection throws ArgumentNullException before anything is removed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RemoveEntries(ICollection<InteropForwarder> entries)
        {
            if (entries == null)
                throw new ArgumentNullException(ResourceStrings.GetString(27958));
            foreach (InteropForwarder entry in entries)
                RemoveEntry(entry);
        }
        /// <summary>
        /// Removes entries by name one at a time through RemoveEntryByName. A null collection
        /// throws before any removal.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RemoveEntriesByName(ICollection<string> entryNames)
        {
            if (entryNames == null)
                throw new ArgumentNullException(ResourceStrings.GetString(27958));
            foreach (string entryName in entryNames)
                RemoveEntryByName(entryName);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddFiles(IEnumerable<string> fileNames) => AddFilesInDirectory(fileNames, null);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateFiles(IEnumerable<string> fileNames) => UpdateFilesInDirectory(fileNames, null);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddFilesInDirectory(IEnumerable<string> fileNames, string directoryPathInArchive) => AddFilesCore(fileNames, false, directoryPathInArchive);
        /// <summary>
        /// Adds a batch of file names, checking isStopped before each one so a stop request set
        /// during an add ends the loop before the next file. AddFilesInDirectory always passes
        /// preserveDirHierarchy false, so only a direct caller reaches the first branch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AddFilesCore(IEnumerable<string> fileNames, bool preserveDirHierarchy, string directoryPathInArchive)
        {
            if (fileNames == null)
                throw new ArgumentNullException(ResourceStrings.GetString(27992));
            // isStopped is cleared here so the loops below stop only when it gets set while this
            // call is adding files. A value left set by an earlier call would otherwise end the
            // loop before the first file.
            isStopped = false;
            OnAddStarted();
            if (preserveDirHierarchy)
            {
                foreach (string fileName in fileNames)
                {
                    if (isStopped)
                    {
                        break;
                    }
                    if (directoryPathInArchive != null)
                    {
                        // Places the file under directoryPathInArchive plus the file's own
                        // directory part, and GetFullPath resolves that against the current
                        // working directory into an absolute path. For a bare name such as "b.txt"
                        // the directory part is empty, so the path is just directoryPathInArchive
                        // made absolute.
                        string path = Path.GetFullPath(Path.Combine(directoryPathInArchive, Path.GetDirectoryName(fileName)));
                        AddFileEntry(fileName, path);
                    }
                    else
                        AddFileEntry(fileName, null);
                }
            }
            else
            {
                foreach (string fileName in fileNames)
                {
                    if (isStopped)
                    {
                        break;
                    }
                    // Every file lands in the same archive directory; the file's own folder
                    // structure is not carried into the name.
                    AddFileEntry(fileName, directoryPathInArchive);
                }
            }
            // Completion is raised only if no add set isStopped. A run that stopped early raises the
            // start notification without a matching completion.
            if (!isStopped)
                OnAddCompleted();
        }
        /// <summary>
        /// Unlike AddFilesCore, this loop neither clears nor checks isStopped, so every name is
        /// processed and the completion notification is always raised unless an update throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateFilesInDirectory(IEnumerable<string> fileNames, string directoryPathInArchive)
        {
            if (fileNames == null)
                throw new ArgumentNullException(ResourceStrings.GetString(27992));
            OnAddStarted();
            foreach (string fileName in fileNames)
                UpdateFileInDirectory(fileName, directoryPathInArchive);
            OnAddCompleted();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateFile(string fileName) => UpdateFileInDirectory(fileName, null);
        /// <summary>
        /// Replaces a single file entry. The name is computed here only for the lookup and removal,
        /// and AddFileEntry computes it again from the same two arguments, so both steps refer to
        /// the same entry name.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateFileInDirectory(string fileName, string directoryPathInArchive)
        {
            string nameInArchive = (string)GetNameInArchive(fileName, directoryPathInArchive);
            if (FindByName(nameInArchive) != null)
                RemoveEntryByName(nameInArchive);
            return AddFileEntry(fileName, directoryPathInArchive);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateDirectory(string path) => UpdateDirectoryInDirectory(path, null);
        /// <summary>
        /// This differs from AddDirectoryInDirectory only in passing EntryFlags.Update instead of
        /// EntryFlags.None.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateDirectoryInDirectory(string path, string directoryPathInArchive) => AddDirectoryCore(path, directoryPathInArchive, EntryFlags.Update);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateItem(string itemName) => UpdateItemInDirectory(itemName, null);
        /// <summary>
        /// A path that exists as a file is checked first and updated as a file. Only otherwise is
        /// it tried as a directory. A path that is neither throws FileNotFoundException with the
        /// item name in the message.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void UpdateItemInDirectory(string itemName, string directoryPathInArchive)
        {
            if (FileExists(itemName))
                UpdateFileInDirectory(itemName, directoryPathInArchive);
            else if (DirectoryExists(itemName))
                UpdateDirectoryInDirectory(itemName, directoryPathInArchive);
            else
                throw new FileNotFoundException((string)FormatMessage(LookupString(27836), itemName));
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddTextEntry(string entryName, string content) => WriteTextEntry(entryName, content, (Encoding)GetDefaultEncoding());
        /// <summary>
        /// Encodes the text into a new MemoryStream and hands that stream to AddStreamEntry. The
        /// writer and the stream are not disposed here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder WriteTextEntry(string entryName, string content, Encoding encoding)
        {
            MemoryStream stream = new MemoryStream();
            StreamWriter writer = new StreamWriter(stream, encoding);
            WriteText(writer, content);
            FlushWriter(writer);
            // Writing leaves the stream position at its end, so it is rewound to offset 0 and the
            // entry's stream starts at the first written byte.
            SeekStream(stream, 0L, SeekOrigin.Begin);
            return AddStreamEntry(entryName, stream);
        }
        /// <summary>
        /// Wraps a caller-supplied stream in an entry. It stamps all three entry times before
        /// PrepareEntry, with GetCurrentTime called separately for each of the three values.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddStreamEntry(string entryName, Stream stream)
        {
            InteropForwarder entry = (InteropForwarder)CreateStreamEntry(entryName, stream);
            SetEntryTimes(entry, GetCurrentTime(), GetCurrentTime(), GetCurrentTime());
            if (IsVerbose())
                WriteStatusLine(GetStatusWriter(), LookupString(27928), entryName);
            return PrepareEntry(entry);
        }
        /// <summary>
        /// Unlike AddStreamEntry and AddEntryWithOptions, this path sets no entry times before
        /// PrepareEntry.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddEntryWithMode(string entryName, EntryMode mode)
        {
            InteropForwarder entry = (InteropForwarder)CreateWriterEntry(entryName, mode);
            if (IsVerbose())
                WriteStatusLine(GetStatusWriter(), LookupString(27928), entryName);
            return PrepareEntry(entry);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddEntryWithOptions(string entryName, CommandRunner runner, EntryFormat format)
        {
            InteropForwarder entry = (InteropForwarder)CreateOpenerEntry(entryName, runner, format);
            SetEntryTimes(entry, GetCurrentTime(), GetCurrentTime(), GetCurrentTime());
            if (IsVerbose())
                WriteStatusLine(GetStatusWriter(), LookupString(27928), entryName);
            return PrepareEntry(entry);
        }
        /// <summary>
        /// Attaches an entry that was created elsewhere. An entry whose Archive is already set is
        /// rejected with InvalidOperationException, so an entry cannot be claimed by a second
        /// archive. Unlike PrepareEntry, none of the archive-wide settings are copied onto it; it
        /// is only linked, registered under its path and announced.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AttachEntry(InteropForwarder entry)
        {
            if (entry.Archive != null)
                throw new InvalidOperationException(LookupString(28014));
            entry.Archive = new ArchiveReference(this);
            RegisterEntry((string)GetEntryPath(entry), entry);
            OnEntryAdded(entry);
        }
        /// <summary>
        /// Common last step of the file, stream, text, byte, mode and option adds. The archive
        /// reference and every archive-level setting are applied before RegisterEntry and
        /// OnEntryAdded, so handlers of the added notification see a fully configured entry. The
        /// same entry instance that came in is returned.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private InteropForwarder PrepareEntry(InteropForwarder entry)
        {
            entry.Archive = new ArchiveReference(this);
            SetEntryOptions(entry, GetOptionsSetting());
            SetEntryMode(entry, GetModeSetting());
            SetEntryToken(entry, GetTokenSetting());
            SetEntryFilter(entry, GetFilterSetting());
            SetEntryHandler(entry, GetHandlerSetting());
            SetEntryEncoding(entry, GetEncodingSetting());
            SetEntryFormat(entry, GetFormatSetting());
            // The label comes from the Owner property, while the owner comes from GetOwnerSetting.
            SetEntryLabel(entry, Owner);
            SetEntryOwner(entry, GetOwnerSetting());
            SetEntryHidden(entry, isHidden);
            SetEntryReadOnly(entry, isTemporary);
            RegisterEntry((string)GetEntryPath(entry), entry);
            OnEntryAdded(entry);
            return entry;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateTextEntry(string entryName, string content) => UpdateTextEntryWithEncoding(entryName, content, (Encoding)GetDefaultEncoding());
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateTextEntryWithEncoding(string entryName, string content, Encoding encoding)
        {
            ValidateEntryName(entryName);
            return WriteTextEntry(entryName, content, encoding);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateEntryWithMode(string entryName, EntryMode mode)
        {
            ValidateEntryName(entryName);
            return AddEntryWithMode(entryName, mode);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateEntryWithOptions(string entryName, CommandRunner runner, EntryFormat format)
        {
            ValidateEntryName(entryName);
            return AddEntryWithOptions(entryName, runner, format);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateStreamEntry(string entryName, Stream stream)
        {
            ValidateEntryName(entryName);
            return AddStreamEntry(entryName, stream);
        }
        /// <summary>
        /// Shared first step of the Update methods: it rejects an empty name, computes the archive
        /// name and removes any existing entry with it. Reassigning entryName here changes only the
        /// local copy, so the caller still adds the entry under the full name it passed in.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ValidateEntryName(string entryName)
        {
            // An empty name throws ArgumentNullException, so no lookup or removal happens for it.
            if (IsEmptyName(entryName))
                throw new ArgumentNullException(LookupString(28088));
            string directory = null;
            // Only a backslash triggers the split. When the name has one, its directory part and
            // file part are passed to GetNameInArchive separately, the same two-argument form
            // AddFileEntry uses. Without a backslash the directory stays null.
            if (IndexOfChar(entryName, '\\') != -1)
            {
                directory = (string)GetDirectoryPart(entryName);
                entryName = (string)GetFileNameOnly(entryName);
            }
            string nameInArchive = (string)GetNameInArchive(entryName, directory);
            // The Update variants replace an entry with the same name rather than adding a
            // second one.
            if (FindByName(nameInArchive) != null)
                RemoveEntryByName(nameInArchive);
        }
        /// <summary>
        /// A null array throws ArgumentException, while an empty array is accepted and yields an
        /// entry over an empty stream.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddBytesEntry(string entryName, byte[] content)
        {
            if (content == null)
                throw new ArgumentException(LookupString(28110), LookupString(28138));
            return AddStreamEntry(entryName, new MemoryStream(content));
        }
        /// <summary>
        /// ValidateEntryName runs before AddBytesEntry checks content, so with null content an
        /// existing entry of that name has already been removed when the exception is thrown.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder UpdateBytesEntry(string entryName, byte[] content)
        {
            ValidateEntryName(entryName);
            return AddBytesEntry(entryName, content);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddDirectory(string path) => AddDirectoryInDirectory(path, null);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddDirectoryInDirectory(string path, string directoryPathInArchive) => AddDirectoryCore(path, directoryPathInArchive, EntryFlags.None);
        /// <summary>
        /// Builds a directory entry by name only, without reading anything from disk and without
        /// going through PrepareEntry. Of the archive settings, only encoding, format, the hidden
        /// flag and the isTemporary flag are applied, and all three times are set. Options, mode,
        /// token, filter, handler, label and owner are left unset.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public InteropForwarder AddDirectoryByName(string name)
        {
            InteropForwarder entry = (InteropForwarder)CreateEmptyEntry(name);
            entry.Archive = new ArchiveReference(this);
            MakeDirectoryEntry(entry);
            SetEntryEncoding(entry, GetEncodingSetting());
            SetEntryFormat(entry, GetFormatSetting());
            SetEntryTimes(entry, GetCurrentTime(), GetCurrentTime(), GetCurrentTime());
            SetEntryHidden(entry, isHidden);
            SetEntryReadOnly(entry, isTemporary);
            // The entry is marked Virtual, which distinguishes it from directory entries produced
            // by AddDirectoryCore's walk.
            entry.Attribute = EntryAttribute.Virtual;
            RegisterEntry((string)GetEntryPath(entry), entry);
            OnEntryAdded(entry);
            return entry;
        }
        /// <summary>
        /// Shared path of AddDirectoryInDirectory and UpdateDirectoryInDirectory. The flags value
        /// is the only difference between them, and it is passed through unchanged to WalkDirectory
        /// along with the fixed arguments true and 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private InteropForwarder AddDirectoryCore(string path, string directoryPathInArchive, EntryFlags flags)
        {
            // A null directory becomes "", so WalkDirectory never receives null.
            if (directoryPathInArchive == null)
                directoryPathInArchive = "";
            return WalkDirectory(path, directoryPathInArchive, flags, true, 0);
        }
    }
}
