/*
 * Plain data types describing clipboard files: each item's name, source path, size and directory
 * flag, grouped in a manifest with a staging directory and creation time.
 */
using System;
using System.Collections.Generic;

namespace Ozeki.Ext.EvsaZa.ClipboardFile
{
    public sealed class ClipboardFileItem
    {
        public string Name { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public long Size { get; set; }
        public bool IsDirectory { get; set; }
    }

    public sealed class ClipboardFileManifest
    {
        public string StagingDirectory { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public List<ClipboardFileItem> Items { get; set; } = new();
    }
}
