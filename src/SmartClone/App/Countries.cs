namespace SmartClone.App;

/// <summary>A country on the sign-in pickers: its dialling code and how many digits a mobile number there has.</summary>
public class Country
{
    public readonly string Name, Iso, Dial;
    internal readonly int MinDigits, MaxDigits;

    public Country(string name, string iso, string dial, int minDigits, int maxDigits)
    {
        Name = name; Iso = iso; Dial = dial; MinDigits = minDigits; MaxDigits = maxDigits;
    }

    public bool IsIndia => Iso == "IN";

    public override string ToString() => Name + "  (+" + Dial + ")";
}

/// <summary>The countries BRASALIA accounts are offered in (India first: codes there go by SMS, elsewhere by email).</summary>
public static class Countries
{
    public static readonly Country India = new("India", "IN", "91", 10, 10);

    public static readonly Country[] All =
    {
        India,
        new("Bangladesh", "BD", "880", 10, 10),
        new("Nepal", "NP", "977", 10, 10),
        new("Sri Lanka", "LK", "94", 9, 9),
        new("Bhutan", "BT", "975", 8, 8),
        new("United Arab Emirates", "AE", "971", 9, 9),
        new("Saudi Arabia", "SA", "966", 9, 9),
        new("Qatar", "QA", "974", 8, 8),
        new("Oman", "OM", "968", 8, 8),
        new("Kuwait", "KW", "965", 8, 8),
        new("Malaysia", "MY", "60", 9, 10),
        new("Singapore", "SG", "65", 8, 8),
    };

    /// <summary>The most digits the number box takes for this country.</summary>
    public static int MaxTypedDigits(Country c) => (c ?? India).MaxDigits;

    /// <summary>True when the typed number has as many digits as a mobile number in this country.</summary>
    public static bool IsValidPhoneFor(Country c, string typed)
    {
        int n = Register.NormalizeMobile(typed).Length;
        return c != null && n >= c.MinDigits && n <= c.MaxDigits;
    }

    /// <summary>The number in international form, e.g. +9779812345678.</summary>
    public static string PhoneForCountry(Country c, string typed) => "+" + c.Dial + Register.NormalizeMobile(typed);
}
