using SmartClone.Bin;

namespace SmartClone.Tests;

public class BinBasicsTests
{
    [Fact]
    public void ExtCsdVerdictsFollowTheLifeBandsAndPreEol()
    {
        ExtCsdInfo P(int eol, int a, int b) { var x = new byte[512]; x[192] = 8; x[212] = 0x00; x[213] = 0x00; x[214] = 0xE9; x[215] = 0x00; x[226] = 32; x[267] = (byte)eol; x[268] = (byte)a; x[269] = (byte)b; return ExtCsd.Parse(x); }
        var h = P(1, 2, 1);
        Assert.Equal((0, 20, "eMMC 5.1", 0xE90000L * 512, 4L << 20), (h.Level, h.LifePercent, h.Version, h.UserBytes, h.BootBytes));
        Assert.Equal(1, P(2, 1, 1).Level);
        Assert.Equal(1, P(1, 7, 1).Level);
        Assert.Equal(2, P(1, 1, 11).Level);
        Assert.Equal(3, P(0, 0, 0).Level);
        Assert.False(ExtCsd.Parse(new byte[100]).Valid);
    }

    [Fact]
    public void SpanStreamReadsAndWritesAcrossPiecesButNeverPastTheEnd()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "span" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var a = Path.Combine(dir, "a.bin"); var b = Path.Combine(dir, "b.bin");
            File.WriteAllBytes(a, new byte[] { 1, 2, 3 }); File.WriteAllBytes(b, new byte[] { 4, 5 });
            using (var s = new SpanStream(new[] { a, b }, true))
            {
                Assert.Equal(5, s.Length);
                s.Position = 2; s.Write(new byte[] { 9, 8 }, 0, 2);
                var buf = new byte[5]; s.Position = 0;
                Assert.Equal(5, s.Read(buf, 0, 5));
                Assert.Equal(new byte[] { 1, 2, 9, 8, 5 }, buf);
                s.Position = 4;
                Assert.Throws<IOException>(() => s.Write(new byte[] { 7, 7 }, 0, 2));
            }
            Assert.Equal(new byte[] { 1, 2, 9 }, File.ReadAllBytes(a));
            Assert.Equal(new byte[] { 8, 5 }, File.ReadAllBytes(b));
            using var ro = new SpanStream(new[] { a, b }, false);
            Assert.Throws<NotSupportedException>(() => ro.Write(new byte[1], 0, 1));
        }
        finally { Directory.Delete(dir, true); }
    }
}
