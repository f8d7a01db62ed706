using System.Numerics;
using System.Reflection;
using System.Text;
using SmartClone.Firmware;
using SmartClone.Security;

namespace SmartClone.Tests;

public class SecurityTests
{
    static byte[] H(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
    static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // RFC 8032 §7.1, tests 1 and 2.
    const string Pk1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
    const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";
    const string Sk2 = "4ccd089b28ff96da9db6c346ec114e0f5b8a319f35aba624da8cf6ed4fb8a6fb";
    const string Pk2 = "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c";
    const string Sig2 = "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00";

    [Fact]
    public void Ed25519VerifiesTheRfc8032VectorsAndRefusesTampering()
    {
        Assert.True(Ed25519.Verify(H(Pk1), new byte[0], H(Sig1)));
        Assert.True(Ed25519.Verify(H(Pk2), new byte[] { 0x72 }, H(Sig2)));
        Assert.False(Ed25519.Verify(H(Pk2), new byte[] { 0x73 }, H(Sig2)));
        var bad = H(Sig2); bad[40] ^= 1;
        Assert.False(Ed25519.Verify(H(Pk2), new byte[] { 0x72 }, bad));
        Assert.Equal(Sig2, BitConverter.ToString(Sign(H(Sk2), new byte[] { 0x72 }, out _)).Replace("-", "").ToLowerInvariant());
    }

    /// <summary>RFC 8032 signing, through the point arithmetic of the program's own verifier.</summary>
    static byte[] Sign(byte[] seed, byte[] msg, out byte[] pub)
    {
        var t = typeof(Ed25519);
        const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Static;
        var pt = t.GetNestedTypes(BindingFlags.NonPublic).Single(n => n.Name == "P");
        var bx = (BigInteger)t.GetField("Bx", F).GetValue(null); var by = (BigInteger)t.GetField("By", F).GetValue(null);
        var l = (BigInteger)t.GetField("L", F).GetValue(null); var q = (BigInteger)t.GetField("Q", F).GetValue(null);
        object b = Activator.CreateInstance(pt, true);
        pt.GetField("X").SetValue(b, bx); pt.GetField("Y").SetValue(b, by); pt.GetField("Z").SetValue(b, BigInteger.One); pt.GetField("T").SetValue(b, bx * by % q);
        byte[] Enc(BigInteger k) => (byte[])t.GetMethod("Encode", F).Invoke(null, new[] { t.GetMethod("ScalarMul", F).Invoke(null, new object[] { b, k }) });
        BigInteger Le(byte[] x) => new BigInteger(x.Concat(new byte[] { 0 }).ToArray());
        using var sha = System.Security.Cryptography.SHA512.Create();
        var h = sha.ComputeHash(seed);
        var a = h.Take(32).ToArray(); a[0] &= 248; a[31] &= 127; a[31] |= 64;
        pub = Enc(Le(a));
        var r = Le(sha.ComputeHash(h.Skip(32).Concat(msg).ToArray())) % l;
        var rEnc = Enc(r);
        var k = Le(sha.ComputeHash(rEnc.Concat(pub).Concat(msg).ToArray())) % l;
        var s = ((r + k * Le(a)) % l).ToByteArray();
        var sig = new byte[64];
        Buffer.BlockCopy(rEnc, 0, sig, 0, 32);
        Buffer.BlockCopy(s, 0, sig, 32, Math.Min(32, s.Length));
        return sig;
    }

    static string Token(string device, DateTime expires, out Dictionary<string, byte[]> keys, bool tamper = false)
    {
        string payload = "{\"schema\":1,\"product\":\"JALDATEC_SMART_CLONE\",\"device_id\":\"" + device + "\",\"license_id\":\"L1\","
            + "\"tier\":\"pro\",\"modules\":[\"uart\",\"ic\"],\"issued_at\":\"2026-01-01T00:00:00Z\",\"expires_at\":\""
            + expires.ToString("yyyy-MM-ddTHH:mm:ssZ") + "\",\"offline_until\":\"2026-02-01T00:00:00Z\",\"min_app_version\":\"2.0\","
            + "\"min_firmware_version\":\"1.0\",\"security_version\":1,\"policy_version\":1}";
        var pb = Encoding.UTF8.GetBytes(payload);
        var sig = Sign(H(Sk2), Encoding.UTF8.GetBytes("k1.").Concat(pb).ToArray(), out var pub);
        if (tamper) sig[5] ^= 0x40;
        keys = new Dictionary<string, byte[]> { ["k1"] = pub };
        return "{\"v\":\"BRASALIA1\",\"kid\":\"k1\",\"payload\":\"" + B64Url(pb) + "\",\"sig\":\"" + B64Url(sig) + "\"}";
    }

    [Fact]
    public void LicenceTokensAreRefusedForABadSignatureAnotherDeviceOrAfterExpiry()
    {
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var e = Ent.VerifyToken(Token("DEV1", now.AddDays(30), out var keys), keys, "dev1", "2.2", "1.5", 1, now);
        Assert.Equal(new[] { "uart", "ic" }, e.Modules);

        string Why(string tok, Dictionary<string, byte[]> k, string dev) =>
            Assert.Throws<SecurityException>(() => Ent.VerifyToken(tok, k, dev, "2.2", "1.5", 1, now)).Message;
        Assert.Equal("signature invalid", Why(Token("DEV1", now.AddDays(30), out keys, tamper: true), keys, "DEV1"));
        Assert.Equal("device mismatch", Why(Token("DEV1", now.AddDays(30), out keys), keys, "DEV2"));
        Assert.Equal("entitlement expired", Why(Token("DEV1", now.AddDays(-1), out keys), keys, "DEV1"));
        Assert.StartsWith("unknown key id", Why(Token("DEV1", now.AddDays(30), out _), new Dictionary<string, byte[]>(), "DEV1"));
    }

    static byte[] FwContainer(byte[] body, string buildId, uint appVer)
    {
        var key = new byte[] { 0x40, 0x74, 0x68, 0x6F, 0x2F, 0x7F, 0x3B, 0xC3, 0xA7, 0xD3, 0xAA, 0xE8, 0xC7, 0xB3, 0xE1, 0x0F };
        var f = new byte[64 + body.Length];
        Encoding.ASCII.GetBytes("EDIOSMLK").CopyTo(f, 0);
        BitConverter.GetBytes((ushort)1).CopyTo(f, 8);
        BitConverter.GetBytes((uint)body.Length).CopyTo(f, 12);
        BitConverter.GetBytes(FwLock.Crc32(body, 0, body.Length)).CopyTo(f, 16);
        BitConverter.GetBytes(FwLock.Crc32(body, 0, body.Length, FwLock.Crc32(key, 0, key.Length))).CopyTo(f, 20);
        BitConverter.GetBytes(appVer).CopyTo(f, 24);
        Encoding.UTF8.GetBytes(buildId).CopyTo(f, 28);
        body.CopyTo(f, 64);
        BitConverter.GetBytes(FwLock.Crc32(f, 0, 60)).CopyTo(f, 60);
        return f;
    }

    [Fact]
    public void FirmwareContainersAreCheckedBeforeTheBodyIsHandedOn()
    {
        string p = Path.GetTempFileName();
        try
        {
            var body = Encoding.ASCII.GetBytes("firmware body bytes");
            File.WriteAllBytes(p, FwContainer(body, "B42", 2u << 16 | 3));
            string tmp = FwLock.ExtractBodyToTemp(p, out var info);
            Assert.Equal(body, File.ReadAllBytes(tmp));
            Assert.Equal(("v2.3", "B42", "SMARTCLONE_V2_3.BIN"), (info.AppVerStr, info.BuildId, info.Name));
            File.Delete(tmp);

            var bad = FwContainer(body, "B42", 1); bad[70] ^= 1;
            File.WriteAllBytes(p, bad);
            Assert.Contains("checksum failed", Assert.Throws<FwLockException>(() => FwLock.Inspect(p)).Message);
            bad = FwContainer(body, "B42", 1); bad[26] ^= 1;
            File.WriteAllBytes(p, bad);
            Assert.Contains("label is damaged", Assert.Throws<FwLockException>(() => FwLock.Inspect(p)).Message);
            File.WriteAllBytes(p, Encoding.ASCII.GetBytes(new string('x', 100)));
            Assert.Contains("Not BRASALIA firmware", Assert.Throws<FwLockException>(() => FwLock.Inspect(p)).Message);
        }
        finally { File.Delete(p); }
    }
}
