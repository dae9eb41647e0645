/*
 * Declares the static settings and nested helper types of the database configuration control.
 * `SetupProgress` turns MySQL setup reports into wizard progress lines. The first report of a step
 * sends a title line, and every report then sends a detail line. The private records bundle the
 * data of a cloud wizard run, the host state, MySQL open failures, offline writer choices and a
 * pending cloud connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using MySqlConnector;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public partial class ConfigurarBaseDatosControl : UserControl, ICloudConnectionWizardHost, IMySqlLanWizardHost
{
    // Puertos candidatos para el escaneo LAN de MySQL
    private static readonly int[] LanScanPorts = { 3306, 3307 };

    /// <summary>
    /// Static, so this one lock object is shared by every instance of the control.
    /// </summary>
    private static readonly object CloudRefreshCooldownLock = new();
    /// <summary>
    /// A two-minute span, also static and shared across instances.
    /// </summary>
    private static readonly TimeSpan AutomaticCloudRefreshFailureCooldown = TimeSpan.FromMinutes(2);

    private sealed record CloudWizardRun(int BranchId, string BranchName, IProgress<CloudWizardProgress> Progress);

    private sealed record CloudWizardHostState(CloudParamsDto Config, string SignEndpoint, bool IsLocalEndpoint);

    private sealed class SetupProgress : IProgress<MySqlSetupProgress>
    {
        private readonly IProgress<CloudWizardProgress> _wizard;
        /// <summary>
        /// Holds the steps whose title has already been sent, so each title goes out at most once
        /// for each `SetupProgress` instance.
        /// </summary>
        private readonly HashSet<MySqlSetupStep> _shown = new();

        public SetupProgress(IProgress<CloudWizardProgress> wizard)
        {
            _wizard = wizard;
        }

        public void Report(MySqlSetupProgress value)
        {
            // If the first report seen for a step already marks it done, the return skips both the
            // title line and the detail line.
            if (!_shown.Contains(value.Step))
            {
                if (value.StepDone)
                {
                    return;
                }

                _shown.Add(value.Step);
                _wizard.Report(new CloudWizardProgress(StepTitle(value.Step), true));
            }

            // P0 formats a fraction as a whole percent, so 0.42 becomes "text… 42%" (the spacing
            // depends on culture). When there is no fraction, the text is sent as it is.
            string text = value.Fraction is double fraction
                ? $"{value.Text}… {fraction:P0}"
                : value.Text;
            _wizard.Report(new CloudWizardProgress(text, false));
        }

        /// <summary>
        /// Any step not listed falls back to its enum name.
        /// </summary>
        internal static string StepTitle(MySqlSetupStep step) => step switch
        {
            MySqlSetupStep.Download => "Descargar MySQL 8.0.45",
            MySqlSetupStep.VisualCpp => "Revisar Visual C++",
            MySqlSetupStep.Extract => "Copiar los archivos de MySQL",
            MySqlSetupStep.Configure => "Configurar MySQL",
            MySqlSetupStep.Initialize => "Preparar la base de datos de MySQL",
            MySqlSetupStep.Service => "Iniciar el servicio MySQLPRIRATO",
            MySqlSetupStep.Accounts => "Crear la base y los usuarios de PRIRATO",
            MySqlSetupStep.Firewall => "Abrir el puerto en el firewall",
            _ => step.ToString()
        };
    }

    /// <summary>
    /// Pairs a branch with the position and name shown in the selection list. DisplayName starts
    /// empty rather than null.
    /// </summary>
    private sealed class CloudBranchSelectionOption
    {
        public CloudBranchInfo Branch { get; init; }
        public int DisplayIndex { get; init; }
        public string DisplayName { get; init; } = string.Empty;
    }

    /// <summary>
    /// TlsKind is optional and defaults to null.
    /// </summary>
    private sealed record MySqlOpenFailure(string Detail, string Advice, TlsFailureKind? TlsKind = null);

    private sealed record OfflineWriterOption(string Label, string Display);

    private sealed partial record PendingCloudConnection(
        string Alias,
        string ApiKey,
        CloudParamsDto Config,
        string SignEndpoint,
        bool IsLocalEndpoint,
        CloudBranchSelectionResult Branch);
}
