namespace ZenbeTro.Common
{
    /// <summary>Page navigation in the main window.</summary>
    public interface IPageManager
    {
        Task NavigateToPage(string pageName);
        Task Back();
        Task BackToPage(string pageName);
        Task OpenSchedulerWindow();
    }
}
