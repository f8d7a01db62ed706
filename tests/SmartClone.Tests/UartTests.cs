using System.IO;
using System.Text;
using SmartClone.App;
using SmartClone.Protocol;

namespace SmartClone.Tests;

[Collection("programmer")]
public class UartTests(ProgrammerStandIn box)
{
    // Opens the UART bridge (the board powers up) and taps ENTER until the U-Boot prompt shows.
    static string BreakIn(CdcProgrammer p)
    {
        Assert.True(p.UartStart(115200));
        var text = new StringBuilder();
        for (int i = 0; i < 100 && !text.ToString().EndsWith("T950X4T# "); i++)
        {
            if (text.ToString().Contains("autoboot")) p.UartTx(new byte[] { 13 });
            text.Append(Encoding.ASCII.GetString(p.UartReadFramesFast(100)));
        }
        return text.ToString();
    }

    [Fact]
    public void UartStartBringsTheBootLogAndAConsole()
    {
        var p = box.Connect();
        string log = BreakIn(p);
        Assert.Contains("U-Boot 2015.01", log);
        Assert.EndsWith("T950X4T# ", log);
        Assert.True(p.UartDataFrames > 0);
        while (p.UartReadFramesFast(300).Length > 0) { }   // echoes of the extra taps, then silence
        Assert.True(p.UartStop());
        p.Disconnect();
    }

    [Fact]
    public void PartitionWrittenOverYmodemReadsBack()
    {
        var p = box.Connect();
        BreakIn(p);
        var data = new byte[5000];
        new Random(4).NextBytes(data);
        var pct = new List<int>();
        var x = new UartXfer(p) { Progress = pct.Add };
        Assert.True(x.WritePartition("loady 0x1080000", data, "vbmeta_b.img", "store write vbmeta_b 0x1080000 0 0x1388"));
        Assert.Equal(100, pct.Last());
        Assert.Equal(data, x.ReadPartition("store read vbmeta_b 0x3000000 0 0x1388", 0x3000000, data.Length));
        // reads and writes past the partition's end are refused by the board
        Assert.Throws<IOException>(() => x.ReadPartition("store read vbmeta_b 0x3000000 0x1ff000 0x1388", 0x3000000, data.Length));
        Assert.False(x.WritePartition("loady 0x1080000", data, "vbmeta_b.img", "store write vbmeta_b 0x1080000 0x1ff000 0x1388"));
        p.UartStop();
        p.Disconnect();
    }

    [Fact]
    public void SessionIsRecordedWithItsBoardResult()
    {
        string dir = Path.Combine(Path.GetTempPath(), "uart-sessions-" + Guid.NewGuid().ToString("N"));
        var rec = new UartSessionRecorder(dir, null) { Baud = 115200, ToolSerial = "SC2-0417-2291" };
        rec.Start();
        rec.OnRx("U-Boot 2015.01\r\nHit any key to stop autoboot:  2\r\n", 48);
        rec.OnTx(new byte[] { 13 });
        Assert.True(rec.Finish("closed"));
        Assert.Equal(2, rec.LinesRx);
        Assert.Contains("[tx +", File.ReadAllText(Path.Combine(dir, rec.SessionId + ".log")));
        var meta = (Dictionary<string, object>)SmartClone.Hex.MiniJson.Parse(File.ReadAllText(Path.Combine(dir, rec.SessionId + ".json")));
        Assert.Equal(("closed", 2.0), ((string)meta["reason"], (double)meta["lines_rx"]));
        UartSessionRecorder.RecordOutcome(dir, rec.SessionId, " Hisense ", "55A6", "RSAG7", UartSessionRecorder.Symptoms[1],
            UartSessionRecorder.Outcomes[0], UartSessionRecorder.Fixes[2], "", DateTime.Now);
        Assert.Equal(new[] { "Hisense" }, UartSessionRecorder.RecentValues(dir, "tv_brand", 10));
        // a session in which the board said nothing is not kept
        var empty = new UartSessionRecorder(dir, null);
        empty.Start();
        Assert.False(empty.Finish("closed"));
        Assert.Equal(3, Directory.GetFiles(dir).Length);
        Directory.Delete(dir, true);
    }
}
