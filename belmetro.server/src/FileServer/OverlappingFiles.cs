/*
 * Source and destination file lists, each starting empty rather than null.
 */
using System.Collections.Generic;
using System.IO;

namespace belmetro.server.FileServer;

public class OverlappingFiles
{
    public List<FileInfo> SourceFiles { get; set; } = new();

    public List<FileInfo> DestinationFiles { get; set; } = new();
}
