namespace IXVEVO.Hinch.Server.Web.Common
{
    /// <summary>
    /// Define common settings.
    /// </summary>
    public static class CommonSettings
    {
        /// <summary>
        /// Define ThemeValue.
        /// </summary>
        public static string ThemeValue { get; set; } = "skin-blue";
    }
}
