using System.Text.RegularExpressions;

namespace SmartClone.App;

/// <summary>USB LAB: the OnePlus LoadData set record and mirror modes, and the Realme Project ID format.</summary>
public partial class MainForm
{
    internal sealed class OpSet
    {
        public string Name = "", Dir = "", Pmic = "", Mirror = "", Panel = "", Screen = "";
        public int SoundGroup;
    }

    // _opMirror's items; the index is the mode OpApplyMirror takes (0 = write the set unchanged).
    static readonly string[] OpMirrorModes = { "Keep as is", "Off", "Both", "L↔R", "U↕D" };

    // Realme Project ID, e.g. 96_RM_MODEL-PANELCODE
    static readonly Regex RmIdRe = new(@"^\d+_[A-Z]{2}_[A-Za-z0-9]+(?:[_.][A-Za-z0-9]+)*-[A-Za-z0-9_.]+$");
}
