/*
 * Data holders for an eMMC copy: EcSet is a set of source dump files, EcChip holds chip sizes and
 * ids, and EcJob is one target file built from byte ranges (EcSeg) of other files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartClone.Bin
{
    public sealed class EcSet
    {
        public List<string> User = new List<string>();
        public string Boot1, Boot2, ExtCsd, Rpmb;
        public bool IsRt809h;
        public bool IsEasyJtag;

        /// <summary>
        /// When both flags are true, Rt809h wins.
        /// </summary>
        public EcFmt SourceFmt => IsRt809h ? EcFmt.Rt809h : IsEasyJtag ? EcFmt.EasyJtag : EcFmt.Ufi;
        /// <summary>
        /// Sums EmmcConvert.Size over every user-area file.
        /// </summary>
        public long UserBytes => User.Sum(f => EmmcConvert.Size(f));
    }

    public sealed class EcChip
    {
        public long UserBytes, BootBytes, RpmbBytes;
        public string Cid = "", Csd = "", Maker = "", Product = "";
        public int Rev;
        public int FileSize;
        // unique-id of the chip (the CID serial)
        public string Serial => Cid != null && Cid.Length >= 28 ? Cid.Substring(20, 8).ToUpperInvariant() : "";
    }

    public sealed class EcSeg
    {
        public string Path;
        public long Offset;
        public long Length;
    }

    public sealed class EcJob
    {
        public List<EcSeg> From = new List<EcSeg>();
        public string To;
        /// <summary>
        /// The total of the segment lengths, i.e. the size of the target file.
        /// </summary>
        public long Bytes => From.Sum(s => s.Length);
        public bool Move;             // move the file instead of copying it
        public string Text;
    }
}
