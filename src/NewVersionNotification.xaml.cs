namespace DeepL.Views.Installer
{
    using System.Windows.Controls;
    using DeepL.ViewModels.Installer;

    /// <summary>
    /// Interaction logic for NewVersionNotification.xaml.
    /// </summary>
    public partial class NewVersionNotification : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML before DataContext is set, so the bindings resolve
        /// against the supplied view model.
        /// </summary>
        public NewVersionNotification(NewVersionNotificationViewModel viewModel)
        {
            this.InitializeComponent();

            DataContext = viewModel;
        }
    }
}
