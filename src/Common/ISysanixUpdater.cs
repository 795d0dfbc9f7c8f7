namespace ZenbeTro.Common
{
    /// <summary>Starts the app update check.</summary>
    public interface ISysanixUpdater
    {
        Task StartUpdater();
    }
}
