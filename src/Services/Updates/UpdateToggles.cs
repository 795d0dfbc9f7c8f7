namespace ZenbeTro.Services.Updates
{
    // The update preferences shown to the user.
    internal readonly record struct UpdateToggles(
        bool CheckOnStartup,
        bool AutoDownload,
        bool AutoInstall
    );
}
