namespace PublishToVelvoNixAddIn
{
    /// <summary>
    /// The service's browser session; when set, log-in passes it on instead of the credentials.
    /// </summary>
    public class WebBrowser
    {
        public static string session;
    }
}
