using System.Windows;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    // Vincula la clase code-behind con el archivo XAML correspondiente
    public partial class ConfigurarPermisosEmpleado : Window
    {
        // Clave canónica: no textos traducidos que la UI pueda cambiar después.
        private static readonly HashSet<string> PERMISOS_CONTROL_CAJA_OBLIGATORIOS =
            new HashSet<string>(
                new[]
                {
                    "Ventas.ControlCaja",
                    "Ventas.ControlCaja.Abrir",
                    "Ventas.ControlCaja.Cerrar"
                },
                StringComparer.OrdinalIgnoreCase);
        private readonly IDatabaseHelper _dbHelper;
        private AccessControlSettings? _defaults;
        private readonly ConnectionMonitor? _connectionMonitor;
        private bool _estaCargando = false;
        private int _guardando = 0;
        private const string ROL_A_CONFIGURAR = "Empleado";
        // Si la lectura de los permisos guardados falla, no se puede reconstruir el diálogo con lo
        // que la persona cree configurar: en ese estado guardar reemplazaría cada permiso de
        // empleados por el default, destruyendo un arqueo ciego activado o una tolerancia
        // a propósito. El guardado queda bloqueado hasta poder leer los permisos reales.
        private bool _lecturaPermisosFallida;
        internal const string MensajeGuardadoBloqueado =
            "No se pudieron leer los permisos guardados, así que lo que ves son los valores " +
            "por defecto. Guardar ahora reemplazaría los permisos reales: cerrá esta ventana, " +
            "revisá la conexión y volvé a abrirla.";

        // Lo último que la BD tiene para la tolerancia del arqueo ciego: el guardado vuelve a
        // leerla y, si no puede, conserva este valor.
        private decimal _toleranciaCargada = 100m;

        // Permisos guardados pero sin pantalla propia en el diálogo. Se capturan solo cuando la
        // lectura de la BD fue exitosa y se reescriben intactos en el guardado: así, reabrir
        // este diálogo y guardar no los revierte.
        private IReadOnlyList<(string Clave, bool Valor)> _permisosSinPantallaGuardados =
            Array.Empty<(string, bool)>();

        // Nombres visibles de cada permiso; las claves son los identificadores internos.
        private static readonly Dictionary<string, string> NOMBRES_AMIGABLES = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Inicio", "Inicio" },
            { "Inicio.VerImportes", "Mostrar importes en Inicio y sus detalles" },
            { "Stock", "Stock" },
            { "Contactos", "Contactos" },
            { "Contactos.Proveedores", "Proveedores" },
            { "Contactos.Clientes", "Clientes" },
            { "Contactos.CuentasCorrientes", "Cuentas Corrientes" },
            { "Contactos.CuentasCorrientes.AjusteManual", "Ajuste manual (Débito/Crédito)" },
            { "Notas", "Notas" },
            { "Ventas", "Ventas" },
            { "Ventas.IngresoMultiple", "Ingreso múltiple (F1)" },
            { "Ventas.IngresoManual", "Ingreso manual (F2)" },
            { "Ventas.AplicarAjuste", "Aplicar ajuste (F3)" },
            { "Ventas.PonerEnEspera", "Poner/recuperar espera (F4)" },
            { "Ventas.CambiarMoneda", "Cambiar moneda (F5)" },
            { "Ventas.EditarPrecio", "Ver/editar precio (F6)" },
            { "Ventas.CobrarVenta", "Cobrar venta (F7)" },
            { "Ventas.CrearPresupuesto", "Crear presupuesto (F8)" },
            { "Ventas.CrearRemito", "Crear remito (F8)" },
            { "Ventas.ConvertirRemito", "Convertir remito en venta" },
            { "Informes.VerRemitos", "Ver remitos en historial" },
            { "Informes.AnularRemito", "Anular remitos" },
            { "Informes.EliminarVenta", "Eliminar ventas" },
            { "Ventas.ControlCaja", "Control de caja (F9)" },
            { "Ventas.ControlCaja.Abrir", "Abrir caja" },
            { "Ventas.ControlCaja.Cerrar", "Cerrar caja" },
            { "Ventas.ControlCaja.Movimientos", "Registrar movimientos" },
            { "Ventas.ControlCaja.IngresoManual", "Ingreso manual" },
            { "Ventas.ControlCaja.Aporte", "Aporte" },
            { "Ventas.ControlCaja.Retiro", "Retiro" },
            { "Ventas.ControlCaja.Gasto", "Gasto" },
            { "Ventas.ControlCaja.Pago", "Pago" },
            { "Ventas.ControlCaja.Desperdicios", "Registrar desperdicios" },
            { "Ventas.ControlCaja.Arqueo", "Arqueo de caja" },
            { "Ventas.ControlCaja.VerInforme", "Ver informe de caja" },
            { "Ventas.ReporteCaja", "Detalle del informe de caja" },
            { "Ventas.ReporteCaja.VentasBrutas", "Ventas brutas" },
            { "Ventas.ReporteCaja.Descuentos", "Descuentos" },
            { "Ventas.ReporteCaja.Recargos", "Recargos" },
            { "Ventas.ReporteCaja.VentasNetas", "Ventas netas" },
            { "Ventas.ReporteCaja.NumeroTransacciones", "Número de transacciones" },
            { "Ventas.ReporteCaja.ImpuestosNoFiscales", "Impuestos en ventas no fiscales" },
            { "Ventas.ReporteCaja.ImpuestosFiscales", "Impuestos en ventas fiscales" },
            { "Ventas.ReporteCaja.ImpuestosTotales", "Impuestos totales" },
            { "Ventas.ReporteCaja.PromedioPorVenta", "Promedio por venta" },
            { "Ventas.ReporteCaja.CostoMercaderia", "Costo de mercadería" },
            { "Ventas.ReporteCaja.GananciaBruta", "Ganancia bruta" },
            { "Ventas.ReporteCaja.VentasPorMoneda", "Ventas por moneda" },
            { "Ventas.ReporteCaja.MetodosPago", "Métodos de pago" },
            { "Ventas.ReporteCaja.TopVendidos", "Vendidos del período" },
            { "Ventas.MetodoPago.CuentaCorriente", "Pago con Cuenta Corriente" },
            { "Precios", "Precios" },
            { "Informes", "Informes" },
            { "Informes.Ganancias", "Ganancias (ver ganancia, costo y margen)" },
            { "Informes.Historial", "Historial" },
            { "Informes.PorProducto", "Por producto" },
            { "Informes.Graficos", "Ventas" },
            { "Informes.Rotacion", "Rotación" },
            { "Informes.Caja", "Caja" },
            { "Informes.BajoStock", "Reposición" },
            { "Informes.Stock", "Stock (valorización)" },
            { "Contactos.Cobranza", "Cobranza (deudas de clientes)" },
            { "Ajustes", "Ajustes" },
            { "Ajustes.DatosArca", "Datos ARCA" },
            { "Ajustes.DatosNoFiscales", "Datos no fiscales" },
            { "Ajustes.Impresora", "Impresora" },
            { "Ajustes.ClaveApiGemini", "Clave API Gemini" },
            { "Ajustes.BaseDeDatos", "Base de datos" },
            { "Ajustes.Respaldo", "Respaldo" },
            { "Ajustes.Extra", "Preferencias" },
            { "Ajustes.Integraciones", "Integraciones" },
            { "Gemini", "Gemini (IA)" },
            { "GestionUsuarios", "Gestión de usuarios" },
            { "MenuHerramientas", "Menú herramientas" }
        };

        // Iconos de MaterialDesignThemes para las secciones de primer nivel.
        private static readonly Dictionary<string, string> ICONOS_SECCION = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Inicio", "HomeOutline" },
            { "Stock", "PackageVariantClosed" },
            { "Contactos", "AccountGroup" },
            { "Ventas", "PointOfSale" },
            { "Notas", "NoteTextOutline" },
            { "Precios", "TagOutline" },
            { "Informes", "ChartBoxOutline" },
            { "Ajustes", "CogOutline" },
            { "Gemini", "RobotOutline" },
            { "GestionUsuarios", "ShieldAccountOutline" },
            { "MenuHerramientas", "Tools" }
        };

        internal static string? IconoSeccion(string clave)
        {
            return ICONOS_SECCION.TryGetValue(clave, out var icono) ? icono : null;
        }

        // Claves de permiso que el sistema guarda "con su valor" pero que NO se muestran en este diálogo
        // (no tienen pantalla propia en el arbol): hoy, el costo, la ganancia y los vendidos del
        // informe de caja. Se conservan tal como estaban al guardar.
        private static readonly HashSet<string> PERMISOS_SIN_PANTALLA =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "Ventas.ReporteCaja.CostoMercaderia",
                "Ventas.ReporteCaja.GananciaBruta",
                "Ventas.ReporteCaja.TopVendidos"
            };

        internal static bool EsPermisoSinPantalla(string? clave)
            => !string.IsNullOrWhiteSpace(clave) && PERMISOS_SIN_PANTALLA.Contains(clave.Trim());

        /// <summary>
        /// De los permisos guardados, devuelve los que no tienen pantalla propia en el diálogo,
        /// con su valor, para reescribirlos intactos al guardar.
        /// </summary>
        internal static IReadOnlyList<(string Clave, bool Valor)> PermisosSinPantallaAConservar(
            IReadOnlyDictionary<string, bool> excepciones)
        {
            return excepciones
                .Where(kv => EsPermisoSinPantalla(kv.Key))
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
        }

        internal static string? NombreAmigable(string clave)
        {
            return NOMBRES_AMIGABLES.TryGetValue(clave, out var nombre) ? nombre : null;
        }

        /// <summary>
        /// Orden de los permisos dentro de la sección Informes.
        /// </summary>
        internal static IReadOnlyList<string> OrdenInformes => ORDEN_INFORMES;

        private static readonly List<string> ORDEN_TOP_LEVEL = new()
        {
            "Inicio", "Stock", "Contactos", "Ventas", "Notas",
            "Precios", "Informes", "Ajustes", "Gemini", "GestionUsuarios", "MenuHerramientas"
        };

        private static readonly List<string> ORDEN_CONTACTOS = new()
        {
            "Contactos.Proveedores", "Contactos.Clientes", "Contactos.CuentasCorrientes", "Contactos.Cobranza"
        };

        private static readonly List<string> ORDEN_VENTAS = new()
        {
            "Ventas.IngresoMultiple", "Ventas.IngresoManual", "Ventas.AplicarAjuste", "Ventas.PonerEnEspera",
            "Ventas.CambiarMoneda", "Ventas.EditarPrecio", "Ventas.CobrarVenta",
            "Ventas.CrearPresupuesto", "Ventas.CrearRemito", "Ventas.ConvertirRemito",
            "Ventas.MetodoPago.CuentaCorriente",
            "Ventas.ControlCaja", "Ventas.ReporteCaja"
        };

        private static readonly List<string> ORDEN_CONTROL_CAJA = new()
        {
            "Ventas.ControlCaja", "Ventas.ControlCaja.Abrir", "Ventas.ControlCaja.Cerrar",
            "Ventas.ControlCaja.Movimientos", "Ventas.ControlCaja.IngresoManual", "Ventas.ControlCaja.Aporte",
            "Ventas.ControlCaja.Retiro", "Ventas.ControlCaja.Gasto", "Ventas.ControlCaja.Pago",
            "Ventas.ControlCaja.Desperdicios", "Ventas.ControlCaja.Arqueo", "Ventas.ControlCaja.VerInforme"
        };

        private static readonly List<string> ORDEN_REPORTE_CAJA = new()
        {
            "Ventas.ReporteCaja",
            "Ventas.ReporteCaja.VentasBrutas",
            "Ventas.ReporteCaja.Descuentos",
            "Ventas.ReporteCaja.Recargos",
            "Ventas.ReporteCaja.VentasNetas",
            "Ventas.ReporteCaja.NumeroTransacciones",
            "Ventas.ReporteCaja.ImpuestosNoFiscales",
            "Ventas.ReporteCaja.ImpuestosFiscales",
            "Ventas.ReporteCaja.ImpuestosTotales",
            "Ventas.ReporteCaja.PromedioPorVenta",
            "Ventas.ReporteCaja.CostoMercaderia",
            "Ventas.ReporteCaja.GananciaBruta",
            "Ventas.ReporteCaja.VentasPorMoneda",
            "Ventas.ReporteCaja.MetodosPago",
            "Ventas.ReporteCaja.TopVendidos"
        };

        private static readonly List<string> ORDEN_INFORMES = new()
        {
            "Informes",
            "Informes.Historial",
            "Informes.Ganancias",
            "Informes.PorProducto",
            "Informes.Graficos",
            "Informes.Rotacion",
            "Informes.Caja",
            "Informes.BajoStock",
            "Informes.VerRemitos",
            "Informes.AnularRemito",
            "Informes.EliminarVenta",
            "Informes.Stock"
        };

        private static readonly List<string> ORDEN_AJUSTES = new()
        {
            "Ajustes", "Ajustes.DatosArca", "Ajustes.DatosNoFiscales", "Ajustes.Impresora",
            "Ajustes.ClaveApiGemini", "Ajustes.BaseDeDatos", "Ajustes.Respaldo", "Ajustes.Extra",
            "Ajustes.Integraciones"
        };

        /// <summary>
        /// Orden canónico de las opciones dentro de cada sección multinivel, acorde al flujo de uso
        /// del software. Lo que no esté listado se ordena al final de su nivel y, ante empate,
        /// por nombre.
        /// </summary>
        private static readonly Dictionary<string, List<string>> ORDEN_POR_SECCION =
            new(StringComparer.OrdinalIgnoreCase)
            {
                { "Contactos", ORDEN_CONTACTOS },
                { "Ventas", ORDEN_VENTAS },
                { "Ventas.ControlCaja", ORDEN_CONTROL_CAJA },
                { "Ventas.ReporteCaja", ORDEN_REPORTE_CAJA },
                { "Informes", ORDEN_INFORMES },
                { "Ajustes", ORDEN_AJUSTES }
            };

        /// <summary>
        /// Builds a numeric sort key from the key's segments: the top-level position times 10000,
        /// then the child position within each ordered section times 100, 10 and 1 for the next
        /// levels. For "Ventas.ControlCaja.Abrir" this gives 3*10000 + 11*100 + 1*10 = 31110.
        /// Deeper levels add nothing because the offset reaches 0, and a child index of 10 or more
        /// spills into the next digit up.
        /// </summary>
        private static int GetOrderIndex(string key)
        {
            var segmentos = key.Split('.');
            var indiceTopLevel = ORDEN_TOP_LEVEL.IndexOf(segmentos[0]);
            // A top-level key that is not listed gets Count, which is 11, so it sorts after every
            // known section (110000 and above).
            if (indiceTopLevel < 0)
            {
                indiceTopLevel = ORDEN_TOP_LEVEL.Count;
            }

            var orden = indiceTopLevel * 10000;
            var desplazamiento = 100;
            var claveSeccion = segmentos[0];

            for (int i = 1; i < segmentos.Length && desplazamiento > 0; i++, desplazamiento /= 10)
            {
                // Only sections listed in ORDEN_POR_SECCION add a child offset. Children of any
                // other section tie here and fall back to the name comparison in the sort.
                if (ORDEN_POR_SECCION.TryGetValue(claveSeccion, out var ordenHijos))
                {
                    var claveAcotada = string.Join('.', segmentos.Take(i + 1));
                    var indiceHijo = ordenHijos.IndexOf(claveAcotada);
                    if (indiceHijo < 0)
                    {
                        // A child that is not listed gets Count, so it sorts after the listed
                        // children of the same section.
                        indiceHijo = ordenHijos.Count;
                    }
                    orden += indiceHijo * desplazamiento;
                }
                // The next level looks up its ordering under the prefix built so far, for example
                // "Ventas.ControlCaja" at depth 2.
                claveSeccion = string.Join('.', segmentos.Take(i + 1));
            }

            return orden;
        }

        /// <summary>
        /// Secciones que solo agrupan permisos checkeables ya listados por separado. Se muestran
        /// en el árbol pero no se guardan como permiso.
        /// </summary>
        private static readonly HashSet<string> SECCIONES_SOLO_AGRUPACION =
            new(StringComparer.OrdinalIgnoreCase)
            {
                "Ventas.ReporteCaja"
            };

        /// <summary>
        /// Looks in the visible tree, including nested nodes, and matches the key ignoring case. It
        /// returns false when no node has that key.
        /// </summary>
        private bool TryGetItemState(string claveSeccion, out bool permitido)
        {
            var item = Flatten(ListaPermisosVisibles).FirstOrDefault(
                x => string.Equals(x.ClaveSeccion, claveSeccion, StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                permitido = item.Permitido;
                return true;
            }

            permitido = false;
            return false;
        }

        // Agregamos una lista observable que contendrá los ítems de la interfaz de usuario
        public ObservableCollection<PermisoTreeItem> ListaPermisosVisibles { get; set; } = new ObservableCollection<PermisoTreeItem>();

        /// <summary>
        /// This is a settable delegate so the warnings from the guards and the load error can be
        /// sent somewhere other than a message box.
        /// </summary>
        internal Action<string, string> AvisoAlUsuario { get; set; } = (mensaje, titulo) =>
            CustomMessageBox.Show(mensaje, titulo, MessageBoxButton.OK, MessageBoxImage.Warning);

        public ConfigurarPermisosEmpleado(
            IDatabaseHelper databaseHelper,
            Microsoft.Extensions.Options.IOptions<AccessControlSettings> accessSettings)
        {
            InitializeComponent();

            _dbHelper = databaseHelper ?? throw new ArgumentNullException(nameof(databaseHelper));
            if (accessSettings == null) throw new ArgumentNullException(nameof(accessSettings));
            // The defaults come from appsettings through AccessControlHelper. The accessSettings
            // argument is only checked for null.
            _defaults = AccessControlHelper.LoadFromAppSettings();

            // The window is its own binding source, because the XAML binds the TreeView to
            // ListaPermisosVisibles.
            this.DataContext = this;
            this.Loaded += ConfigurarPermisosEmpleado_Loaded;
            this.Activated += ConfigurarPermisosEmpleado_Activated;
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToWindow(this);
        }

        private async void ConfigurarPermisosEmpleado_Loaded(object sender, RoutedEventArgs e)
        {
            await CargarPermisosActualesAsync();
        }

        /// <summary>
        /// Retries the load on activation while the tree is still empty. The _estaCargando flag
        /// keeps this from overlapping the load started by Loaded.
        /// </summary>
        private async void ConfigurarPermisosEmpleado_Activated(object sender, EventArgs e)
        {
            if (ListaPermisosVisibles.Count == 0)
            {
                await CargarPermisosActualesAsync();
            }
        }

        /// <summary>
        /// Obtiene los permisos del rol "Empleado" actual y puebla nuestra estructura
        /// de árbol ("ListaPermisosVisibles") para mostrar en la interfaz de usuario.
        /// </summary>
        private async Task CargarPermisosActualesAsync()
        {
            // Loaded and Activated can both start a load. Without this guard, two loads would
            // clear and fill the same collection at once.
            if (_estaCargando)
            {
                return;
            }

            _estaCargando = true;
            try
            {
                // Clearing the tree first means a repeated load rebuilds it instead of adding
                // duplicate nodes.
                ListaPermisosVisibles.Clear();

                // Si _defaults está vacío, recarga defaults desde appsettings
                if (_defaults == null || _defaults.Count == 0)
                {
                    _defaults = AccessControlHelper.LoadFromAppSettings();
                }

                // Si sigue sin tener datos, no podemos continuar seguro
                if (_defaults == null || _defaults.Count == 0)
                {
                    CustomMessageBox.Show("No se pudo cargar la configuración de acceso base.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Close();
                    return;
                }

                // 1. Obtener los Default actuales del sistema (settings).
                var permisosPorDefecto = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _defaults)
                {
                    // A default key counts as allowed for the role only if its role list contains
                    // "Empleado", ignoring case. A null list means not allowed.
                    bool esta_en_empleado = kv.Value != null &&
                                            kv.Value.Contains(ROL_A_CONFIGURAR, StringComparer.OrdinalIgnoreCase);
                    permisosPorDefecto[kv.Key] = esta_en_empleado;
                }

                // 2. Obtener las Excepciones que ya tiene en la BD (Solo si la cambió a mano en la interfaz).
                var excepcionesDb = new Dictionary<string, bool>();
                // This is reset on every load, so a later successful read unblocks saving.
                _lecturaPermisosFallida = false;
                try
                {
                    var excepcionesLeidas = await _dbHelper.GetPermisosExcepcionesParaRolAsync(ROL_A_CONFIGURAR);
                    // Aliases are normalized before analysis, so old and current key names land on
                    // the same canonical key.
                    PermissionAliasHelper.NormalizeDictionary(excepcionesLeidas);
                    var analisis = PermissionSanitizer.Analyze(ROL_A_CONFIGURAR, excepcionesLeidas, _defaults);

                    excepcionesDb = analisis.EffectiveOverrides;
                    // This is captured only after a successful read. If the read fails, the
                    // previous list is kept, and the failure flag blocks saving anyway.
                    _permisosSinPantallaGuardados = PermisosSinPantallaAConservar(excepcionesDb);
                    chkArqueoCiego.IsChecked = excepcionesDb.TryGetValue(
                        "__Caja.ArqueoCiego", out var arqueoCiego) && arqueoCiego;
                    // The tolerance parsed here is only a fallback for the moment of saving, when
                    // ToleranciaVigenteAsync reads it again.
                    _toleranciaCargada = CajaDifferenceSettings.ParseTolerancia(excepcionesDb);
                }
                catch (Exception exPerm)
                {
                    _lecturaPermisosFallida = true;
                    AppLog.Error("Usuarios", "PermisosEmpleado",
                        "No se pudieron leer los permisos guardados; se bloquea el guardado.",
                        exPerm, "FALLA");
                    AvisoAlUsuario("Error al cargar la configuración de permisos guardada. " +
                        "Mientras no se pueda leer, no se podrá guardar.", "Error");
                }

                // Posibles claves extra que están en BD pero que el Catálogo no encontró
                foreach (var clave in excepcionesDb.Keys)
                {
                    // Keys starting with "__" are settings such as the blind count and tolerance,
                    // not permissions, so they never become tree nodes. Any other stored key that
                    // is unknown to the catalogue is still shown, with a default of false.
                    if (!clave.StartsWith("__", StringComparison.OrdinalIgnoreCase) && !permisosPorDefecto.ContainsKey(clave))
                    {
                        permisosPorDefecto[clave] = false;
                    }
                }

                // 3. Construir el Árbol (Jerarquía y Nombres Amigables)
                var dic_nodos = new Dictionary<string, PermisoTreeItem>();

                // Sorting by the order key before building means that children are added to their
                // parent's Hijos in canonical order.
                var clavesOrdenadas = permisosPorDefecto.Keys.ToList();
                clavesOrdenadas.Sort((a, b) =>
                {
                    int primerNivel = GetOrderIndex(a).CompareTo(GetOrderIndex(b));
                    // When two keys have the same order key, they are sorted by key, ignoring
                    // case, so the result does not depend on dictionary order.
                    return primerNivel != 0 ? primerNivel : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
                });

                foreach (var clavePerm in clavesOrdenadas)
                {
                    // Los permisos sin pantalla propia se conservan al guardar
                    // pero no se muestran como opción.
                    if (EsPermisoSinPantalla(clavePerm))
                    {
                        // These keys are left out of the tree. They are written back on save from
                        // _permisosSinPantallaGuardados.
                        continue;
                    }

                    var partes = clavePerm.Split('.');
                    PermisoTreeItem? padreActual = null;
                    string claveAcumulada = "";

                    for (int i = 0; i < partes.Length; i++)
                    {
                        claveAcumulada = i == 0 ? partes[0] : $"{claveAcumulada}.{partes[i]}";

                        // Extraer si está prendido (true) o apagado (false) considerando BD override
                        bool defaultes = permisosPorDefecto.TryGetValue(claveAcumulada, out bool def) ? def : false;
                        // A stored override wins over the role default. An intermediate segment
                        // with neither a default nor an override starts as false.
                        bool estadoActual = excepcionesDb.TryGetValue(claveAcumulada, out bool ex) ? ex : defaultes;

                        string textoAMostrar = NOMBRES_AMIGABLES.TryGetValue(claveAcumulada, out string? nombreConocido) ? nombreConocido : partes[i];

                        if (i == 0)
                        {
                            // Roots are indexed by key. Children are looked up in their parent's
                            // Hijos, because each one is reached through its full accumulated key.
                            if (!dic_nodos.TryGetValue(claveAcumulada, out var raizExistente) || raizExistente == null)
                            {
                                raizExistente = new PermisoTreeItem(claveAcumulada, textoAMostrar, estadoActual);
                                dic_nodos[claveAcumulada] = raizExistente;
                            }
                            else
                            {
                                // A node first created as an ancestor of an earlier key takes its
                                // own value when its own key comes up later.
                                raizExistente.Permitido = estadoActual;
                            }

                            padreActual = raizExistente;
                        }
                        else
                        {
                            var hijoExistente = padreActual.Hijos.FirstOrDefault(h => h.ClaveSeccion == claveAcumulada);
                            if (hijoExistente == null)
                            {
                                hijoExistente = new PermisoTreeItem(claveAcumulada, textoAMostrar, estadoActual, padreActual);
                                padreActual.Hijos.Add(hijoExistente);
                            }
                            else
                            {
                                // The same happens at child level: the value from the node's own
                                // key replaces the one it got as an intermediate segment.
                                hijoExistente.Permitido = estadoActual; // Sobrescribir a nivel hijo
                            }

                            padreActual = hijoExistente;
                        }
                    }
                }

                // Asignar íconos a las secciones conocidas (y dejar null a las desconocidas:
                // el XAML oculta el icono cuando no lo tiene, sin espacios en blanco).
                foreach (var nodo in dic_nodos.Values)
                {
                    // Only top-level nodes are in dic_nodos, so child nodes keep a null icon, and
                    // the XAML collapses an icon that is null.
                    nodo.Icono = IconoSeccion(nodo.ClaveSeccion);
                }

                // Primero las secciones en el orden canónico; luego las demás en orden de inserción.
                foreach (var topClave in ORDEN_TOP_LEVEL)
                {
                    if (dic_nodos.TryGetValue(topClave, out var nodo))
                    {
                        ListaPermisosVisibles.Add(nodo);
                    }
                }

                // Top-level sections that are not in ORDEN_TOP_LEVEL are added after the known
                // ones.
                foreach (var kv in dic_nodos)
                {
                    if (!ORDEN_TOP_LEVEL.Any(o => string.Equals(o, kv.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        ListaPermisosVisibles.Add(kv.Value);
                    }
                }

                // The order matters here. Nesting has to come before the parents are recalculated,
                // so each parent's state reflects its final children. Editability is applied last,
                // on the final tree.
                AnidarPermisosDependientes(ListaPermisosVisibles);
                RecalcularPadresDesdeHijos(ListaPermisosVisibles);
                AplicarEditabilidadPermisos(Flatten(ListaPermisosVisibles));
                // The current search text is applied again so a reload does not show the whole
                // tree under an active search.
                FiltrarPermisos(txtBuscarPermiso.Text);
                AppLog.Info(
                    "Usuarios",
                    "PermisosEmpleado",
                    "Permisos cargados para configuracion.",
                    "OK",
                    null,
                    null,
                    null,
                    null,
                    new Dictionary<string, string>
                    {
                        { "Secciones", ListaPermisosVisibles.Count.ToString() }
                    });
            }
            finally
            {
                _estaCargando = false;
            }
        }

        /// <summary>
        /// Lógica para el botón de guardar. Lee todos los "Checkboxes" del Árbol y los guarda
        /// como excepciones del rol, junto con el arqueo ciego y la tolerancia vigente.
        /// </summary>
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so a second click could start another save while the
            // first is still awaiting. The atomic flag discards any click that arrives during a
            // save, and the finally block releases it.
            if (Interlocked.CompareExchange(ref _guardando, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // Doble candado: se exige el permiso GestionUsuarios y ser administrador, porque
                // esto cambia qué pueden hacer los empleados.
                if (!await PermissionGuard.RequireAsync("GestionUsuarios", "cambiar los permisos de los empleados", AvisoAlUsuario)) return;
                if (!PermissionGuard.RequireAdministrator("cambiar los permisos de los empleados", AvisoAlUsuario))
                {
                    return;
                }

                // Sin permisos leídos esto guardaría los valores por defecto sobre los reales. Se
                // corta antes que la comprobación de _defaults para que el motivo mostrado sea el
                // verdadero, no un "falta la configuración base" equivocado.
                if (_lecturaPermisosFallida)
                {
                    AvisoAlUsuario(MensajeGuardadoBloqueado, "No se puede guardar");
                    return;
                }

                if (_defaults == null)
                {
                    CustomMessageBox.Show("Error: Falta la configuración de acceso base.", "Error Interno", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The tolerance is not editable here. It is read again just before saving, so a
                // value changed elsewhere while the dialog was open is not overwritten.
                var toleranciaVigente = await ToleranciaVigenteAsync();

                var permisosGuardar = new List<(string Clave, bool Valor)>();
                // cajaActiva is true only when a "Ventas" node exists and is unchecked. In every
                // other case, the mandatory cash-register keys are forced on below.
                var cajaActiva = TryGetItemState("Ventas", out var ventaActiva) && !ventaActiva;

                foreach (var item in Flatten(ListaPermisosVisibles))
                {
                    // Las secciones-solo-agrupación (Ventas.ReporteCaja) no son permisos: no se
                    // guardan, así un valor leído del catálogo no se recrearía al grabar.
                    if (SECCIONES_SOLO_AGRUPACION.Contains(item.ClaveSeccion))
                    {
                        continue;
                    }

                    // Forcing the value here also updates the checkbox, so the screen matches what
                    // gets saved.
                    if (PERMISOS_CONTROL_CAJA_OBLIGATORIOS.Contains(item.ClaveSeccion) && !cajaActiva)
                    {
                        item.Permitido = true;
                    }
                    permisosGuardar.Add((item.ClaveSeccion, item.Permitido));
                }

                // Los permisos sin pantalla propia se reescriben con el valor que tenían guardado.
                permisosGuardar.AddRange(_permisosSinPantallaGuardados);

                // Se agregan el arqueo ciego marcado y la tolerancia vigente.
                var guardar = CajaDifferenceSettings.WithTolerancia(
                    CajaBlindCountPolicy.WithArqueoCiego(
                        permisosGuardar, chkArqueoCiego.IsChecked == true),
                    toleranciaVigente);
                // Se guarda todo en un solo lote.
                await _dbHelper.SavePermisosExcepcionesBatchAsync(ROL_A_CONFIGURAR, guardar);
                // Invalidating the permission cache makes the new overrides take effect without
                // restarting. This is skipped if the service is not registered.
                ServiceProviderServiceExtensions.GetService<sistemaStock.Services.PermissionService>(App.ServiceProvider)?.InvalidateCache("ConfigurarPermisosEmpleado.Guardar");
                CustomMessageBox.Show("Permisos para empleados actualizados.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                AppLog.Info("Usuarios", "PermisosEmpleado", "Permisos de empleado actualizados.");
                // Closing happens only on success. After an exception the dialog stays open so the
                // user can retry.
                CerrarVentanaConResultado(true);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al guardar los permisos: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Usuarios", "PermisosEmpleado", "Error al guardar permisos de empleado.", ex, "FALLA");
            }
            finally
            {
                Interlocked.Exchange(ref _guardando, 0);
            }
        }

        /// <summary>
        /// Relee la tolerancia guardada justo antes de guardar; si no puede leerla, conserva la
        /// que se cargó al abrir el diálogo.
        /// </summary>
        private async Task<decimal> ToleranciaVigenteAsync()
        {
            try
            {
                // The same normalization as the load is applied, so the tolerance key is found
                // under its canonical name.
                var excepciones = await _dbHelper.GetPermisosExcepcionesParaRolAsync(ROL_A_CONFIGURAR);
                PermissionAliasHelper.NormalizeDictionary(excepciones);
                return CajaDifferenceSettings.ParseTolerancia(excepciones);
            }
            catch (Exception)
            {
                // Any read failure falls back to the tolerance loaded at open, which starts at 100
                // when it was never read.
                return _toleranciaCargada;
            }
        }

        // Helpers y Métodos Extendidos

        private void CerrarVentanaConResultado(bool resultado)
        {
            try
            {
                // DialogResult can only be set on a window opened with ShowDialog. Otherwise WPF
                // throws InvalidOperationException, and the window is closed directly instead.
                if (System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                {
                    this.DialogResult = resultado;
                    return;
                }
            }
            catch (InvalidOperationException)
            {
            }

            this.Close();
        }

        // Desenvuelve el Árbol en una secuencia plana para recorrerlo
        private static IEnumerable<PermisoTreeItem> Flatten(IEnumerable<PermisoTreeItem> items)
        {
            foreach (var it in items)
            {
                yield return it;
                foreach (var c in Flatten(it.Hijos)) yield return c;
            }
        }

        // Permisos que se muestran colgando de otro permiso: (hijo, padre).
        internal static readonly (string Hijo, string Padre)[] PERMISOS_ANIDADOS =
        {
            ("Ventas.ControlCaja.IngresoManual", "Ventas.ControlCaja.Movimientos"),
            ("Ventas.ControlCaja.Aporte", "Ventas.ControlCaja.Movimientos"),
            ("Ventas.ControlCaja.Retiro", "Ventas.ControlCaja.Movimientos"),
            ("Ventas.ControlCaja.Gasto", "Ventas.ControlCaja.Movimientos"),
            ("Ventas.ControlCaja.Pago", "Ventas.ControlCaja.Movimientos"),
            ("Ventas.ControlCaja.Desperdicios", "Ventas.ControlCaja.Movimientos")
        };

        internal static void AnidarPermisosDependientes(IEnumerable<PermisoTreeItem> raices)
        {
            // The nodes are materialized up front because the loop moves nodes between Hijos
            // collections. Enumerating Flatten lazily while doing that would fail.
            var todos = Flatten(raices).ToList();
            foreach (var (hijo, padre) in PERMISOS_ANIDADOS)
            {
                var nodoPadre = todos.FirstOrDefault(n => string.Equals(n.ClaveSeccion, padre, StringComparison.OrdinalIgnoreCase));
                var nodoHijo = todos.FirstOrDefault(n => string.Equals(n.ClaveSeccion, hijo, StringComparison.OrdinalIgnoreCase));
                // If either end is missing, for example because the key is not in the catalogue,
                // the pair is skipped and the node stays where it was built.
                if (nodoPadre == null || nodoHijo == null) continue;

                // The node is removed from its current parent before it is added to the new one,
                // so it never shows up twice in the tree.
                nodoHijo.Parent?.Hijos.Remove(nodoHijo);
                nodoPadre.Hijos.Add(nodoHijo);
                nodoHijo.ReasignarPadre(nodoPadre);
            }
        }

        private static void RecalcularPadresDesdeHijos(IEnumerable<PermisoTreeItem> items)
        {
            // Children are recalculated before their parent, so each level is derived from
            // already-updated children.
            foreach (var it in items) { RecalcularPadresDesdeHijos(it.Hijos); it.ActualizarDesdeHijos(); }
        }

        private static void AplicarEditabilidadPermisos(IEnumerable<PermisoTreeItem> items)
        {
            foreach (var item in items)
            {
                if (PERMISOS_CONTROL_CAJA_OBLIGATORIOS.Contains(item.ClaveSeccion))
                {
                    item.IsCheckEditable = false;
                }
            }
        }

        internal void EstablecerTodos(bool valor)
        {
            // This also reaches nodes hidden by the search and nodes that are not editable.
            foreach (var item in Flatten(ListaPermisosVisibles)) item.Permitido = valor;
        }

        private void BtnMarcarTodo_Click(object sender, RoutedEventArgs e) => EstablecerTodos(true);
        private void BtnDesmarcarTodo_Click(object sender, RoutedEventArgs e) => EstablecerTodos(false);
        private void TxtBuscarPermiso_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => FiltrarPermisos(txtBuscarPermiso.Text);

        internal void FiltrarPermisos(string? texto)
        {
            // The search text is split on spaces, and empty entries are dropped. Whitespace-only
            // text therefore counts as no filter and shows everything.
            var palabras = (texto ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var hayCoincidencias = false;
            foreach (var raiz in ListaPermisosVisibles)
            {
                // Every root is filtered, even after a match, so each root's Visible flag gets
                // updated.
                hayCoincidencias |= Filtrar(raiz, palabras, false);
            }
            // The "no results" text shows only when there is a search and no node at all is
            // visible.
            txtSinResultados.Visibility = palabras.Length > 0 && !hayCoincidencias
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Un nodo se muestra si coincide por sí mismo, si un ancestro coincidió (buscar
        /// "Precios" trae todo lo que cuelga de Precios) o si solo un descendiente coincide
        /// (así la rama queda visible aunque su padre no matchee). Si hay búsqueda y un
        /// descendiente coincide, el nodo se expande.
        /// </summary>
        private static bool Filtrar(
            PermisoTreeItem item,
            IReadOnlyList<string> palabras,
            bool ancestroCoincide)
        {
            // La búsqueda ignora mayúsculas y diacríticos.
            var hayFiltro = palabras.Count > 0;
            // Every word must appear somewhere in the visible name, in any order. For example,
            // "caja abr" matches "Abrir caja". With no words, everything matches.
            var coincideConPadre = !hayFiltro
                || palabras.All(p => System.Globalization.CultureInfo.CurrentCulture.CompareInfo
                    .IndexOf(item.NombreSeccion, p,
                        System.Globalization.CompareOptions.IgnoreCase
                        | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0);
            var coincideConHijo = false;
            foreach (var hijo in item.Hijos)
            {
                // The loop visits every child, even after a match, because each child's Visible
                // flag has to be set.
                coincideConHijo |= Filtrar(hijo, palabras,
                    ancestroCoincide || coincideConPadre);
            }
            item.Visible = ancestroCoincide || coincideConPadre || coincideConHijo;
            // Expansion only happens here and is never undone, so clearing the search leaves the
            // branches that were opened expanded.
            if (hayFiltro && coincideConHijo)
            {
                item.EstaExpandido = true;
            }
            return item.Visible;
        }
    }
}
