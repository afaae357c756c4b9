// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog, shown through the WinForms folder dialog.
using System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath })
            {
                if (dialog.ShowDialog() != DialogResult.OK) return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
