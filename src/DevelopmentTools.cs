namespace ZenbeTro
{
    /// <summary>Switches for development diagnostics; all off in a normal run.</summary>
    public static class DevelopmentTools
    {
        /// <summary>Logs every frame navigation event (NavigationManager).</summary>
        public static bool TraceNavigation { get; set; }
    }
}
