namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Textos fijos de la ventana principal (menús, barra, panel lateral, avisos y sus valores de
    /// partida). Los avisos que cambian con el estado los reescribe la ventana en código.
    /// </summary>
    public static class ShellResources
    {
        // Menús
        public const string Get_HeaderArchivo = "Archivo";
        /// <summary>
        /// These are const, so each value is compiled into every assembly that uses it, and
        /// changing a text needs those assemblies rebuilt. The member name need not match the text:
        /// this header reads Ventas.
        /// </summary>
        public const string Get_HeaderMovimientos = "Ventas";
        public const string Get_HeaderReportes = "Informes";
        public const string Get_HeaderHerramientas = "Herramientas";
        public const string Get_HeaderAyudaInformation = "Ayuda";
        public const string Get_BtnStockBarra = "Stock";
        public const string Get_BtnInformesBarra = "Informes";
        public const string Get_BtnHomeBarra = "Inicio";
        public const string Get_BtnPreciosBarra = "Buscador de precios";
        public const string Get_BtnContactosBarra = "Clientes y proveedores";
        public const string Get_BtnUsuariosBarra = "Usuarios";
        public const string Get_BtnNotasBarra = "Notas de crédito y débito";
        public const string Get_BtnGeminiBarra = "Asistente IA";
        public const string Get_BtnAjustesArca = "Ajustes de ARCA";
        public const string Get_BtnAyuda = "Ayuda";
        public const string Get_BtnSettings = "Ajustes";
        public const string Get_ChangeUser = "Cambiar de usuario";
        public const string Get_MenuCloseSession = "Cerrar sesión";
        public const string Get_MenuExit = "Salir";
        public const string Get_MenuWhatsNewTitle = "Novedades";
        public const string Get_CheckUpdates = "Buscar actualizaciones";
        public const string Get_UpdateSettings = "Configurar actualizaciones";
        public const string Get_SendDiagnostics = "Enviar diagnóstico";
        public const string Get_LayoutSidebar = "Menú lateral";
        public const string Get_LayoutTopBar = "Barra superior";

        // Temas
        public const string Get_ThemeClear = "Claro";
        /// <summary>
        /// Each theme label is plain text. Nothing here ties it to the theme it selects.
        /// </summary>
        public const string Get_ThemeClearBlue = "Claro azul";
        public const string Get_ThemeClearLilac = "Claro lila";
        public const string Get_ThemeClearMidnight = "Claro medianoche";
        public const string Get_ThemeClearMint = "Claro menta";
        public const string Get_ThemeClearTurquoise = "Claro turquesa";
        public const string Get_ThemeDark = "Oscuro";
        public const string Get_ThemeDarkDeepBlue = "Oscuro azul profundo";
        public const string Get_ThemeDarkEmerald = "Oscuro esmeralda";
        public const string Get_ThemeDarkIndigo = "Oscuro índigo";
        public const string Get_ThemeDarkObsidian = "Oscuro obsidiana";
        public const string Get_ThemeDarkTitanium = "Oscuro titanio";
        public const string Get_ThemeDarkViolet = "Oscuro violeta";

        // Panel lateral y cuenta
        public const string Get_SidebarTitle = "PRIRATO";
        public const string Get_GroupWorkArea = "Área de trabajo";
        public const string Get_GroupCommercial = "Comercial";
        public const string Get_GroupSystem = "Sistema";
        public const string Get_SidebarCompactTooltip = "Mostrar u ocultar los nombres del menú";
        public const string Get_SidebarProfileTooltip = "Tu cuenta";
        public const string Get_SidebarResizeName = "Ancho del menú lateral";
        public const string Get_SidebarResizeTooltip = "Arrastrá para cambiar el ancho del menú";
        public const string Get_PopupHelp = "Ayuda";
        public const string Get_PopupHelpTooltip = "Abrir la ayuda y el manual de uso";
        /// <summary>
        /// This is the same text as Get_ChangeUser, kept as a separate constant so the popup
        /// wording can change without touching the menu. The same holds for the two logout texts.
        /// </summary>
        public const string Get_PopupSwitchUser = "Cambiar de usuario";
        public const string Get_PopupSwitchUserTooltip = "Iniciar sesión con otro usuario";
        public const string Get_PopupLogout = "Cerrar sesión";
        public const string Get_PopupLogoutTooltip = "Cerrar la sesión de este usuario";

        // Barra de título
        public const string Get_TooltipMinimize = "Minimizar";
        public const string Get_TooltipMaximize = "Maximizar";
        public const string Get_TooltipClose = "Cerrar";
        public const string Get_BtnTestDemo = "Probar avisos";
        public const string Get_TooltipTestDemo = "Probar los avisos de la demo y de las actualizaciones";
        public const string Get_UpdatesChipReady = "Actualización lista";

        // Avisos
        public const string Get_ActivityCenterTitle = "Avisos";
        public const string Get_ActivityCenterEmptyState = "No hay avisos por ahora.";
        public const string Get_ActivityCenterEmptySummary = "Todo al día";
        public const string Get_BtnMarkAllAsRead = "Marcar todo como leído";
        /// <summary>
        /// The bell tooltip reads Avisos, the same word as the activity center title, although the
        /// member name refers to low stock.
        /// </summary>
        public const string Get_LowStockNotificationBellTooltip = "Avisos";
        public const string Get_LowStockNotificationEmptyState = "No hay productos con bajo stock.";
        public const string Get_LowStockSummaryEmpty = "Sin productos con bajo stock";
        public const string Get_LowStockNotificationTotalReference = "Se cuentan todos los productos del negocio.";
        public const string Get_LowStockNotificationSettingsTooltip = "Configurar umbral y periodicidad";
        /// <summary>
        /// This hint describes an at-or-below rule, so 5 units with a threshold of 5 shows the
        /// notice. It is only text and must be kept in step with the check that raises the notice.
        /// </summary>
        public const string Get_LowStockNotificationSettingsHint = "El aviso se muestra cuando la cantidad llega al umbral o baja de él.";
        public const string Get_LowStockNotificationThresholdLabel = "Umbral";
        public const string Get_LowStockNotificationPeriodicityLabel = "Revisar cada";
        public const string Get_BtnOpenStock = "Abrir Stock";
        public const string Get_BtnRefreshDetected = "Actualizar";

        // Banners de conexión
        public const string Get_LocalConnectionBannerTitle = "Sin conexión con la base de datos";
        /// <summary>
        /// The 10-second interval is written into the text. If the reconnect interval changes, this
        /// string must be edited by hand.
        /// </summary>
        public const string Get_LocalConnectionBannerBody = "El sistema sigue intentando reconectar cada 10 segundos. Las pantallas que dependen de la base quedan limitadas hasta que vuelva la conexión.";
        public const string Get_LocalConnectionBannerSizingHint = "Si pasa seguido, revisá la red o el equipo donde está la base.";
        public const string Get_BtnRetryConnection = "Reintentar";
        public const string Get_CloudOfflineBannerTitle = "Trabajando sin conexión con la nube";
        public const string Get_CloudOfflineBannerBody = "Las ventas se guardan en este equipo y se sincronizan cuando vuelve la conexión.";
        /// <summary>
        /// This is the starting text with a zero count. Per the class summary, the window rewrites
        /// these changing notices in code.
        /// </summary>
        public const string Get_CloudOfflineBannerPending = "Pendientes: 0";
        public const string Get_CloudOfflineBannerAfip = "ARCA pendientes: 0";
        public const string Get_BtnWhyLocalPricing = "Ver detalle";
        public const string Get_ExclusionNotice = "Algunas funciones no están disponibles mientras no hay conexión.";
        public const string Get_AfipHealthBannerTitle = "ARCA no está respondiendo";
        public const string Get_AfipHealthBannerBody = "Los servicios de facturación de ARCA presentan una demora o una caída, ajena a este equipo. Las ventas se registran igual y las facturas pendientes se reenvían automáticamente cuando el servicio se restablezca.";
        public const string Get_BtnRetryAfipStatus = "Consultar de nuevo";
        public const string Get_BtnIUnderstand = "Entendido";
    }
}
