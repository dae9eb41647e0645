// Stand-in for WindowsAPICodePack (Microsoft.WindowsAPICodePack.Dialogs): CommonOpenFileDialog, shown as
// WPF's own OpenFolderDialog when picking a folder, and as its OpenFileDialog otherwise.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public string? Title { get; set; }

        public string? InitialDirectory { get; set; }

        /// <summary>The folder or file chosen.</summary>
        public string FileName { get; private set; } = string.Empty;

        public CommonFileDialogResult ShowDialog()
        {
            var initial = !string.IsNullOrWhiteSpace(InitialDirectory) && System.IO.Directory.Exists(InitialDirectory) ? InitialDirectory : null;
            Microsoft.Win32.CommonItemDialog dialog = IsFolderPicker
                ? new Microsoft.Win32.OpenFolderDialog { Title = Title, InitialDirectory = initial }
                : new Microsoft.Win32.OpenFileDialog { Title = Title, InitialDirectory = initial };
            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog is Microsoft.Win32.OpenFolderDialog folder ? folder.FolderName : ((Microsoft.Win32.OpenFileDialog)dialog).FileName;
            return CommonFileDialogResult.Ok;
        }
    }
}
