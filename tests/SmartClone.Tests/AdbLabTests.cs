using SmartClone.App;

namespace SmartClone.Tests;

public class AdbLabTests
{
    // Clean TV plans from the bundled tvclean.json: the brand's list plus the common set, installed apps only.
    [Fact]
    public void CleanPlanFromBundledList()
    {
        using var s = typeof(TvClean).Assembly.GetManifestResourceStream("SmartClone.tvclean.json");
        var data = TvClean.Load(new StreamReader(s!).ReadToEnd());
        var plan = TvClean.Build(data, "TCL", "55P615",
            new[] { "com.tcl.bi", "com.google.android.feedback", "com.netflix.ninja", "com.android.systemui" });
        Assert.True(plan.BrandMatched);
        Assert.Equal(new[] { "com.google.android.feedback", "com.tcl.bi" }, plan.Auto);
        Assert.False(TvClean.Build(data, "Sony", "", new[] { "com.tcl.bi" }).BrandMatched);
    }
}
