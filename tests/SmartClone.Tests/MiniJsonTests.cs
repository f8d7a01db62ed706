using SmartClone.Hex;

namespace SmartClone.Tests;

public class MiniJsonTests
{
    [Fact]
    public void ParsesWhatStrQuotesAndTheJsonTypes()
    {
        string text = "a \"q\" \\ \n\t\u0001 é";
        var o = (Dictionary<string, object>)MiniJson.Parse(
            "{\"s\": " + MiniJson.Str(text) + ", \"n\": -1.5e2, \"b\": [true, false, null], \"o\": {}}");
        Assert.Equal(text, o["s"]);
        Assert.Equal(-150.0, o["n"]);
        Assert.Equal(new List<object> { true, false, null }, o["b"]);
        Assert.Empty((Dictionary<string, object>)o["o"]);
        Assert.Throws<FormatException>(() => MiniJson.Parse("{\"a\": 1} x"));
    }
}
