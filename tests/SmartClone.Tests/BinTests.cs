using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;
using SmartClone.Bin;

namespace SmartClone.Tests;

public class BinTests : IDisposable
{
    // ------------------------------------------------ images the tests build
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bintest_" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static void Put(byte[] b, int o, long v, int n) { for (int i = 0; i < n; i++) b[o + i] = (byte)(v >> 8 * i); }

    static byte[] Fill(int n, byte v) => Enumerable.Repeat(v, n).ToArray();

    /// <summary>1 MB ext4 (label sys) holding etc/hosts.txt and a symlink, made by mke2fs -d.</summary>
    static byte[] Ext4(string dir)
    {
        var root = Path.Combine(dir, "root");
        Directory.CreateDirectory(Path.Combine(root, "etc"));
        File.WriteAllText(Path.Combine(root, "etc", "hosts.txt"), "hello\n");
        var img = Path.Combine(dir, "fs.ext4");
        var p = Process.Start(new ProcessStartInfo("sh", $"-c \"ln -s etc/hosts.txt '{root}/link' && mke2fs -q -F -t ext4 -L sys -d '{root}' '{img}' 1024k\"")
        { UseShellExecute = false, RedirectStandardOutput = true });
        p.StandardOutput.ReadToEnd(); p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return File.ReadAllBytes(img);
    }

    /// <summary>Protective MBR, GPT header at LBA 1, named entries at LBA 2, partition data.</summary>
    static string Gpt(string path, int size, params (string Name, int Lba, int Count, byte[] Data)[] parts)
    {
        var d = new byte[size];
        d[450] = 0xEE; Put(d, 454, 1, 4); Put(d, 458, size / 512 - 1, 4); d[510] = 0x55; d[511] = 0xAA;
        for (int i = 0; i < parts.Length; i++)
        {
            int o = 1024 + 128 * i;
            new Guid("0FC63DAF-8483-4772-8E79-3D69D8477DE4").ToByteArray().CopyTo(d, o);
            Guid.NewGuid().ToByteArray().CopyTo(d, o + 16);
            Put(d, o + 32, parts[i].Lba, 8); Put(d, o + 40, parts[i].Lba + parts[i].Count - 1, 8);
            Encoding.Unicode.GetBytes(parts[i].Name).CopyTo(d, o + 56);
            parts[i].Data?.CopyTo(d, parts[i].Lba * 512);
        }
        Encoding.ASCII.GetBytes("EFI PART").CopyTo(d, 512);
        Put(d, 520, 0x10000, 4); Put(d, 524, 92, 4); Put(d, 536, 1, 8); Put(d, 544, size / 512 - 1, 8);
        Put(d, 552, 34, 8); Put(d, 560, size / 512 - 34, 8); Put(d, 584, 2, 8); Put(d, 592, 128, 4); Put(d, 596, 128, 4);
        Put(d, 600, Bs.Crc32(Bs.Slice(d, 1024, 128 * 128)), 4);
        Put(d, 528, Bs.Crc32(Bs.Slice(d, 512, 92)), 4);
        File.WriteAllBytes(path, d);
        return path;
    }

    static void Sha(byte[] b, int at, int size)
    {
        using var sha = SHA256.Create();
        sha.ComputeHash(b, 0, size).CopyTo(b, at);
    }

    /// <summary>An Android super partition: LP geometry (+backup) and metadata slot (+backup).
    /// Each logical partition lists its extents as start sector, sector count pairs.</summary>
    static byte[] Super(int size, params (string Name, int[] Ext)[] parts)
    {
        var d = new byte[size];
        var geo = new byte[52];
        Put(geo, 0, 0x616c4467, 4); Put(geo, 4, 52, 4); Put(geo, 40, 4096, 4); Put(geo, 44, 1, 4); Put(geo, 48, 4096, 4);
        Sha(geo, 8, 52);
        geo.CopyTo(d, 4096); geo.CopyTo(d, 8192);
        int ne = parts.Sum(p => p.Ext.Length / 2), eo = 52 * parts.Length, go = eo + 24 * ne, bo = go + 48, e = 0;
        var tb = new byte[bo + 64];
        for (int i = 0; i < parts.Length; i++)
        {
            Encoding.ASCII.GetBytes(parts[i].Name).CopyTo(tb, 52 * i);
            Put(tb, 52 * i + 40, e, 4); Put(tb, 52 * i + 44, parts[i].Ext.Length / 2, 4);
            for (int k = 0; k < parts[i].Ext.Length; k += 2, e++)
            { Put(tb, eo + 24 * e, parts[i].Ext[k + 1], 8); Put(tb, eo + 24 * e + 12, parts[i].Ext[k], 8); }
        }
        Encoding.ASCII.GetBytes("default").CopyTo(tb, go);
        Put(tb, bo + 16, size, 8); Encoding.ASCII.GetBytes("super").CopyTo(tb, bo + 24);
        var h = new byte[128 + tb.Length];
        Put(h, 0, 0x414c5030, 4); Put(h, 4, 10, 2); Put(h, 8, 128, 4); Put(h, 44, tb.Length, 4);
        Put(h, 84, parts.Length, 4); Put(h, 88, 52, 4); Put(h, 92, eo, 4); Put(h, 96, ne, 4); Put(h, 100, 24, 4);
        Put(h, 104, go, 4); Put(h, 108, 1, 4); Put(h, 112, 48, 4); Put(h, 116, bo, 4); Put(h, 120, 1, 4); Put(h, 124, 64, 4);
        tb.CopyTo(h, 128);
        using (var sha = SHA256.Create()) sha.ComputeHash(tb).CopyTo(h, 48);
        Sha(h, 12, 128);
        h.CopyTo(d, 12288); h.CopyTo(d, 16384);
        return d;
    }

    // ----------------------------------------------------------- Bin Studio
    [Fact]
    public void GptImage_LoadGetBrowseExtractReplaceErase()
    {
        var ext = Ext4(_dir);
        var img = new EmmcImage(Gpt(Path.Combine(_dir, "dump.bin"), 4 << 20,
            ("boot", 2048, 1024, Encoding.ASCII.GetBytes("ANDROID!")), ("system", 3072, 2048, ext), ("userdata", 5120, 2048, null))).Load();
        Assert.Equal("GPT", img.Scheme);
        Assert.Equal(new[] { "boot", "system", "userdata" }, img.Partitions.Select(p => p.Name));
        Assert.Equal(new[] { "Android boot image", "ext4 'sys'", "empty (all 0x00)" }, img.Partitions.Select(p => p.Content));
        var sys = img.Get(2);
        Assert.Equal(("P2", 3072L * 512, 1L << 20, "Linux filesystem"), (sys.Label, sys.Offset, sys.Size, sys.PType));
        Assert.Contains("P7 does not exist", Assert.Throws<ImageError>(() => img.Get(7)).Message);

        var fs = new ExtFs((o, n) => img.Read(sys.Offset + o, n), sys.Size);
        var root = fs.ListDir(2).ToDictionary(x => x.Name, x => x.Inode);
        var hosts = fs.ListDir(root["etc"]).Single(x => x.Name == "hosts.txt");
        Assert.Equal("hello\n", Encoding.ASCII.GetString(fs.ReadFile(fs.Inode(hosts.Inode))));
        Assert.Equal("etc/hosts.txt", fs.ReadLink(fs.Inode(root["link"])));

        // ext2 sparse file: no single-indirect block (a hole), so block 268 lies behind the double-indirect one
        string sp = Directory.CreateDirectory(Path.Combine(_dir, "sparse")).FullName, big = Path.Combine(sp, "big.bin");
        using (var s = File.Create(big)) { s.Write(Fill(12 << 10, 1), 0, 12 << 10); s.Seek(268 << 10, SeekOrigin.Begin); s.Write(Fill(1024, 2), 0, 1024); }
        var mk = Process.Start(new ProcessStartInfo("mke2fs", $"-q -F -t ext2 -b 1024 -d {sp} {sp}.img 1024k") { UseShellExecute = false, RedirectStandardOutput = true });
        mk.StandardOutput.ReadToEnd(); mk.WaitForExit();
        var e2 = File.ReadAllBytes(sp + ".img");
        var fs2 = new ExtFs((o, n) => Bs.Slice(e2, (int)o, n), e2.Length);
        Assert.Equal(File.ReadAllBytes(big), fs2.ReadFile(fs2.Inode(fs2.ListDir(2).Single(x => x.Name == "big.bin").Inode)));

        string saved = Path.Combine(_dir, "system.img"), small = Path.Combine(_dir, "small.bin"), bak = Path.Combine(_dir, "boot.bak");
        Assert.Equal(1L << 20, img.Extract(sys, saved));
        Assert.Equal(ext, File.ReadAllBytes(saved));
        File.WriteAllBytes(small, new byte[] { 1, 2, 3 });
        Assert.Equal(3, img.Replace(img.Get(1), small, backupTo: bak));
        Assert.Equal(new byte[] { 1, 2, 3, 0, 0 }, img.Read(2048 * 512, 5));
        Assert.Equal("ANDROID!", Encoding.ASCII.GetString(File.ReadAllBytes(bak), 0, 8));
        Assert.Contains("too big", Assert.Throws<ImageError>(() => img.Replace(img.Get(1), saved)).Message);
        Assert.Equal(1L << 20, img.Erase(sys));
        Assert.True(img.Read(sys.Offset, 1 << 20).All(b => b == 0));
    }

    [Fact]
    public void GptImage_DiagnoseReportsAndRecoveryWithoutTable()
    {
        var path = Gpt(Path.Combine(_dir, "dump.bin"), 4 << 20,
            ("boot", 2048, 1024, null), ("system", 3072, 2048, Ext4(_dir)), ("userdata", 5120, 2048, null));
        var img = new EmmcImage(path).Load();
        Assert.Contains("GPT header     1 hit(s): 0x200", img.Diagnose());

        var (json, txt) = BsReports.Write(img);
        Assert.Contains("\"name\": \"system\"", File.ReadAllText(json));
        var rep = LayoutReport.Read(txt);
        Assert.Equal(("table", (long?)(4 << 20)), (rep.Kind, rep.DeclaredSize));
        Assert.Equal(img.Partitions.Select(p => (p.Name, p.Offset, p.Size)), rep.Rows.Select(r => (r.Name, r.Offset, r.Size)));

        using (var f = new FileStream(path, FileMode.Open)) { f.Position = 512; f.Write(new byte[33 * 512], 0, 33 * 512); }
        var fromReport = new EmmcImage(path).Load();
        Assert.Equal("layout report", fromReport.Scheme);
        Assert.Equal(img.Partitions.Select(p => p.Offset), fromReport.Partitions.Select(p => p.Offset));

        File.Delete(txt);
        var deep = new EmmcImage(path).Load(deep: true);
        Assert.StartsWith("SIGNATURE SCAN", deep.Scheme);
        var sys = deep.Partitions.Single(p => p.PType == "ext2/3/4");
        Assert.Equal(("sys", 3072L * 512, 1L << 20), (sys.Name, sys.Offset, sys.Size));
    }

    [Fact]
    public void MbrImage_PrimaryAndLogicalPartitions()
    {
        var d = new byte[4 << 20];
        foreach (var (i, type, start, count) in new[] { (0, 0x83, 2048, 2048), (1, 0x0C, 4096, 1024), (2, 0x05, 5120, 2048) })
        { d[446 + 16 * i + 4] = (byte)type; Put(d, 446 + 16 * i + 8, start, 4); Put(d, 446 + 16 * i + 12, count, 4); }
        d[5120 * 512 + 450] = 0x83; Put(d, 5120 * 512 + 454, 8, 4); Put(d, 5120 * 512 + 458, 1000, 4);
        d[510] = d[5120 * 512 + 510] = 0x55; d[511] = d[5120 * 512 + 511] = 0xAA;
        Ext4(_dir).CopyTo(d, 2048 * 512);
        File.WriteAllBytes(Path.Combine(_dir, "mbr.bin"), d);
        var img = new EmmcImage(Path.Combine(_dir, "mbr.bin")).Load();
        Assert.Equal("MBR/DOS", img.Scheme);
        Assert.Equal(new[] { "partition1:Linux", "partition2:FAT32 LBA", "partition3:Extended", "logical1:Linux" },
                     img.Partitions.Select(p => p.Name + ":" + p.PType));
        Assert.Equal((5128L * 512, 1000L * 512, "EBR"), (img.Get(4).Offset, img.Get(4).Size, img.Get(4).Scheme));
        Assert.Equal("ext4 'sys'", img.Get(1).Content);
    }

    [Fact]
    public void SuperPartition_ListsLogicalPartitionsFromLpMetadata()
    {
        var sup = Super(2 << 20, ("system_a", new[] { 2048, 512 }), ("vendor_a", new[] { 2560, 64, 3000, 64 }), ("product_b", new int[0]));
        var path = Gpt(Path.Combine(_dir, "super.bin"), 4 << 20, ("super", 2048, 4096, sup));
        var img = new EmmcImage(path).Load();
        var sys = img.Partitions.Single(p => p.Name == "system_a");
        Assert.Equal(("SUPER", 2048 * 512 + (1L << 20), 512L * 512), (sys.Scheme, sys.Offset, sys.Size));
        Assert.Equal("Android super - 2 logical partition(s)", img.Get(1).Content);
        Assert.Contains(img.Notes, n => n.Contains("vendor_a (2 pieces)"));

        foreach (var (at, listed) in new[] { (12288, true), (16384, false) })   // primary metadata damaged: the backup is used
        {
            using (var f = new FileStream(path, FileMode.Open)) { f.Position = 2048 * 512 + at + 100; f.WriteByte(0xFF); }
            Assert.Equal(listed, new EmmcImage(path).Load().Partitions.Any(p => p.Name == "system_a"));
        }
    }

    // --------------------------------------------------------- Netflix Fixer, RPMB
    [Fact]
    public void CertCopy_ComparesAndCopiesCertificatePartitionsByName()
    {
        EmmcImage Img(string name, byte cert, byte perm) => new EmmcImage(Gpt(Path.Combine(_dir, name), 2 << 20,
            ("tvcertificate", 2048, 256, Fill(256 * 512, cert)), ("perm", 2304, 256, Fill(256 * 512, perm)), ("system", 2560, 256, null))).Load();
        var oldImg = Img("old.bin", 0xA5, 0x11);
        var newImg = Img("new.bin", 0x5A, 0x00);
        var rows = CertCopy.Match(oldImg, newImg, CertCopy.ParseNames(CertCopy.DefaultNames));
        CertCopy.Compare(oldImg, newImg, rows, CertCopy.CompareLimit, null);
        Assert.Equal(new[] { "tvcertificate:different - copy from old", "perm:new is EMPTY - copy from old", "system:OLD BACKUP IS EMPTY here - nothing to restore" },
                     rows.Select(r => r.Name + ":" + r.Status));
        Assert.Contains("EMPTY", Assert.Throws<ImageError>(() => CertCopy.Copy(oldImg, newImg, rows, Path.Combine(_dir, "bk"), _ => { }, null, null)).Message);

        var res = CertCopy.Copy(oldImg, newImg, rows.Where(r => r.IsCert).ToList(), Path.Combine(_dir, "bk"), _ => { }, null, null);
        Assert.Equal(new[] { "tvcertificate", "perm" }, res.Copied);
        Assert.True(newImg.Read(2048 * 512, 512 * 512).SequenceEqual(oldImg.Read(2048 * 512, 512 * 512)));
        Assert.Equal(0x5A, File.ReadAllBytes(Path.Combine(_dir, "bk", "tvcertificate.new-before.img"))[0]);
        Assert.Throws<ImageError>(() => CertCopy.Copy(newImg, new EmmcImage(newImg.Path), rows, _dir, _ => { }, null, null));
    }

    [Fact]
    public void RpmbRepair_ClearsOpteeInANewCopyOnly()
    {
        var src = new EmmcImage(Gpt(Path.Combine(_dir, "tv.bin"), 2 << 20,
            ("optee", 2048, 256, Fill(256 * 512, 0x77)), ("system", 2304, 256, Fill(256 * 512, 0x33)))).Load();
        var parts = RpmbRepair.Find(src);
        Assert.Equal("optee", parts.Single().Name);
        Assert.Contains("NEW file", Assert.Throws<ImageError>(() => RpmbRepair.Repair(src, src.Path, parts, null, null, null)).Message);
        var r = RpmbRepair.Repair(src, Path.Combine(_dir, "fixed.bin"), parts, null, null, null);
        Assert.Equal(new[] { "optee" }, r.Cleared);
        byte[] before = File.ReadAllBytes(src.Path), after = File.ReadAllBytes(r.OutPath);
        Assert.True(after.Skip(2048 * 512).Take(256 * 512).All(b => b == 0));
        Assert.Equal(0x77, before[2048 * 512]);
        Assert.True(after.Take(2048 * 512).Concat(after.Skip(2304 * 512)).SequenceEqual(before.Take(2048 * 512).Concat(before.Skip(2304 * 512))));
    }

    // ------------------------------------------------------------ eMMC Converter
    [Fact]
    public void EmmcConvert_Rt809hToEasyJtagToUfiAndBackSplit()
    {
        var user = new byte[64 << 10];
        new Random(1).NextBytes(user);
        var bin = Path.Combine(_dir, "rt", "tv.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(bin));
        File.WriteAllBytes(bin, user);
        File.WriteAllBytes(bin + ".BOOT1", Fill(128 << 10, 1));
        File.WriteAllBytes(bin + ".BOOT2", Fill(128 << 10, 2));
        var csd = new byte[512]; Put(csd, 212, user.Length / 512, 4); csd[226] = 1;
        File.WriteAllBytes(bin + ".EXT_CSD", csd);

        var set = EmmcConvert.FromRt809h(bin);
        var chip = EmmcConvert.ReadChip(set.ExtCsd);
        Assert.Equal(EcFmt.Rt809h, set.SourceFmt);
        Assert.Equal("User area: 64.00 KB - the full chip.", EmmcConvert.Check(set, chip).Single());

        string ej = Path.Combine(_dir, "ej"), ufi = Path.Combine(_dir, "ufi"), rt2 = Path.Combine(_dir, "rt2");
        EmmcConvert.Run(EmmcConvert.Plan(set, EcFmt.EasyJtag, ej, "TV", false, false, chip), null, null);
        Assert.True(File.Exists(Path.Combine(ej, "EMMC_TV_ROM1_000000000000_000000010000.bin")));
        var ejSet = EmmcConvert.FromEasyJtagFolder(ej);
        Assert.Equal(EcFmt.EasyJtag, ejSet.SourceFmt);

        EmmcConvert.Run(EmmcConvert.Plan(ejSet, EcFmt.Ufi, ufi, "", false, false, chip), null, null);
        var ufiSet = EmmcConvert.FromUfiFolder(ufi);
        Assert.Equal(user, File.ReadAllBytes(ufiSet.User.Single()));
        Assert.Equal(2, File.ReadAllBytes(ufiSet.Boot2)[0]);
        Assert.Contains("overwrite", EmmcConvert.Refuse(EmmcConvert.Plan(ufiSet, EcFmt.Ufi, ufi, "", false, false), _ => -1));

        EmmcConvert.Run(EmmcConvert.Plan(ufiSet, EcFmt.Rt809h, rt2, "TV", false, true, chip, 16384), null, null);
        var split = new EmmcImage(Path.Combine(rt2, "TV.BIN"));
        Assert.Equal((4, (long)user.Length), (split.Files.Count, split.FileSize));
        Assert.Equal(user.Skip(16000).Take(1000), split.Read(16000, 1000));
    }

    // ----------------------------------------------------------------- Amlogic logo
    static byte[] Bmp(int w, int h, Color c)
    {
        using var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(b)) g.Clear(c);
        using var ms = new MemoryStream();
        b.Save(ms, ImageFormat.Bmp);
        return ms.ToArray();
    }

    /// <summary>An 8-bit BMP in black, its palette black, red, green, blue.</summary>
    static byte[] Bmp8(int w, int h)
    {
        int off = 54 + 256 * 4;
        var b = new byte[off + (w + 3 & ~3) * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        foreach (var (o, v, n) in new[] { (2, b.Length, 4), (10, off, 4), (14, 40, 4), (18, w, 4), (22, h, 4), (26, 1, 2), (28, 8, 2) }) Put(b, o, v, n);
        new byte[] { 0, 0, 255, 0, 0, 255, 0, 0, 255 }.CopyTo(b, 58);
        return b;
    }

    static byte[] AmlRes(params (string, byte[])[] items)
    {
        var d = new byte[4096];
        Encoding.ASCII.GetBytes("AML_RES!").CopyTo(d, 8);
        Put(d, 20, items.Length, 4); Put(d, 24, 16, 4);
        for (int i = 0, off = 256; i < items.Length; off += items[i].Item2.Length + 15 & ~15, i++)
        {
            Put(d, 64 + 64 * i + 8, items[i].Item2.Length, 4); Put(d, 64 + 64 * i + 12, off, 4);
            Encoding.ASCII.GetBytes(items[i].Item1).CopyTo(d, 64 + 64 * i + 32);
            items[i].Item2.CopyTo(d, off);
        }
        return d;
    }

    [Fact]
    public void AmlLogo_ReplacesTheBootupItemOfAnAmlResImage()
    {
        var items = new[] { ("logo", Bmp(8, 4, Color.Blue)), ("bootup", Bmp(8, 4, Color.Green)) };
        var d = AmlRes(items);
        var png = Path.Combine(_dir, "red.png");
        using (var b = new Bitmap(16, 8)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Red); b.Save(png, ImageFormat.Png); }

        var parsed = AmlLogo.Parse(d);
        Assert.Equal(new[] { "logo", "bootup" }, parsed.Select(x => x.Name));
        Assert.Equal("bootup", AmlLogo.PickLogo(d, parsed).Name);
        var outd = AmlLogo.ReplaceImage(d, png);
        var got = AmlLogo.Parse(outd);
        Assert.Equal(items[0].Item2, Bs.Slice(outd, got[0].Offset, got[0].Size));
        using (var bmp = AmlLogo.GetItemImage(outd, got[1]))
            Assert.Equal((8, 4, Color.Red.ToArgb()), (bmp.Width, bmp.Height, bmp.GetPixel(4, 2).ToArgb()));
        Assert.Equal(Bs.Crc32(Bs.Slice(outd, 4, outd.Length - 4)), BitConverter.ToUInt32(outd, 0));
        Assert.Throws<Exception>(() => AmlLogo.ReplaceImage(new byte[128], png));

        var d8 = AmlRes(("bootup", Bmp8(8, 4)));      // an 8-bit logo takes the nearest colours of its own palette
        var out8 = AmlLogo.ReplaceImage(d8, png);
        using (var bmp = AmlLogo.GetItemImage(out8, AmlLogo.Parse(out8)[0]))
            Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(4, 2).ToArgb());
    }
}
