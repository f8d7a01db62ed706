using System.Text.Json;

namespace SmartClone.Bin
{
    /// <summary>An embedded media blob found in a firmware image.</summary>
    public sealed class LogoItem
    {
        /// <summary>
        /// System.Text.Json skips public fields unless IncludeFields is enabled.
        /// </summary>
        public string Name;
        public int Offset;
        public int Size;
        public bool Gzip;
    }
}
