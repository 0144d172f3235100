namespace DeepL.Views.Ui.Controls
{
    using System.Windows.Controls;

    public interface INotification
    {
        /// <summary>
        /// Shows the control as a notification; a forced one is shown with closable false.
        /// </summary>
        void Open(UserControl content, bool closable);
    }
}
