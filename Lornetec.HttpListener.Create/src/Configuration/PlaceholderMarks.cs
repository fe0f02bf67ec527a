namespace Lornetec.HttpListener.Create.Configuration
{
    /// <summary>One placeholder convention: what opens it and what closes it.</summary>
    public sealed record PlaceholderMarks(string Open, string Close)
    {
        /// <summary>
        /// Usable marks contain no whitespace, so the single space separates them unambiguously, as
        /// in "#[ ]#".
        /// </summary>
        public override string ToString() => $"{Open} {Close}";
    }
}
