namespace DeepL.NativeApps.Windows.Texts
{
    public static class Texts
    {
        /// <summary>
        /// Label of the file context-menu entry.
        /// </summary>
        public static string app_windows_menu_shortcut => "Translate";
    }
}
