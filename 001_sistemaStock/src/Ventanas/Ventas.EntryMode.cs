/*
 * Part of the Ventas control: it declares the entry modes and quantity-adjustment outcomes,
 * decides whether Mercado Pago QR checkout can be offered, and converts sale-line view models into
 * VentaItem records. The QR check loads the local config, queries the backend status, stamps the
 * cache time and passes the status to GuardarEstadoPointCache. It then combines config readiness,
 * QR flag, region and account currency into one availability answer.
 */
using LiveCharts;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using FocusManager = System.Windows.Input.FocusManager;
using IO = System.IO;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The explicit values make the zero default NoAplica, so an unassigned result reads as
        /// "not applicable" rather than applied or rejected.
        /// </summary>
        private enum AjusteCantidadResultado
        {
            NoAplica = 0,
            Aplicado = 1,
            Rechazado = 2
        }

        /// <summary>
        /// Sale is the zero value, so a field of this type that is never assigned behaves as a
        /// normal sale.
        /// </summary>
        internal enum EntryMode
        {
            Sale = 0,
            Budget = 1,
            Delivery = 2
        }

        // —— Mercado Pago Point (QR) ——
        /// <summary>
        /// Consulta el estado del QR en Mercado Pago, guarda la caché y devuelve si se puede cobrar
        /// junto con la caja destino codificada. Ante un error se registra el aviso y se da por no disponible.
        /// </summary>
        private async Task<(bool Enabled, string CajaDestino)> RevalidarPointCacheCoreAsync()
        {
            try
            {
                var config = MpQrLocalConfig.Load();
                var status = await PointIntegrationFactory.BackendClient.GetStatusAsync();
                // The timestamp is set only after GetStatusAsync returns, so a failed query leaves
                // the previous cache time unchanged.
                _pointCacheUtc = DateTime.UtcNow;
                GuardarEstadoPointCache(status);

                // A null status counts as QR disabled and passes a null currency, so a missing
                // backend answer never enables checkout.
                var disponible = MpQrCheckoutRules.IsAvailable(
                    config.ListoParaCobrar,
                    status?.QrEnabled ?? false,
                    BusinessRegion.IsUruguay,
                    status?.AccountCurrency);
                // CajaDestino is encoded only when checkout is available and is null otherwise; a
                // caller never gets a target without availability.
                return (disponible, disponible ? MpQrCheckoutRules.EncodeTarget(config.CajaExternalId) : null);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here, including the config load and the
                // cache save. All of them are logged as a warning and reported as unavailable with
                // no target.
                AppLog.Advertencia(
                    nameof(Ventas),
                    "QrEstado",
                    "No se pudo consultar el estado del QR de Mercado Pago.",
                    "FALLA",
                    extra: MpDiagnostics.BuildExtra(null, ex));

                return (false, null);
            }
        }
    }

    internal static class VmExt
    {
        /// <summary>
        /// vm.ProductoOriginal must be non-null, because several fields read it. Weight-based sale
        /// is forced off whenever ModoIndumentaria is on. The initializer runs after the
        /// constructor, so a null UnidadMedida ends up as an empty string on the item.
        /// </summary>
        public static VentaItem ToVentaItem(this Ventas.VentaItemViewModel vm)
        {
            return new VentaItem(
                vm.VentaItemProductoId,
                vm.Articulo,
                vm.Marca,
                vm.Categoria,
                vm.PrecioVentaUnitario,
                vm.Cantidad,
                vm.Talle,
                vm.Color,
                vm.ProductoOriginal.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                vm.ProductoOriginal.UnidadMedida,
                vm.ProductoOriginal.VarianteAtributo1Nombre,
                vm.ProductoOriginal.VarianteAtributo2Nombre)
            {
                ProductoSucursalId = vm.ProductoOriginal.SucursalId,
                ProductoNumeroSucursal = vm.ProductoOriginal.NumeroSucursal,
                CodigoBarra = vm.ProductoOriginal.CodigoBarra,
                AlicuotaIva = vm.AlicuotaIvaPct,
                IvaGestionPorcentaje = vm.IvaGestionPorcentaje,
                CostoUnitarioAlVender = vm.CostoUnitarioAlVender,
                ListaPrecioId = vm.ListaPrecioId,
                PrecioUnitarioVenta = vm.PrecioVentaUnitario,
                VentaPorPeso = vm.ProductoOriginal.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                UnidadMedida = vm.ProductoOriginal.UnidadMedida ?? string.Empty
            };
        }
    }
}
