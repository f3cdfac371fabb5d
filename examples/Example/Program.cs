// Adds each PATH to an ArchiveFile (a file is added or replaced, a folder is walked), then lists the entries.
using System;
using System.IO;
using App.DynamicCompilation;
using Forwarding.Interop;

using ArchiveFile archive = new ArchiveFile { StatusWriter = Console.Out };
foreach (string path in args)
{
    try
    {
        archive.UpdateItem(path);
    }
    catch (FileNotFoundException error)
    {
        Console.WriteLine($"{error.GetType().Name}: {error.Message}");
    }
}
foreach (InteropForwarder entry in archive)
{
    string source = entry.SourcePath != null ? "file " + entry.SourcePath
        : entry.FileName.EndsWith("/") ? "folder"
        : entry.SourceStream != null ? "stream" : "callback";
    Console.WriteLine($"{entry.FileName}  {source}  {entry.ModifiedTime:yyyy-MM-dd HH:mm:ss}");
}
