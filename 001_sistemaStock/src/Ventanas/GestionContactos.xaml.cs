/*
 * Shows the contact-management tabs (Proveedores, Clientes, Cobranza) and hides any tab the
 * current user lacks permission for. Each tab's content is built from the DataTemplate in its Tag,
 * and only when that tab is first selected while visible. Permissions are checked on Loaded, and
 * then the selection moves to the first visible tab if needed. Later tab switches go through the
 * same lazy-load step from the SelectionChanged handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using sistemaStock.Services;
using sistemaStock.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using sistemaStock.Models;
using System.Linq;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Interaction logic for GestionContactos.xaml
    /// </summary>
    public partial class GestionContactos : UserControl
    {
        private readonly PermissionService _permissionService;
        private readonly ConnectionMonitor? _connectionMonitor;

        public GestionContactos()
        {
            InitializeComponent();
            ContactTabs.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from selectors nested inside tab content, so only
                // events raised by ContactTabs itself trigger content creation.
                if (Equals(e.OriginalSource, ContactTabs)) EnsureSelectedTabContent();
            };

            try
            {
                // If resolving the service throws, a PermissionService over NullDatabaseHelper
                // with default settings is built instead, so the control still constructs.
                _permissionService = App.ServiceProvider.GetRequiredService<PermissionService>();
            }
            catch (Exception)
            {
                // Fallback defensivo: nunca debe romperse la pestaña por DI incompleto.
                _permissionService = new PermissionService(new NullDatabaseHelper(), Options.Create(new AccessControlSettings()));
            }

            Loaded += GestionContactos_Loaded;

            // GetService returns null when the monitor is not registered, so binding is optional.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);
        }

        private async void GestionContactos_Loaded(object sender, RoutedEventArgs e)
        {
            // The three checks run one after another, and each tab keeps its XAML visibility until
            // its own check finishes.
            tabProveedores.Visibility = await _permissionService.HasPermissionAsync("Contactos.Proveedores") ? Visibility.Visible : Visibility.Collapsed;
            tabClientes.Visibility = await _permissionService.HasPermissionAsync("Contactos.Clientes") ? Visibility.Visible : Visibility.Collapsed;
            tabCobranza.Visibility = await _permissionService.HasPermissionAsync("Contactos.Cobranza") ? Visibility.Visible : Visibility.Collapsed;

            // The control may have been unloaded during the awaits; selection and content creation
            // are skipped then.
            if (!IsLoaded) return;

            if (ContactTabs.SelectedItem is not TabItem { Visibility: Visibility.Visible })
            {
                // Picks the first visible tab in the order Proveedores, Clientes, Cobranza; if
                // none is visible, FirstOrDefault yields null and the selection is cleared.
                ContactTabs.SelectedItem = new[] { tabProveedores, tabClientes, tabCobranza }.FirstOrDefault(tab => tab.Visibility == Visibility.Visible);
            }

            EnsureSelectedTabContent();
        }

        private void EnsureSelectedTabContent()
        {
            if (!IsLoaded) return;
            // Content is created at most once per tab: a hidden tab, a missing selection or
            // existing content all return early.
            if (ContactTabs.SelectedItem is not TabItem { Visibility: Visibility.Visible } tab || tab.Content is not null) return;
            // A tab whose Tag is not a DataTemplate stays empty.
            if (tab.Tag is DataTemplate template)
            {
                tab.Content = template.LoadContent();
            }
        }
    }
}
