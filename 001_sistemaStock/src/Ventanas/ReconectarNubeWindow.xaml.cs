using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

/// <summary>
/// Launcher messaging a Nube trouble one operator can fix: the cloud key stopped matching the company this PC holds.
/// Validate-only on purpose: the key belongs to the dashboard's config form, and here it is by definition bad, so the launcher must
/// not persist it (the form would otherwise restore it as a saved key and hide the field again).
/// </summary>
public partial class ReconectarNubeWindow : Window
{
    private readonly Uri _apiBaseUri;
    private readonly HttpMessageHandler? _handler;
    private bool _closed;

    public string Alias { get; private set; } = string.Empty;
    public string ApiKey { get; private set; } = string.Empty;

    internal ReconectarNubeWindow(string alias, string savedApiKey, Uri apiBaseUri, HttpMessageHandler? handler = null)
    {
        InitializeComponent();
        _apiBaseUri = apiBaseUri;
        _handler = handler;

        // A non-blank saved key means the server already refused it, which picks the wording of
        // the message; a blank key is a first-time entry.
        bool rejected = !string.IsNullOrWhiteSpace(savedApiKey);
        TxtMensaje.Text = NubeStartupRecovery.Message(rejected);

        TxtAlias.Text = alias?.Trim() ?? string.Empty;
        // A known alias is locked so the operator only supplies the key; with no alias both fields
        // are editable.
        TxtAlias.IsReadOnly = TxtAlias.Text.Length > 0;

        // Prefilled with the key the database still holds: if an operator fixed it in another admin, this validates and fixes
        // this launcher without them retyping. Nothing is written unless the key actually authenticates.
        if (rejected)
        {
            TxtApiKey.Password = savedApiKey.Trim();
        }

        Closed += (_, _) => _closed = true;

        Loaded += (_, _) =>
        {
            if (TxtAlias.IsReadOnly) TxtApiKey.Focus(); else TxtAlias.Focus();
        };
    }

    private async void BtnConectar_Click(object sender, RoutedEventArgs e)
    {
        PanelError.Visibility = Visibility.Collapsed;
        PanelComprobando.Visibility = Visibility.Visible;
        BtnConectar.IsEnabled = false;

        try
        {
            // Checked before any network call, so a pasted line break gets a copy-again hint
            // instead of a connection error. Only the trimmed key is inspected, so a trailing
            // newline passes here.
            string? keyProblem = KeyProblem(TxtApiKey.Password);
            if (keyProblem is not null) { ShowError("Revisá la clave", keyProblem); return; }

            NubeReconnectResult result = await NubeStartupRecovery.ValidateAsync(
                TxtAlias.Text, TxtApiKey.Password, _apiBaseUri,
                CloudApiEndpointHelper.GetCloudHttpTimeout(TimeSpan.FromSeconds(15)), _handler);

            // The user may close the window while validation is in flight; touching controls or
            // setting a result after Closed would act on a dead dialog.
            if (_closed) return;

            if (!result.Ok)
            {
                AppLog.Advertencia("Startup", "ReconectarNube",
                    $"No se pudo validar la cuenta Nube: {result.Title}.", "FALLA");
                ShowError(result.Title, result.Message);
                return;
            }

            // The properties are set only after a successful validation, so callers read empty
            // strings whenever the dialog returns false.
            Alias = result.Alias;
            ApiKey = result.ApiKey;
            DialogWindowHelper.CerrarConResultado(this, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Advertencia("Startup", "ReconectarNube",
                "Falló la validación de la cuenta Nube con una excepción inesperada.", "FALLA",
                extra: new Dictionary<string, string> { ["ExceptionType"] = ex.GetType().Name });
            if (!_closed)
                ShowError("No se pudo comprobar la clave", "No pudimos comprobar la clave. Revisá que esté bien copiada y que esta PC tenga internet, y probá de nuevo.");
        }
        finally
        {
            // Runs on every path, including the early return for a bad key, so the button is never
            // left disabled.
            PanelComprobando.Visibility = Visibility.Collapsed;
            BtnConectar.IsEnabled = true;
        }
    }

    private void ShowError(string title, string message)
    {
        TxtErrorTitulo.Text = title;
        TxtError.Text = message;
        PanelError.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Key problems framed for an operator: a pasted line break or an invisible character sends someone to copy the key again
    /// rather than fail later with a scary "connection issue".
    /// </summary>
    internal static string? KeyProblem(string? apiKey)
    {
        string trimmed = (apiKey ?? string.Empty).Trim();
        foreach (char c in trimmed)
        {
            if (char.IsControl(c))
                return "La clave tiene un salto de línea o un carácter que no se ve. Copiala de nuevo, sin renglones ni espacios de más.";
        }
        return null;
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
