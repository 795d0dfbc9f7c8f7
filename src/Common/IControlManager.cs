namespace ZenbeTro.Common
{
    /// <summary>The connected charger's control, as the pages see it.</summary>
    public interface IControlManager
    {
        event EventHandler ConnectionLost;
        SchedulerEngine.ManualLimitCommitResult CommitManualChargeLimit(int previousLimit, int newLimit);
    }
}
