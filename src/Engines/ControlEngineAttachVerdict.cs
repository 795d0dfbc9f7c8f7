namespace ZenbeTro.Engines
{
    /// <summary>
    /// Result of <see cref="ControlEngineAttachCheck.Evaluate"/>: Ready, or the first reason the
    /// attach was refused.
    /// </summary>
    public enum ControlEngineAttachVerdict
    {
        Ready,
        EngineReplaced,
        EngineDisposed,
        Cancelled,
        NoTarget,
        NotLinked,
        WrongDevice,
    }
}
