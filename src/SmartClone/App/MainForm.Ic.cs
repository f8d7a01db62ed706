namespace SmartClone.App;

public partial class MainForm
{
    /// <summary>Outcome of one chip operation: shown in the notice line and the log.</summary>
    sealed class OpResult
    {
        public readonly bool Ok;
        public readonly string Msg;
        public OpResult(bool ok, string msg) { Ok = ok; Msg = msg; }
    }
}
