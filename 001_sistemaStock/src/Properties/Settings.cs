/*
 * Exposes the program's per-user configuration as typed properties over the library settings
 * store, through one shared instance reached via Default. Each property reads and writes the base
 * indexer under its own name. When nothing is stored for a key, the attribute's default text is
 * converted to the property's type. Assignments change only the in-memory values, and they reach
 * the user's config file when Save runs on that instance. The global using at the top makes the
 * namespace visible across the whole project, so other files can write Settings.Default without an
 * import.
 */
global using sistemaStock.Properties;

using System.Configuration;

namespace sistemaStock.Properties
{
    /// <summary>
    /// Configuración de usuario del programa (user.config). El grupo conserva el nombre
    /// "sistemaStock.Settings", que es la sección que leen la migración y el guardado seguro.
    /// </summary>
    [SettingsGroupName("sistemaStock.Settings")]
    public sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, the first time the class is used. Synchronized makes every get and set on
        /// this object run under a lock, so UI and background threads can share it. It returns the
        /// base type, hence the cast. The lock covers one call at a time: reading a value and then
        /// writing a changed one, such as raising TicketNumber by one, are two locked steps that
        /// another thread can split.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller reaches this same object, so a value assigned in one place is visible
        /// everywhere at once, even before it is saved.
        /// </summary>
        public static Settings Default => defaultInstance;

        /// <summary>
        /// Every property repeats one pattern. The attribute makes the value per user and writable
        /// and gives its default as text, which the store converts to the property's type when
        /// nothing is stored yet. The getter then casts the indexer's object back to that type, so
        /// the cast must always match the declared type or reading throws InvalidCastException.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ActualizacionesAvisosVistos { get => (string)this[nameof(ActualizacionesAvisosVistos)]; set => this[nameof(ActualizacionesAvisosVistos)] = value; }

        /// <summary>
        /// The key is nameof the property, so renaming a property changes its key: values saved
        /// under the old name are no longer read and the default comes back.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string AddProductoVentaColumnasOcultas { get => (string)this[nameof(AddProductoVentaColumnasOcultas)]; set => this[nameof(AddProductoVentaColumnasOcultas)] = value; }

        /// <summary>
        /// The default is free text, not an enum value, so nothing in this class limits which words
        /// can be stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Nombre")]
        public string AddProductoVentaDefaultFocus { get => (string)this[nameof(AddProductoVentaDefaultFocus)]; set => this[nameof(AddProductoVentaDefaultFocus)] = value; }

        /// <summary>
        /// Bool defaults are written as the text True or False and parsed into bool by the store.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AddProductoVentaMantenerAbierta { get => (bool)this[nameof(AddProductoVentaMantenerAbierta)]; set => this[nameof(AddProductoVentaMantenerAbierta)] = value; }

        /// <summary>
        /// Height and width are two independent doubles that both start at 0; nothing here ties
        /// them together or sets a minimum.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double AddProductoVentaWindowHeight { get => (double)this[nameof(AddProductoVentaWindowHeight)]; set => this[nameof(AddProductoVentaWindowHeight)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double AddProductoVentaWindowWidth { get => (double)this[nameof(AddProductoVentaWindowWidth)]; set => this[nameof(AddProductoVentaWindowWidth)] = value; }

        /// <summary>
        /// One of the few flags that start as true; most bool settings in this class start false,
        /// so a fresh profile has this one on.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AfipModoProduccion { get => (bool)this[nameof(AfipModoProduccion)]; set => this[nameof(AfipModoProduccion)] = value; }

        /// <summary>
        /// The mode is plain text with the default Local; any string assigned is kept as it is.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Local")]
        public string AppMode { get => (string)this[nameof(AppMode)]; set => this[nameof(AppMode)] = value; }

        /// <summary>
        /// Holds JSON as an ordinary string: the store saves whatever text is assigned without
        /// parsing it, so malformed JSON only shows up where the value is deserialized.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ArcaNotificationLastSeenKeysJson { get => (string)this[nameof(ArcaNotificationLastSeenKeysJson)]; set => this[nameof(ArcaNotificationLastSeenKeysJson)] = value; }

        /// <summary>
        /// This folder, the frequency below and LastAutoBackup further down are three separate
        /// keys; nothing in this class keeps them consistent, for example when the folder changes.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string AutoBackupFolder { get => (string)this[nameof(AutoBackupFolder)]; set => this[nameof(AutoBackupFolder)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AutoBackupFrequency { get => (string)this[nameof(AutoBackupFrequency)]; set => this[nameof(AutoBackupFrequency)] = value; }

        /// <summary>
        /// Parsed from the text 60 into an int. No setting in this class checks ranges, so zero,
        /// negative or huge intervals are stored unchanged.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("60")]
        public int AutomaticUpdateCheckIntervalMinutes { get => (int)this[nameof(AutomaticUpdateCheckIntervalMinutes)]; set => this[nameof(AutomaticUpdateCheckIntervalMinutes)] = value; }

        /// <summary>
        /// A text value the store keeps opaque; its format is set entirely by whatever code writes
        /// and reads it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeA4Grid { get => (string)this[nameof(BarcodeA4Grid)]; set => this[nameof(BarcodeA4Grid)] = value; }

        /// <summary>
        /// The three block strings share their suffixes with the three letter strings below, one
        /// pair per label model; the default model text Clasica matches the first suffix.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeBloquesClasica { get => (string)this[nameof(BarcodeBloquesClasica)]; set => this[nameof(BarcodeBloquesClasica)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeBloquesIndumentaria { get => (string)this[nameof(BarcodeBloquesIndumentaria)]; set => this[nameof(BarcodeBloquesIndumentaria)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeBloquesPrecioGrande { get => (string)this[nameof(BarcodeBloquesPrecioGrande)]; set => this[nameof(BarcodeBloquesPrecioGrande)] = value; }

        /// <summary>
        /// Each grid keeps its own hidden-column string under its own key, so hiding a column here
        /// does not affect the sales, history or stock grids.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeColumnasOcultas { get => (string)this[nameof(BarcodeColumnasOcultas)]; set => this[nameof(BarcodeColumnasOcultas)] = value; }

        /// <summary>
        /// A whole-number int with default 203; a fractional value cannot be stored in this key.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("203")]
        public int BarcodeDpi { get => (int)this[nameof(BarcodeDpi)]; set => this[nameof(BarcodeDpi)] = value; }

        /// <summary>
        /// The four font sizes are doubles, so half points such as 10.5 survive a save and reload;
        /// the defaults are code 11, detail 9, name 12 and price 20.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("11")]
        public double BarcodeFontSizeCode { get => (double)this[nameof(BarcodeFontSizeCode)]; set => this[nameof(BarcodeFontSizeCode)] = value; }

        [UserScopedSetting, DefaultSettingValue("9")]
        public double BarcodeFontSizeDetail { get => (double)this[nameof(BarcodeFontSizeDetail)]; set => this[nameof(BarcodeFontSizeDetail)] = value; }

        [UserScopedSetting, DefaultSettingValue("12")]
        public double BarcodeFontSizeName { get => (double)this[nameof(BarcodeFontSizeName)]; set => this[nameof(BarcodeFontSizeName)] = value; }

        [UserScopedSetting, DefaultSettingValue("20")]
        public double BarcodeFontSizePrice { get => (double)this[nameof(BarcodeFontSizePrice)]; set => this[nameof(BarcodeFontSizePrice)] = value; }

        /// <summary>
        /// Image height and width both default to 0 and, like the window-size keys, are stored
        /// independently of each other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double BarcodeLabelImageHeight { get => (double)this[nameof(BarcodeLabelImageHeight)]; set => this[nameof(BarcodeLabelImageHeight)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double BarcodeLabelImageWidth { get => (double)this[nameof(BarcodeLabelImageWidth)]; set => this[nameof(BarcodeLabelImageWidth)] = value; }

        /// <summary>
        /// The model is stored as text; its default Clasica is also the suffix of the
        /// BarcodeBloquesClasica and BarcodeLetraClasica keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Clasica")]
        public string BarcodeLabelModel { get => (string)this[nameof(BarcodeLabelModel)]; set => this[nameof(BarcodeLabelModel)] = value; }

        /// <summary>
        /// Label spacing is a double with default 2, while LabelGap below is an int with the same
        /// default; they are different keys, and changing one leaves the other alone.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2")]
        public double BarcodeLabelSpacing { get => (double)this[nameof(BarcodeLabelSpacing)]; set => this[nameof(BarcodeLabelSpacing)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeLetraClasica { get => (string)this[nameof(BarcodeLetraClasica)]; set => this[nameof(BarcodeLetraClasica)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeLetraIndumentaria { get => (string)this[nameof(BarcodeLetraIndumentaria)]; set => this[nameof(BarcodeLetraIndumentaria)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeLetraPrecioGrande { get => (string)this[nameof(BarcodeLetraPrecioGrande)]; set => this[nameof(BarcodeLetraPrecioGrande)] = value; }

        /// <summary>
        /// The media mode is free text; nothing here restricts it to known values.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodeMediaMode { get => (string)this[nameof(BarcodeMediaMode)]; set => this[nameof(BarcodeMediaMode)] = value; }

        /// <summary>
        /// All three show flags default to true and are read and written separately.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool BarcodePrintShowColor { get => (bool)this[nameof(BarcodePrintShowColor)]; set => this[nameof(BarcodePrintShowColor)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool BarcodePrintShowTalle { get => (bool)this[nameof(BarcodePrintShowTalle)]; set => this[nameof(BarcodePrintShowTalle)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool BarcodePrintShowTalleColor { get => (bool)this[nameof(BarcodePrintShowTalleColor)]; set => this[nameof(BarcodePrintShowTalleColor)] = value; }

        /// <summary>
        /// Barcode printing has its own printer-name key, separate from PrinterName and
        /// ImpresoraPredeterminada; setting one printer name does not change the other two.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BarcodePrinterName { get => (string)this[nameof(BarcodePrinterName)]; set => this[nameof(BarcodePrinterName)] = value; }

        /// <summary>
        /// Default 3; like every numeric key here it is not range-checked, so 0 is accepted and
        /// stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("3")]
        public int BarcodeTalleDivisor { get => (int)this[nameof(BarcodeTalleDivisor)]; set => this[nameof(BarcodeTalleDivisor)] = value; }

        /// <summary>
        /// Style text with default Recuadro; the store does not check it against a fixed list.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Recuadro")]
        public string BarcodeTalleEstilo { get => (string)this[nameof(BarcodeTalleEstilo)]; set => this[nameof(BarcodeTalleEstilo)] = value; }

        /// <summary>
        /// The business contact keys are independent strings. DomicilioComercial and
        /// RazonSocialEmisor further down are separate keys as well, so a value typed here is not
        /// copied to them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessAddress { get => (string)this[nameof(BusinessAddress)]; set => this[nameof(BusinessAddress)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessEmail { get => (string)this[nameof(BusinessEmail)]; set => this[nameof(BusinessEmail)] = value; }

        /// <summary>
        /// Holds a file path as plain text; the store does not check that the file exists.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessLogoPath { get => (string)this[nameof(BusinessLogoPath)]; set => this[nameof(BusinessLogoPath)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessName { get => (string)this[nameof(BusinessName)]; set => this[nameof(BusinessName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessPhone { get => (string)this[nameof(BusinessPhone)]; set => this[nameof(BusinessPhone)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string BusinessWebsite { get => (string)this[nameof(BusinessWebsite)]; set => this[nameof(BusinessWebsite)] = value; }

        /// <summary>
        /// Another JSON-in-a-string key, kept apart from the low-stock, shared-barcode and other
        /// notification keys so that each list of seen keys is saved on its own.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string CierresNotificationLastSeenKeysJson { get => (string)this[nameof(CierresNotificationLastSeenKeysJson)]; set => this[nameof(CierresNotificationLastSeenKeysJson)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudAlias { get => (string)this[nameof(CloudAlias)]; set => this[nameof(CloudAlias)] = value; }

        /// <summary>
        /// Flipping this lock flag does not change CloudAlias; the two are saved as separate keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool CloudAliasLocked { get => (bool)this[nameof(CloudAliasLocked)]; set => this[nameof(CloudAliasLocked)] = value; }

        /// <summary>
        /// The branch id is an int defaulting to 0 and is stored apart from CloudBranchName, so the
        /// id and the name can disagree if only one of them is updated.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int CloudBranchId { get => (int)this[nameof(CloudBranchId)]; set => this[nameof(CloudBranchId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudBranchName { get => (string)this[nameof(CloudBranchName)]; set => this[nameof(CloudBranchName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudCatalogMode { get => (string)this[nameof(CloudCatalogMode)]; set => this[nameof(CloudCatalogMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudPlanCode { get => (string)this[nameof(CloudPlanCode)]; set => this[nameof(CloudPlanCode)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudPlanName { get => (string)this[nameof(CloudPlanName)]; set => this[nameof(CloudPlanName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudSessionId { get => (string)this[nameof(CloudSessionId)]; set => this[nameof(CloudSessionId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CloudSignEndpoint { get => (string)this[nameof(CloudSignEndpoint)]; set => this[nameof(CloudSignEndpoint)] = value; }

        /// <summary>
        /// One of several Personalizados keys, alongside payment methods, sizes and the two variant
        /// attribute lists; each is a single string whose internal format is left to the code that
        /// uses it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ColoresPersonalizados { get => (string)this[nameof(ColoresPersonalizados)]; set => this[nameof(ColoresPersonalizados)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CondicionIvaEmisor { get => (string)this[nameof(CondicionIvaEmisor)]; set => this[nameof(CondicionIvaEmisor)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ConfirmarVentaFiscalAutoExpanderExpanded { get => (bool)this[nameof(ConfirmarVentaFiscalAutoExpanderExpanded)]; set => this[nameof(ConfirmarVentaFiscalAutoExpanderExpanded)] = value; }

        /// <summary>
        /// Three copy-count keys default to 1: this one, PresetCopiasA4 and UltimoA4Copias. They
        /// are saved separately, so updating one leaves the others as they were.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int CopiasImpresionA4 { get => (int)this[nameof(CopiasImpresionA4)]; set => this[nameof(CopiasImpresionA4)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CountryForCurrencyDefaults { get => (string)this[nameof(CountryForCurrencyDefaults)]; set => this[nameof(CountryForCurrencyDefaults)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool CuentaCorrienteIncluirDetalleProductos { get => (bool)this[nameof(CuentaCorrienteIncluirDetalleProductos)]; set => this[nameof(CuentaCorrienteIncluirDetalleProductos)] = value; }

        /// <summary>
        /// Stored as a long, so numbers above the int maximum of 2,147,483,647 fit; default 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public long CuitEmisor { get => (long)this[nameof(CuitEmisor)]; set => this[nameof(CuitEmisor)] = value; }

        /// <summary>
        /// Engine, host, name, user, password, port, role and SSL mode form one connection profile;
        /// the LocalDb keys further down repeat six of these names with their own defaults.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("SQLite")]
        public string DbEngine { get => (string)this[nameof(DbEngine)]; set => this[nameof(DbEngine)] = value; }

        [UserScopedSetting, DefaultSettingValue("127.0.0.1")]
        public string DbHost { get => (string)this[nameof(DbHost)]; set => this[nameof(DbHost)] = value; }

        /// <summary>
        /// DbName and DbUser share the same default text, so a fresh profile uses one identical
        /// word for both the database and the user.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("prirato")]
        public string DbName { get => (string)this[nameof(DbName)]; set => this[nameof(DbName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DbPassword { get => (string)this[nameof(DbPassword)]; set => this[nameof(DbPassword)] = value; }

        /// <summary>
        /// The port is an int with default 3306, whereas LocalDbPort defaults to 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("3306")]
        public int DbPort { get => (int)this[nameof(DbPort)]; set => this[nameof(DbPort)] = value; }

        /// <summary>
        /// A plain bool flag stored like the rest; nothing in this class sets or clears it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DbRestartPending { get => (bool)this[nameof(DbRestartPending)]; set => this[nameof(DbRestartPending)] = value; }

        /// <summary>
        /// The role is text with default Host and is kept apart from LocalDbRole.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Host")]
        public string DbRole { get => (string)this[nameof(DbRole)]; set => this[nameof(DbRole)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DbServerRootPassword { get => (string)this[nameof(DbServerRootPassword)]; set => this[nameof(DbServerRootPassword)] = value; }

        /// <summary>
        /// The SSL mode is text with default None, not an enum, so a misspelled mode is stored here
        /// without complaint.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("None")]
        public string DbSslMode { get => (string)this[nameof(DbSslMode)]; set => this[nameof(DbSslMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("prirato")]
        public string DbUser { get => (string)this[nameof(DbUser)]; set => this[nameof(DbUser)] = value; }

        /// <summary>
        /// Seen-notice lists: this key and ActualizacionesAvisosVistos are separate strings, one
        /// for each kind of notice.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DemoAvisosVistos { get => (string)this[nameof(DemoAvisosVistos)]; set => this[nameof(DemoAvisosVistos)] = value; }

        /// <summary>
        /// Starts false and is stored per user, so another account on the same machine keeps its
        /// own copy.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DemoEverActivated { get => (bool)this[nameof(DemoEverActivated)]; set => this[nameof(DemoEverActivated)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Design155WelcomeCompleted { get => (bool)this[nameof(Design155WelcomeCompleted)]; set => this[nameof(Design155WelcomeCompleted)] = value; }

        /// <summary>
        /// Separate from BusinessAddress; both keys exist side by side, and this class never
        /// synchronizes them.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string DomicilioComercial { get => (string)this[nameof(DomicilioComercial)]; set => this[nameof(DomicilioComercial)] = value; }

        /// <summary>
        /// The fiscal and non-fiscal A4 layouts are stored under two keys, FacturaA4Diseno and
        /// NoFiscalA4Diseno, and the PDF folders are likewise split into FiscalPdfFolder and
        /// NoFiscalPdfFolder.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string FacturaA4Diseno { get => (string)this[nameof(FacturaA4Diseno)]; set => this[nameof(FacturaA4Diseno)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool FacturarSiempreParaLatam { get => (bool)this[nameof(FacturarSiempreParaLatam)]; set => this[nameof(FacturarSiempreParaLatam)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public DateTime FechaInicioActividades { get => (DateTime)this[nameof(FechaInicioActividades)]; set => this[nameof(FechaInicioActividades)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FiscalPdfFolder { get => (string)this[nameof(FiscalPdfFolder)]; set => this[nameof(FiscalPdfFolder)] = value; }

        /// <summary>
        /// Ticket formats are kept as one text value whose structure the store does not know.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string FormatosTicket { get => (string)this[nameof(FormatosTicket)]; set => this[nameof(FormatosTicket)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GeminiApiKey { get => (string)this[nameof(GeminiApiKey)]; set => this[nameof(GeminiApiKey)] = value; }

        /// <summary>
        /// Both this flag and the one below start true, so a fresh profile has them on.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool GeminiAutoCalibrateThrottling { get => (bool)this[nameof(GeminiAutoCalibrateThrottling)]; set => this[nameof(GeminiAutoCalibrateThrottling)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool GeminiHabilitado { get => (bool)this[nameof(GeminiHabilitado)]; set => this[nameof(GeminiHabilitado)] = value; }

        /// <summary>
        /// The quota plan is text with default Free.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Free")]
        public string GeminiQuotaPlan { get => (string)this[nameof(GeminiQuotaPlan)]; set => this[nameof(GeminiQuotaPlan)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GuiaInicialConsejosVistos { get => (string)this[nameof(GuiaInicialConsejosVistos)]; set => this[nameof(GuiaInicialConsejosVistos)] = value; }

        /// <summary>
        /// An int with default 0, stored next to the two text keys that share the GuiaInicial
        /// prefix.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int GuiaInicialPrimerUsuarioNuevo { get => (int)this[nameof(GuiaInicialPrimerUsuarioNuevo)]; set => this[nameof(GuiaInicialPrimerUsuarioNuevo)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GuiaInicialVistaUsuarios { get => (string)this[nameof(GuiaInicialVistaUsuarios)]; set => this[nameof(GuiaInicialVistaUsuarios)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string HistorialColumnasOcultas { get => (string)this[nameof(HistorialColumnasOcultas)]; set => this[nameof(HistorialColumnasOcultas)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IdentificarClienteParaLatam { get => (bool)this[nameof(IdentificarClienteParaLatam)]; set => this[nameof(IdentificarClienteParaLatam)] = value; }

        /// <summary>
        /// The remembered links are stored as one text value; the store has no notion of separate
        /// entries inside it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ImportarProductosVinculosRecordados { get => (string)this[nameof(ImportarProductosVinculosRecordados)]; set => this[nameof(ImportarProductosVinculosRecordados)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ImpresoraPredeterminada { get => (string)this[nameof(ImpresoraPredeterminada)]; set => this[nameof(ImpresoraPredeterminada)] = value; }

        /// <summary>
        /// Same long type and 0 default as CuitEmisor.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public long IngresosBrutos { get => (long)this[nameof(IngresosBrutos)]; set => this[nameof(IngresosBrutos)] = value; }

        /// <summary>
        /// The three label-size keys are ints, so only whole numbers fit, unlike the double-valued
        /// barcode sizes above; the defaults are gap 2, height 30 and width 57.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2")]
        public int LabelGap { get => (int)this[nameof(LabelGap)]; set => this[nameof(LabelGap)] = value; }

        [UserScopedSetting, DefaultSettingValue("30")]
        public int LabelPaperHeight { get => (int)this[nameof(LabelPaperHeight)]; set => this[nameof(LabelPaperHeight)] = value; }

        [UserScopedSetting, DefaultSettingValue("57")]
        public int LabelPaperWidth { get => (int)this[nameof(LabelPaperWidth)]; set => this[nameof(LabelPaperWidth)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public DateTime LastAutoBackup { get => (DateTime)this[nameof(LastAutoBackup)]; set => this[nameof(LastAutoBackup)] = value; }

        /// <summary>
        /// The version is stored as text, so comparing two versions needs parsing elsewhere: plain
        /// string order puts 10 before 9.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastExecutedVersion { get => (string)this[nameof(LastExecutedVersion)]; set => this[nameof(LastExecutedVersion)] = value; }

        /// <summary>
        /// User-name text, stored per user profile and not shared between accounts.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastLoggedUser { get => (string)this[nameof(LastLoggedUser)]; set => this[nameof(LastLoggedUser)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastManualProduct { get => (string)this[nameof(LastManualProduct)]; set => this[nameof(LastManualProduct)] = value; }

        /// <summary>
        /// Unit text with default g, kept between runs like the other Last keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("g")]
        public string LastPesoUnidad { get => (string)this[nameof(LastPesoUnidad)]; set => this[nameof(LastPesoUnidad)] = value; }

        /// <summary>
        /// Navigation layout text with default Sidebar; SidebarWidth and SidebarCompacto further
        /// down are separate keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Sidebar")]
        public string LayoutNavegacion { get => (string)this[nameof(LayoutNavegacion)]; set => this[nameof(LayoutNavegacion)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public DateTime LegalDocAcceptedAt { get => (DateTime)this[nameof(LegalDocAcceptedAt)]; set => this[nameof(LegalDocAcceptedAt)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocAwsRequestId { get => (string)this[nameof(LegalDocAwsRequestId)]; set => this[nameof(LegalDocAwsRequestId)] = value; }

        /// <summary>
        /// The LegalDoc keys are separate strings plus one DateTime. LegalDocLicenseKey is a
        /// different key from LicenseKey, and LegalDocDeviceId is different from PersistedDeviceId.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocClientRequestId { get => (string)this[nameof(LegalDocClientRequestId)]; set => this[nameof(LegalDocClientRequestId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocDeviceId { get => (string)this[nameof(LegalDocDeviceId)]; set => this[nameof(LegalDocDeviceId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocLastAwsRequestId { get => (string)this[nameof(LegalDocLastAwsRequestId)]; set => this[nameof(LegalDocLastAwsRequestId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocLastRequestId { get => (string)this[nameof(LegalDocLastRequestId)]; set => this[nameof(LegalDocLastRequestId)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocLicenseKey { get => (string)this[nameof(LegalDocLicenseKey)]; set => this[nameof(LegalDocLicenseKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LegalDocVersion { get => (string)this[nameof(LegalDocVersion)]; set => this[nameof(LegalDocVersion)] = value; }

        /// <summary>
        /// The legends for exchange tickets, RemitosLeyenda and NotasNoFiscalesLeyenda are three
        /// separate text keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LeyendaTicketCambio { get => (string)this[nameof(LeyendaTicketCambio)]; set => this[nameof(LeyendaTicketCambio)] = value; }

        /// <summary>
        /// The license text and LicenseValidated below are separate keys: assigning a new key does
        /// not reset the validated flag by itself.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LicenseKey { get => (string)this[nameof(LicenseKey)]; set => this[nameof(LicenseKey)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LicenseValidated { get => (bool)this[nameof(LicenseValidated)]; set => this[nameof(LicenseValidated)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalDbHost { get => (string)this[nameof(LocalDbHost)]; set => this[nameof(LocalDbHost)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalDbName { get => (string)this[nameof(LocalDbName)]; set => this[nameof(LocalDbName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalDbPassword { get => (string)this[nameof(LocalDbPassword)]; set => this[nameof(LocalDbPassword)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int LocalDbPort { get => (int)this[nameof(LocalDbPort)]; set => this[nameof(LocalDbPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalDbRole { get => (string)this[nameof(LocalDbRole)]; set => this[nameof(LocalDbRole)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LocalDbUser { get => (string)this[nameof(LocalDbUser)]; set => this[nameof(LocalDbUser)] = value; }

        /// <summary>
        /// Low-stock seen keys as JSON text. The related period of 15 and threshold of 5 are the
        /// ints PeriodicidadNotificacionBajoStockMinutos and UmbralBajoStock further down.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LowStockNotificationLastSeenKeysJson { get => (string)this[nameof(LowStockNotificationLastSeenKeysJson)]; set => this[nameof(LowStockNotificationLastSeenKeysJson)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MetodosPagoPersonalizados { get => (string)this[nameof(MetodosPagoPersonalizados)]; set => this[nameof(MetodosPagoPersonalizados)] = value; }

        /// <summary>
        /// Several keys have Indumentaria twins: the barcode blocks and letter, the store-order
        /// list and the stock hidden columns. This flag itself is a separate bool that defaults to
        /// false.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ModoIndumentaria { get => (bool)this[nameof(ModoIndumentaria)]; set => this[nameof(ModoIndumentaria)] = value; }

        /// <summary>
        /// Dark mode is a bool, while Tema is text defaulting to Claro; they are separate keys, so
        /// nothing here keeps them in agreement.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ModoOscuro { get => (bool)this[nameof(ModoOscuro)]; set => this[nameof(ModoOscuro)] = value; }

        /// <summary>
        /// A decimal, so the rate keeps exact decimal digits instead of binary rounding; default 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public decimal MonedaCotizacion { get => (decimal)this[nameof(MonedaCotizacion)]; set => this[nameof(MonedaCotizacion)] = value; }

        /// <summary>
        /// Currency id text with default ARS, the ISO 4217 code of the Argentine peso.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("ARS")]
        public string MonedaId { get => (string)this[nameof(MonedaId)]; set => this[nameof(MonedaId)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MostrarDesgloseStock { get => (bool)this[nameof(MostrarDesgloseStock)]; set => this[nameof(MostrarDesgloseStock)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool MostrarMarcaPriratoEnDocumentos { get => (bool)this[nameof(MostrarMarcaPriratoEnDocumentos)]; set => this[nameof(MostrarMarcaPriratoEnDocumentos)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NoFiscalA4Diseno { get => (string)this[nameof(NoFiscalA4Diseno)]; set => this[nameof(NoFiscalA4Diseno)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NoFiscalPdfFolder { get => (string)this[nameof(NoFiscalPdfFolder)]; set => this[nameof(NoFiscalPdfFolder)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NotasNoFiscalesLeyenda { get => (string)this[nameof(NotasNoFiscalesLeyenda)]; set => this[nameof(NotasNoFiscalesLeyenda)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NotasNoFiscalesLogoPath { get => (string)this[nameof(NotasNoFiscalesLogoPath)]; set => this[nameof(NotasNoFiscalesLogoPath)] = value; }

        /// <summary>
        /// Non-fiscal numbering starts at 0 while its series starts at 1; TicketNumber and
        /// TicketSeries below both start at 1 and are separate counters.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int NotasNoFiscalesNumero { get => (int)this[nameof(NotasNoFiscalesNumero)]; set => this[nameof(NotasNoFiscalesNumero)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string NotasNoFiscalesPrefijo { get => (string)this[nameof(NotasNoFiscalesPrefijo)]; set => this[nameof(NotasNoFiscalesPrefijo)] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int NotasNoFiscalesSerie { get => (int)this[nameof(NotasNoFiscalesSerie)]; set => this[nameof(NotasNoFiscalesSerie)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OcultarCostoEditarPrecio { get => (bool)this[nameof(OcultarCostoEditarPrecio)]; set => this[nameof(OcultarCostoEditarPrecio)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool OcultarHintVentas { get => (bool)this[nameof(OcultarHintVentas)]; set => this[nameof(OcultarHintVentas)] = value; }

        /// <summary>
        /// PaperWidth and TamanoHojaTicket both default to 80 but are different keys; changing one
        /// does not change the other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("80")]
        public int PaperWidth { get => (int)this[nameof(PaperWidth)]; set => this[nameof(PaperWidth)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PasswordCertificado { get => (string)this[nameof(PasswordCertificado)]; set => this[nameof(PasswordCertificado)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PendingStockRelease { get => (bool)this[nameof(PendingStockRelease)]; set => this[nameof(PendingStockRelease)] = value; }

        /// <summary>
        /// An interval int with default 15; as elsewhere, no minimum is enforced, so 0 is stored if
        /// assigned.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("15")]
        public int PeriodicidadNotificacionBajoStockMinutos { get => (int)this[nameof(PeriodicidadNotificacionBajoStockMinutos)]; set => this[nameof(PeriodicidadNotificacionBajoStockMinutos)] = value; }

        /// <summary>
        /// Device id text, kept apart from LegalDocDeviceId, so the two may hold different values.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PersistedDeviceId { get => (string)this[nameof(PersistedDeviceId)]; set => this[nameof(PersistedDeviceId)] = value; }

        /// <summary>
        /// JSON kept as text, like the notification keys; parsing is left to the reader.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PreparedUpdateStateJson { get => (string)this[nameof(PreparedUpdateStateJson)]; set => this[nameof(PreparedUpdateStateJson)] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int PresetCopiasA4 { get => (int)this[nameof(PresetCopiasA4)]; set => this[nameof(PresetCopiasA4)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PrimerosPasosOcultaUsuarios { get => (string)this[nameof(PrimerosPasosOcultaUsuarios)]; set => this[nameof(PrimerosPasosOcultaUsuarios)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PrinterName { get => (string)this[nameof(PrinterName)]; set => this[nameof(PrinterName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ProvinciaFacturacion { get => (string)this[nameof(ProvinciaFacturacion)]; set => this[nameof(ProvinciaFacturacion)] = value; }

        /// <summary>
        /// An int with default 0; no check here keeps it positive.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int PuntoVentaAfip { get => (int)this[nameof(PuntoVentaAfip)]; set => this[nameof(PuntoVentaAfip)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RazonSocialEmisor { get => (string)this[nameof(RazonSocialEmisor)]; set => this[nameof(RazonSocialEmisor)] = value; }

        /// <summary>
        /// Starts false; once set true and saved, it stays true for this user until something
        /// assigns false.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RecoveryEmailPromptShown { get => (bool)this[nameof(RecoveryEmailPromptShown)]; set => this[nameof(RecoveryEmailPromptShown)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RemitosLeyenda { get => (string)this[nameof(RemitosLeyenda)]; set => this[nameof(RemitosLeyenda)] = value; }

        /// <summary>
        /// The configured flag and the RubrosNegocio text are two keys; setting the text does not
        /// raise the flag.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RubrosConfigurados { get => (bool)this[nameof(RubrosConfigurados)]; set => this[nameof(RubrosConfigurados)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string RubrosNegocio { get => (string)this[nameof(RubrosNegocio)]; set => this[nameof(RubrosNegocio)] = value; }

        /// <summary>
        /// Path to a certificate file. A .pfx file uses the PKCS #12 container format, and the
        /// store keeps only the path text.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string RutaCertificadoPfx { get => (string)this[nameof(RutaCertificadoPfx)]; set => this[nameof(RutaCertificadoPfx)] = value; }

        /// <summary>
        /// The serial parameters start at 9600 baud, 8 data bits, parity None and one stop bit.
        /// Parity and stop bits are text, not enums, so any spelling is accepted here and is only
        /// checked where it is converted.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("9600")]
        public int ScaleBaudRate { get => (int)this[nameof(ScaleBaudRate)]; set => this[nameof(ScaleBaudRate)] = value; }

        [UserScopedSetting, DefaultSettingValue("8")]
        public int ScaleDataBits { get => (int)this[nameof(ScaleDataBits)]; set => this[nameof(ScaleDataBits)] = value; }

        /// <summary>
        /// The master enable flag defaults to false and is kept apart from the port and protocol
        /// keys, which keep their values while it is off.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ScaleEnabled { get => (bool)this[nameof(ScaleEnabled)]; set => this[nameof(ScaleEnabled)] = value; }

        /// <summary>
        /// The label-barcode keys group a bool switch, a bool for invalid checksums, a no-match
        /// action text and a profile id text, each saved under its own key.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ScaleLabelBarcodeEnabled { get => (bool)this[nameof(ScaleLabelBarcodeEnabled)]; set => this[nameof(ScaleLabelBarcodeEnabled)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ScaleLabelBarcodeIgnoreInvalidChecksum { get => (bool)this[nameof(ScaleLabelBarcodeIgnoreInvalidChecksum)]; set => this[nameof(ScaleLabelBarcodeIgnoreInvalidChecksum)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleLabelBarcodeNoMatchAction { get => (string)this[nameof(ScaleLabelBarcodeNoMatchAction)]; set => this[nameof(ScaleLabelBarcodeNoMatchAction)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleLabelBarcodeProfileId { get => (string)this[nameof(ScaleLabelBarcodeProfileId)]; set => this[nameof(ScaleLabelBarcodeProfileId)] = value; }

        /// <summary>
        /// Custom layout ints: PLU length 5, value length 5 and value decimals 2. None of them is
        /// range-checked, so a length of 0 is stored as is.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int ScaleLabelCustomPluLength { get => (int)this[nameof(ScaleLabelCustomPluLength)]; set => this[nameof(ScaleLabelCustomPluLength)] = value; }

        /// <summary>
        /// The prefix list is kept as one string; any separator convention lives in the code that
        /// reads it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleLabelCustomPrefixes { get => (string)this[nameof(ScaleLabelCustomPrefixes)]; set => this[nameof(ScaleLabelCustomPrefixes)] = value; }

        [UserScopedSetting, DefaultSettingValue("2")]
        public int ScaleLabelCustomValueDecimals { get => (int)this[nameof(ScaleLabelCustomValueDecimals)]; set => this[nameof(ScaleLabelCustomValueDecimals)] = value; }

        [UserScopedSetting, DefaultSettingValue("5")]
        public int ScaleLabelCustomValueLength { get => (int)this[nameof(ScaleLabelCustomValueLength)]; set => this[nameof(ScaleLabelCustomValueLength)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleLabelCustomValueType { get => (string)this[nameof(ScaleLabelCustomValueType)]; set => this[nameof(ScaleLabelCustomValueType)] = value; }

        /// <summary>
        /// A second value-decimals key with the same default of 2; it is independent of
        /// ScaleLabelCustomValueDecimals.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("2")]
        public int ScaleLabelKretzValueDecimals { get => (int)this[nameof(ScaleLabelKretzValueDecimals)]; set => this[nameof(ScaleLabelKretzValueDecimals)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleLabelKretzValueType { get => (string)this[nameof(ScaleLabelKretzValueType)]; set => this[nameof(ScaleLabelKretzValueType)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleMode { get => (string)this[nameof(ScaleMode)]; set => this[nameof(ScaleMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("None")]
        public string ScaleParity { get => (string)this[nameof(ScaleParity)]; set => this[nameof(ScaleParity)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScalePortName { get => (string)this[nameof(ScalePortName)]; set => this[nameof(ScalePortName)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ScalePresetId { get => (string)this[nameof(ScalePresetId)]; set => this[nameof(ScalePresetId)] = value; }

        /// <summary>
        /// Inside this class the identifier ScaleProtocol means this string property, which hides
        /// the ScaleProtocol enum in sistemaStock.Models; code here that needs the enum must write
        /// its full name.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleProtocol { get => (string)this[nameof(ScaleProtocol)]; set => this[nameof(ScaleProtocol)] = value; }

        /// <summary>
        /// The timeout int of 1000 and the debounce int of 300 below are both taken as given;
        /// nothing here keeps the debounce below the timeout.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1000")]
        public int ScaleReadTimeoutMs { get => (int)this[nameof(ScaleReadTimeoutMs)]; set => this[nameof(ScaleReadTimeoutMs)] = value; }

        /// <summary>
        /// Command text is stored exactly as typed; the settings store does not interpret escape
        /// sequences in it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ScaleRequestCommand { get => (string)this[nameof(ScaleRequestCommand)]; set => this[nameof(ScaleRequestCommand)] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ScaleRequireStable { get => (bool)this[nameof(ScaleRequireStable)]; set => this[nameof(ScaleRequireStable)] = value; }

        [UserScopedSetting, DefaultSettingValue("300")]
        public int ScaleStableDebounceMs { get => (int)this[nameof(ScaleStableDebounceMs)]; set => this[nameof(ScaleStableDebounceMs)] = value; }

        [UserScopedSetting, DefaultSettingValue("One")]
        public string ScaleStopBits { get => (string)this[nameof(ScaleStopBits)]; set => this[nameof(ScaleStopBits)] = value; }

        /// <summary>
        /// Weight decimals is an int with default 3, separate from the label value-decimals keys.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("3")]
        public int ScaleWeightDecimals { get => (int)this[nameof(ScaleWeightDecimals)]; set => this[nameof(ScaleWeightDecimals)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SharedBarcodeNotificationLastSeenKeysJson { get => (string)this[nameof(SharedBarcodeNotificationLastSeenKeysJson)]; set => this[nameof(SharedBarcodeNotificationLastSeenKeysJson)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SidebarCompacto { get => (bool)this[nameof(SidebarCompacto)]; set => this[nameof(SidebarCompacto)] = value; }

        /// <summary>
        /// The sidebar width is a double with default 240, and the sales rail width below is a
        /// double with default 250; both accept fractions.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("240")]
        public double SidebarWidth { get => (double)this[nameof(SidebarWidth)]; set => this[nameof(SidebarWidth)] = value; }

        /// <summary>
        /// The variant support flag is stored apart from the two custom attribute lists near the
        /// end.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SoporteVariantes { get => (bool)this[nameof(SoporteVariantes)]; set => this[nameof(SoporteVariantes)] = value; }

        /// <summary>
        /// A comma-separated list of names, two of whose default entries start with an exclamation
        /// mark. The store keeps the text whole, so splitting it and the meaning of that mark
        /// belong to its reader.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Coto,Carrefour,Masonline,Jumbo,Vea,Disco,Easy,Blaisten,Farmacity,Fravega,!Norauto,!MercadoLibre")]
        public string SupermarketsOrder { get => (string)this[nameof(SupermarketsOrder)]; set => this[nameof(SupermarketsOrder)] = value; }

        /// <summary>
        /// The Indumentaria list has its own key and a default of three names; editing one list
        /// never changes the other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Sportline,Coppel,SoloDeportes")]
        public string SupermarketsOrderIndumentaria { get => (string)this[nameof(SupermarketsOrderIndumentaria)]; set => this[nameof(SupermarketsOrderIndumentaria)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TallesPersonalizados { get => (string)this[nameof(TallesPersonalizados)]; set => this[nameof(TallesPersonalizados)] = value; }

        [UserScopedSetting, DefaultSettingValue("80")]
        public int TamanoHojaTicket { get => (int)this[nameof(TamanoHojaTicket)]; set => this[nameof(TamanoHojaTicket)] = value; }

        /// <summary>
        /// Stored as the word Normal rather than as a number.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("Normal")]
        public string TamanoTexto { get => (string)this[nameof(TamanoTexto)]; set => this[nameof(TamanoTexto)] = value; }

        [UserScopedSetting, DefaultSettingValue("Claro")]
        public string Tema { get => (string)this[nameof(Tema)]; set => this[nameof(Tema)] = value; }

        /// <summary>
        /// The thermal language and the calibrations are opaque text values, stored whole.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ThermalLanguage { get => (string)this[nameof(ThermalLanguage)]; set => this[nameof(ThermalLanguage)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ThermalPrinterCalibrations { get => (string)this[nameof(ThermalPrinterCalibrations)]; set => this[nameof(ThermalPrinterCalibrations)] = value; }

        /// <summary>
        /// Counter with default 1. Its value lives in the user-scoped file, so each user profile
        /// keeps its own count.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int TicketNumber { get => (int)this[nameof(TicketNumber)]; set => this[nameof(TicketNumber)] = value; }

        [UserScopedSetting, DefaultSettingValue("1")]
        public int TicketSeries { get => (int)this[nameof(TicketSeries)]; set => this[nameof(TicketSeries)] = value; }

        /// <summary>
        /// The invoice type letter is stored as text with default B; nothing restricts it to one
        /// character.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("B")]
        public string TipoFacturaDefecto { get => (string)this[nameof(TipoFacturaDefecto)]; set => this[nameof(TipoFacturaDefecto)] = value; }

        /// <summary>
        /// The Ultimo keys remember separate last-used values; the VAT default is a decimal 21 and
        /// the rounding an int 0.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public int UltimoA4Copias { get => (int)this[nameof(UltimoA4Copias)]; set => this[nameof(UltimoA4Copias)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UltimoDocumentoNoFiscalGuardado { get => (string)this[nameof(UltimoDocumentoNoFiscalGuardado)]; set => this[nameof(UltimoDocumentoNoFiscalGuardado)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UltimoEmitirFactura { get => (bool)this[nameof(UltimoEmitirFactura)]; set => this[nameof(UltimoEmitirFactura)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UltimoImprimirTicketCambio { get => (bool)this[nameof(UltimoImprimirTicketCambio)]; set => this[nameof(UltimoImprimirTicketCambio)] = value; }

        /// <summary>
        /// A decimal rather than a double, so values such as 21 or 10.5 keep exact digits.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("21")]
        public decimal UltimoIvaPredeterminado { get => (decimal)this[nameof(UltimoIvaPredeterminado)]; set => this[nameof(UltimoIvaPredeterminado)] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int UltimoRedondeoPrecio { get => (int)this[nameof(UltimoRedondeoPrecio)]; set => this[nameof(UltimoRedondeoPrecio)] = value; }

        /// <summary>
        /// Threshold int with default 5; no check keeps it non-negative.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5")]
        public int UmbralBajoStock { get => (int)this[nameof(UmbralBajoStock)]; set => this[nameof(UmbralBajoStock)] = value; }

        /// <summary>
        /// The two variant attribute lists are separate strings, so adding a value to one does not
        /// add it to the other.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string VariantesAtributo1Personalizados { get => (string)this[nameof(VariantesAtributo1Personalizados)]; set => this[nameof(VariantesAtributo1Personalizados)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string VariantesAtributo2Personalizados { get => (string)this[nameof(VariantesAtributo2Personalizados)]; set => this[nameof(VariantesAtributo2Personalizados)] = value; }

        /// <summary>
        /// The sales cart hidden columns have a key of their own, like the other ColumnasOcultas
        /// strings.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string VentasCarritoColumnasOcultas { get => (string)this[nameof(VentasCarritoColumnasOcultas)]; set => this[nameof(VentasCarritoColumnasOcultas)] = value; }

        /// <summary>
        /// The compact flag and the width below are kept independently; switching compact mode does
        /// not change the saved width.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool VentasRailCompacto { get => (bool)this[nameof(VentasRailCompacto)]; set => this[nameof(VentasRailCompacto)] = value; }

        [UserScopedSetting, DefaultSettingValue("250")]
        public double VentasRailWidth { get => (double)this[nameof(VentasRailWidth)]; set => this[nameof(VentasRailWidth)] = value; }

        /// <summary>
        /// The General and Indumentaria hidden-column lists are two keys, so each keeps its own set
        /// of hidden columns.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string VerStockColumnasOcultasGeneral { get => (string)this[nameof(VerStockColumnasOcultasGeneral)]; set => this[nameof(VerStockColumnasOcultasGeneral)] = value; }

        /// <summary>
        /// Last property of the class; a new setting follows the same attribute, cast and nameof
        /// pattern as every entry above.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string VerStockColumnasOcultasIndumentaria { get => (string)this[nameof(VerStockColumnasOcultasIndumentaria)]; set => this[nameof(VerStockColumnasOcultasIndumentaria)] = value; }
    }
}
