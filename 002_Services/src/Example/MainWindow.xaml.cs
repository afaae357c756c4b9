/*
 * Window code-behind that sends the three language buttons to LocalizationService and the key
 * buttons to LicenseService, showing the results in KeyBox and Status. After each language change,
 * ShowLanguage restyles the buttons and reloads the status text in the new language.
 */
using System.Windows;
using System.Windows.Controls;

namespace TextureMagic.Example;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        ShowLanguage();
    }

    private void ShowLanguage()
    {
        LocalizationService.StyleLangButton(BtnEn, LocalizationService.Language == "en");
        LocalizationService.StyleLangButton(BtnPtbr, LocalizationService.Language == "ptbr");
        LocalizationService.StyleLangButton(BtnEs, LocalizationService.Language == "es");
        Status.Text = LocalizationService.GetString("StatusReady");
    }

    private void Lang_Click(object sender, RoutedEventArgs e)
    {
        // Each language button's Tag must hold a string code, and ShowLanguage compares it with
        // "en", "ptbr" or "es"; any other Tag makes this cast throw.
        LocalizationService.SetLanguage((string)((Button)sender).Tag);
        ShowLanguage();
    }

    private void Save_Click(object sender, RoutedEventArgs e) => LicenseService.SaveKey(KeyBox.Text);

    private void Load_Click(object sender, RoutedEventArgs e) => KeyBox.Text = LicenseService.LoadSavedKey() ?? "";

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        LicenseService.ClearKey();
        KeyBox.Text = "";
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // The await keeps the window responsive while the key is verified, and only the result's
        // message is shown.
        var result = await LicenseService.VerifyKeyAsync(KeyBox.Text);
        Status.Text = result.Message;
    }
}
