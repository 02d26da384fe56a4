/*
 * Shows the launcher's changelog, fetched in the constructor, which waits for the API's answer,
 * and records whether the user chose to update.
 */
using CyneNex.Sources;
using CyneNex.ViewModels;
using System.Collections.Generic;
using System.Windows;

namespace CyneNex.Windows
{
    /// <summary>
    /// Окно с изменениями новой версии лаунчера и выбором: обновить или нет
    /// </summary>
    public partial class UpdateNotify : Window
    {
        /// <summary>
        /// Stays false when the window is closed any way other than through Accept.
        /// </summary>
        public bool Accepted { get; private set; }

        public UpdateNotify()
        {
            InitializeComponent();
            UpdateNotifyViewModel model = new UpdateNotifyViewModel();
            // Changelog is null when the request failed, so an empty list is shown instead.
            model.SetChangelog(Config.APIHandler.GetVersionInfo("YOUR_LAUNCHER_UUID").Changelog ?? new List<ChangelogEntry>());
            DataContext = model;
        }

        void Accept(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }
    }
}
