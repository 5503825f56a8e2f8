/*
 * Closing the Pro promotion card stores it as hidden and redraws the Pro-dependent controls.
 */
using System.Windows;

namespace TvVideoCheckerWPF
{
    public partial class MainWindow
    {
        private void BtnProCardClose_Click(object sender, RoutedEventArgs e)
        {
            Evnevia.Shared.ProPromo.Hide(_licensePath);
            UpdateProUI();
        }
    }
}
