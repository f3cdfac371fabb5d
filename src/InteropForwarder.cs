using System;
using System.IO;
using System.Text;
using App.DynamicCompilation;

namespace Forwarding.Interop
{
    /// <summary>One entry of an ArchiveFile: its name, times, content source and the settings copied from the archive.</summary>
    internal sealed class InteropForwarder
    {
        public InteropForwarder(string fileName) => FileName = fileName;
        public ArchiveReference Archive { get; set; }
        public EntryAttribute Attribute { get; set; }
        public string FileName { get; set; }
        public DateTime ModifiedTime { get; set; }
        public DateTime AccessedTime { get; set; }
        public DateTime CreatedTime { get; set; }
        public string SourcePath { get; set; }
        public Stream SourceStream { get; set; }
        public EntryMode ContentWriter { get; set; }
        public CommandRunner ContentOpener { get; set; }
        public EntryFormat ContentCloser { get; set; }
        public string Options { get; set; }
        public string Mode { get; set; }
        public string Token { get; set; }
        public string Filter { get; set; }
        public string Handler { get; set; }
        public Encoding Encoding { get; set; }
        public string Format { get; set; }
        public string Label { get; set; }
        public string Owner { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
    }

    /// <summary>Binds an entry to the archive it was made with.</summary>
    internal sealed class ArchiveReference
    {
        public ArchiveReference(ArchiveFile archive) => Archive = archive;
        public ArchiveFile Archive { get; }
    }

    internal enum EntryAttribute { None, Virtual }

    /// <summary>How the folder walk takes each file: None adds it, Update replaces a same-named entry.</summary>
    internal enum EntryFlags { None, Update }

    /// <summary>Writes an entry's content into the stream.</summary>
    internal delegate void EntryMode(string entryName, Stream stream);

    /// <summary>Opens the stream that holds an entry's content.</summary>
    internal delegate Stream CommandRunner(string entryName);

    /// <summary>Is handed back the stream that a CommandRunner opened, once it is done with.</summary>
    internal delegate void EntryFormat(string entryName, Stream stream);
}
