/*
 * Tracks the UI language ("en", "ptbr" or "es") and stores it in language.txt beside the
 * executable. It applies the language by swapping the string ResourceDictionary merged into the
 * WPF application's resources. Initialize reads the stored code, falls back to "en", and calls
 * SetLanguage; SetLanguage updates the field, swaps the dictionary and writes the file. GetString
 * reads keys from the merged XAML dictionaries, while the status and message members pick
 * hard-coded text by switching on the same field. Both sources therefore follow SetLanguage.
 * StyleLangButton colors the language selector buttons from one shared set of brushes.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace TextureMagic;

public static class LocalizationService
{
    /// <summary>
    /// Read by every switch-based member below. Only SetLanguage changes it.
    /// </summary>
    private static string _language = "en";
    private static readonly string _langFile =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.txt");

    /// <summary>
    /// The same brush instances go to every styled button, so changing one of these brushes changes
    /// every button using it.
    /// </summary>
    private static readonly SolidColorBrush _activeBorder   = new(Color.FromRgb(0xFF, 0x6B, 0x35));
    private static readonly SolidColorBrush _activeBg       = new(Color.FromRgb(0x3D, 0x2A, 0x1A));
    private static readonly SolidColorBrush _activeFg       = new(Color.FromRgb(0xFF, 0x6B, 0x35));
    private static readonly SolidColorBrush _inactiveBorder = new(Color.FromRgb(0x44, 0x44, 0x44));
    private static readonly SolidColorBrush _inactiveBg     = new(Color.FromRgb(0x2D, 0x2D, 0x2D));
    private static readonly SolidColorBrush _inactiveFg     = new(Color.FromRgb(0x90, 0x90, 0x90));

    /// <summary>Currently active language code ("en", "ptbr", "es").</summary>
    public static string Language => _language;

    /// <summary>Load the persisted language and apply it.</summary>
    public static void Initialize()
    {
        string saved = "en";
        // Only the three known codes pass after trimming and lowercasing. For example, "ES\n"
        // becomes "es", while "pt-br" falls back to "en".
        if (File.Exists(_langFile))
        {
            var v = File.ReadAllText(_langFile).Trim().ToLowerInvariant();
            if (v == "en" || v == "ptbr" || v == "es") saved = v;
        }
        SetLanguage(saved);
    }

    /// <summary>Swap the in-app string dictionary and persist the choice.</summary>
    public static void SetLanguage(string lang)
    {
        // lang is not checked here, so any caller other than Initialize must pass one of the three
        // codes for a matching Strings.{lang}.xaml to exist.
        _language = lang;
        SwapDictionary(lang);
        // If writing the file fails, the language still applies for this session but is not
        // remembered on the next start.
        try { File.WriteAllText(_langFile, lang); } catch { }
    }

    private static void SwapDictionary(string lang)
    {
        // For example, "ptbr" gives the relative URI Resources/Strings.ptbr.xaml.
        var uri    = new Uri($"Resources/Strings.{lang}.xaml", UriKind.Relative);
        var merged = Application.Current.Resources.MergedDictionaries;

        // Scans from the end and removes only the last merged dictionary whose Source contains
        // "Strings.". Because every swap goes through here, at most one string dictionary stays
        // loaded.
        for (int i = merged.Count - 1; i >= 0; i--)
        {
            if (merged[i].Source?.OriginalString.Contains("Strings.") == true)
            {
                merged.RemoveAt(i);
                break;
            }
        }
        // The new dictionary goes at the end of the merged list, so it wins over earlier merged
        // dictionaries that define the same key.
        merged.Add(new ResourceDictionary { Source = uri });
    }

    // ------------------------------------------------------------------
    // Convenience helpers
    // ------------------------------------------------------------------

    public static string GetString(string key) =>
        Application.Current.Resources[key] as string ?? key;

    /// <summary>
    /// Any code other than "ptbr" or "es" gets the English text.
    /// </summary>
    public static string FilesFoundFormat(int count) => _language switch
    {
        "ptbr" => $"{count} arquivo(s) encontrado(s)",
        "es"   => $"{count} archivo(s) encontrado(s)",
        _      => $"{count} files found",
    };

    /// <summary>
    /// Each read checks the current _language, so text already shown keeps the old language until
    /// it is read again after SetLanguage.
    /// </summary>
    public static string StatusReady       => _language switch { "ptbr" => "Pronto",       "es" => "Listo",     _ => "Ready"     };
    public static string StatusCanceling   => _language switch { "ptbr" => "Cancelando...", "es" => "Cancelando...", _ => "Canceling..." };
    public static string StatusOptimizing(string name) => _language switch
    {
        "ptbr" => "Otimizando " + name, "es" => "Optimizando " + name, _ => "Optimizing " + name
    };
    public static string BtnStart  => _language switch { "ptbr" => "▶ INICIAR",  "es" => "▶ INICIAR", _ => "▶ START" };
    public static string BtnCancel => _language switch { "ptbr" => "CANCELAR",   "es" => "CANCELAR",  _ => "CANCEL" };
    public static string BtnBusy   => _language switch { "ptbr" => "AGUARDE...", "es" => "ESPERE...",  _ => "BUSY..."  };

    public static string MsgFinishedTitle => _language switch
    {
        "ptbr" => "TELNEREL Texture Resize - Concluido!",
        "es"   => "TELNEREL Texture Resize - Terminado!",
        _      => "TELNEREL Texture Resize - Finished!",
    };

    /// <summary>
    /// The sizes and percentage come from the caller. The F2 and F1 formats use the thread's
    /// current culture, not the chosen language. For example, beforeMb 12.345 prints as "12.35"
    /// under an English culture.
    /// </summary>
    public static string MsgFinished(int count, double beforeMb, double afterMb,
        double savedMb, double pct) => _language switch
    {
        "ptbr" => $"{count} arquivo(s) otimizado(s) com sucesso!\n\n" +
                  $"Antes:      {beforeMb:F2} MB\n" +
                  $"Depois:     {afterMb:F2} MB\n" +
                  $"Economia:   {savedMb:F2} MB ({pct:F1}%)",
        "es"   => $"{count} archivo(s) optimizado(s) correctamente!\n\n" +
                  $"Antes:      {beforeMb:F2} MB\n" +
                  $"Despues:    {afterMb:F2} MB\n" +
                  $"Ahorro:     {savedMb:F2} MB ({pct:F1}%)",
        _      => $"{count} file(s) optimized successfully!\n\n" +
                  $"Before:     {beforeMb:F2} MB\n" +
                  $"After:      {afterMb:F2} MB\n" +
                  $"Saved:      {savedMb:F2} MB ({pct:F1}%)",
    };

    public static string MsgCancelledTitle => _language switch
    {
        "ptbr" => "TELNEREL Texture Resize - Cancelado",
        "es"   => "TELNEREL Texture Resize - Cancelado",
        _      => "TELNEREL Texture Resize - Cancelled",
    };

    /// <summary>
    /// Same size lines as MsgFinished; only the first line changes, to report the number processed
    /// before cancelling.
    /// </summary>
    public static string MsgCancelled(int count, double beforeMb, double afterMb,
        double savedMb, double pct) => _language switch
    {
        "ptbr" => $"Operacao cancelada. {count} arquivo(s) processado(s).\n\n" +
                  $"Antes:      {beforeMb:F2} MB\n" +
                  $"Depois:     {afterMb:F2} MB\n" +
                  $"Economia:   {savedMb:F2} MB ({pct:F1}%)",
        "es"   => $"Operacion cancelada. {count} archivo(s) procesado(s).\n\n" +
                  $"Antes:      {beforeMb:F2} MB\n" +
                  $"Despues:    {afterMb:F2} MB\n" +
                  $"Ahorro:     {savedMb:F2} MB ({pct:F1}%)",
        _      => $"Operation cancelled. {count} file(s) processed.\n\n" +
                  $"Before:     {beforeMb:F2} MB\n" +
                  $"After:      {afterMb:F2} MB\n" +
                  $"Saved:      {savedMb:F2} MB ({pct:F1}%)",
    };

    /// <summary>
    /// The "es" text and the default text are the same string.
    /// </summary>
    public static string MsgErrorTitle => _language switch
    {
        "ptbr" => "TELNEREL Texture Resize - Erro!",
        "es"   => "TELNEREL Texture Resize - Error!",
        _      => "TELNEREL Texture Resize - Error!",
    };

    /// <summary>Apply active/inactive visual style to a language button.</summary>
    public static void StyleLangButton(System.Windows.Controls.Button btn, bool active)
    {
        // All three properties switch on the same flag, so a button gets either the full active
        // set of brushes or the full inactive set.
        btn.BorderBrush = active ? _activeBorder  : _inactiveBorder;
        btn.Background  = active ? _activeBg      : _inactiveBg;
        btn.Foreground  = active ? _activeFg      : _inactiveFg;
    }
}
