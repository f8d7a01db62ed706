using System.IO;
using System.Net;
using System.Text;
using SmartClone.Hex;

namespace SmartClone.App;

/// <summary>
/// Client of the BRASALIA sign-in service (the same account as the mobile app): sends a 6-digit code to a number,
/// checks it, and keeps the resulting session in auth.json under <see cref="Settings.Dir"/> for the next start.
/// </summary>
public static class Auth
{
    const string Api = "https://auth.brasalia.example/v1/";
    static string SessionFile => Path.Combine(Settings.Dir, "auth.json");
    static readonly object Gate = new();
    static string _access = "", _refresh = "";
    static DateTime _expiresUtc;

    public static bool SignedIn => _refresh.Length > 0;
    public static string Phone { get; private set; } = "";
    public static string UserId { get; private set; } = "";
    public static UserProfile Profile { get; private set; }
    public static string Name => Profile?.Name ?? "";

    public class Result
    {
        public bool Ok, Network, NotRegistered, ByEmail, Test;
        public string Code = "", Error = "", ReqId = "";
    }

    /// <summary>The account's details, as the service keeps them.</summary>
    public class UserProfile
    {
        public string Name = "", ShopName = "", Street = "", City = "", Pincode = "", Address = "", SkillLevel = "";
        public int Age;
    }

    /// <summary>What a new customer fills in on the signup pages.</summary>
    public class SignupProfile
    {
        public string Name = "", CountryIso = "IN", Email = "", ShopName = "", Street = "", City = "", Pincode = "", SkillLevel = "";
        public int Age;
        public DateTime LegalAcceptedUtc;

        /// <summary>The first thing wrong on the details page, or null.</summary>
        public string DetailsProblem()
        {
            if (Name.Length < 2) return "Enter your full name.";
            if (Age < 18 || Age > 100) return "Enter your age (18 to 100).";
            if (ShopName.Length == 0) return "Enter your shop name.";
            if (Street.Length == 0) return "Enter your street / area.";
            if (City.Length == 0) return "Enter your city.";
            if (CountryIso == "IN" ? Register.DigitsOnly(Pincode).Length != 6 : Pincode.Length == 0) return "Enter your 6-digit PIN code.";
            return null;
        }

        /// <summary>The first thing wrong on either page, or null.</summary>
        public string Problem()
            => DetailsProblem()
               ?? (SkillLevel.Length == 0 ? "Please select your TV repair skill level."
                   : LegalAcceptedUtc == default ? "Please accept the Privacy Policy and Terms & Conditions to continue." : null);
    }

    public static string SkillLabel(string level) => level switch
    {
        "basic" => "Basic",
        "intermediate" => "Intermediate",
        "advanced" => "Advanced",
        "professional" => "Professional",
        _ => level,
    };

    /// <summary>Ask the service to send a code: purpose "login" for an existing account, "signup" for a new one.</summary>
    public static Task<Result> SendCodeAsync(string phone, string purpose, Country country, string email, string name)
        => Task.Run(() => Call("otp/send", "{\"phone\": " + MiniJson.Str(phone) + ", \"purpose\": " + MiniJson.Str(purpose)
            + ", \"country\": " + MiniJson.Str(country?.Iso ?? "IN") + ", \"email\": " + MiniJson.Str(email ?? "")
            + ", \"name\": " + MiniJson.Str(name ?? "") + "}"));

    /// <summary>Check the code; a right one signs in (and, with a signup profile, creates the account).</summary>
    public static Task<Result> VerifyCodeAsync(string phone, string code, string reqId, SignupProfile signup)
    {
        var body = new StringBuilder("{\"phone\": ").Append(MiniJson.Str(phone)).Append(", \"code\": ").Append(MiniJson.Str(code))
            .Append(", \"req_id\": ").Append(MiniJson.Str(reqId ?? ""));
        if (signup != null)
            body.Append(", \"profile\": {\"name\": ").Append(MiniJson.Str(signup.Name)).Append(", \"age\": ").Append(signup.Age)
                .Append(", \"country\": ").Append(MiniJson.Str(signup.CountryIso)).Append(", \"email\": ").Append(MiniJson.Str(signup.Email))
                .Append(", \"shop_name\": ").Append(MiniJson.Str(signup.ShopName)).Append(", \"street\": ").Append(MiniJson.Str(signup.Street))
                .Append(", \"city\": ").Append(MiniJson.Str(signup.City)).Append(", \"pincode\": ").Append(MiniJson.Str(signup.Pincode))
                .Append(", \"skill_level\": ").Append(MiniJson.Str(signup.SkillLevel))
                .Append(", \"legal_accepted_at\": ").Append(MiniJson.Str(signup.LegalAcceptedUtc.ToString("o"))).Append('}');
        body.Append('}');
        return Task.Run(() => Call("otp/verify", body.ToString(), phone));
    }

    /// <summary>Resume the session saved on this PC.</summary>
    public static Task<Result> RestoreAsync() => Task.Run(() =>
    {
        Dictionary<string, object> saved = null;
        try { if (File.Exists(SessionFile)) saved = MiniJson.Parse(File.ReadAllText(SessionFile, Encoding.UTF8)) as Dictionary<string, object>; } catch { }
        if (saved == null) return new Result { Code = "no_session" };
        Phone = S(saved, "phone");
        var r = Call("token/refresh", "{\"refresh_token\": " + MiniJson.Str(S(saved, "refresh_token")) + "}", Phone);
        if (!r.Ok && !r.Network) SignOut();
        return r;
    });

    /// <summary>A current access token for the BRASALIA services (refreshed when close to expiry), or null when signed out.</summary>
    public static async Task<string> GetAccessTokenAsync()
    {
        if (!SignedIn) return null;
        if (DateTime.UtcNow.AddMinutes(1) >= _expiresUtc)
            await Task.Run(() => Call("token/refresh", "{\"refresh_token\": " + MiniJson.Str(_refresh) + "}", Phone)).ConfigureAwait(false);
        return SignedIn ? _access : null;
    }

    public static void SignOut()
    {
        lock (Gate) { _access = _refresh = UserId = ""; Profile = null; }
        try { if (File.Exists(SessionFile)) File.Delete(SessionFile); } catch { }
    }

    /// <summary>POST JSON to the service. A 4xx reply carries the reason in its JSON body; no reply at all is a network failure.</summary>
    static Result Call(string path, string json, string phone = null)
    {
        Dictionary<string, object> d;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(Api + path);
            req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json";
            req.Timeout = 20000; req.ReadWriteTimeout = 20000;
            byte[] data = Encoding.UTF8.GetBytes(json); req.ContentLength = data.Length;
            using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse r && (int)r.StatusCode < 500) { resp = r; }
            using (resp)
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                d = MiniJson.Parse(sr.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }
        catch (Exception ex) { return new Result { Network = true, Error = ex.GetBaseException().Message }; }

        var res = new Result
        {
            Ok = d.TryGetValue("ok", out var ok) && ok is true, Code = S(d, "code"), Error = S(d, "error"), ReqId = S(d, "req_id"),
            ByEmail = d.TryGetValue("by_email", out var be) && be is true, Test = d.TryGetValue("test", out var t) && t is true,
        };
        res.NotRegistered = res.Code == "not_registered";
        if (res.Ok && d.ContainsKey("refresh_token")) Take(d, phone);
        return res;
    }

    /// <summary>Adopt a session the service issued and save it for the next start.</summary>
    static void Take(Dictionary<string, object> d, string phone)
    {
        var user = d.TryGetValue("user", out var u) ? u as Dictionary<string, object> : null;
        var p = d.TryGetValue("profile", out var pv) ? pv as Dictionary<string, object> : null;
        lock (Gate)
        {
            _access = S(d, "access_token"); _refresh = S(d, "refresh_token");
            _expiresUtc = DateTime.UtcNow.AddSeconds(d.TryGetValue("expires_in", out var e) && e is double sec ? sec : 3600);
            UserId = S(user, "id");
            Phone = S(user, "phone") is { Length: > 0 } ph ? ph : phone ?? Phone;
            Profile = p == null ? null : new UserProfile
            {
                Name = S(p, "name"), Age = p.TryGetValue("age", out var a) && a is double age ? (int)age : 0, ShopName = S(p, "shop_name"),
                Street = S(p, "street"), City = S(p, "city"), Pincode = S(p, "pincode"), Address = S(p, "address"), SkillLevel = S(p, "skill_level"),
            };
        }
        try
        {
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllText(SessionFile, "{\"phone\": " + MiniJson.Str(Phone) + ", \"refresh_token\": " + MiniJson.Str(_refresh) + "}", new UTF8Encoding(false));
        }
        catch { }
    }

    static string S(Dictionary<string, object> d, string key)
        => d != null && d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
}
