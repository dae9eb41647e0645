/*
 * Hosts an AI chat panel. It stages text and file attachments, sends them to an injected Gemini
 * service and renders the replies as chat bubbles built from a small markdown subset. A submit
 * takes one of three paths: media generation when files are attached, app-aware querying in App
 * mode, or direct generation in IA mode. Only that one call sees the trimmed JSON history of
 * earlier turns. A session generation counter lets stale replies be dropped after a reset or
 * clear. Confirmation state carries a suggested term from one answer to the user's next yes or no.
 * The Loaded handler must run first, because it resolves the service and wires the mode
 * checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Ventanas;
using Media = System.Windows.Media;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para GeminiChatControl.xaml
    /// </summary>
    public partial class GeminiChatControl : UserControl
    {
        /// <summary>
        /// Resolved from the service provider on first load, then replaced by
        /// AsegurarServicioConLaClaveVigente when the key version changes, or by
        /// RestartGeminiService after a failure. A NullGeminiService marks the unusable state, and
        /// the submit path checks for it before calling out.
        /// </summary>
        private IGeminiService _geminiService;
        /// <summary>
        /// Records CloudSecretsConfig.GeminiApiKeyVersion at the moment the service was resolved. A
        /// mismatch with the current version makes the next submit resolve a fresh service. The
        /// initial -1 only matters before the first resolution.
        /// </summary>
        private int _geminiServiceKeyVersion = -1;
        /// <summary>
        /// One source per request. SubmitPromptAsync creates it, and it is disposed in that
        /// request's finally block only while the request is still current, so a stale request
        /// never disposes a newer request's source.
        /// </summary>
        private CancellationTokenSource? _cts;
        private string? _lastGeminiResponse;
        /// <summary>
        /// Chooses between ProcesarConsultaAsync (App) and GenerateContentDirectAsync (IA) for
        /// text-only prompts. The checkbox handlers keep it in step with ChkApp and ChkIa.
        /// </summary>
        private bool isAppMode = true; // Start with App Mode active
        /// <summary>
        /// Model-facing conversation, kept apart from the visual bubbles. System notices and
        /// deterministic replies are not added here. It holds up to 24 entries, and
        /// BuildSerializedHistorySnapshot sends only the last MaxContextMessages of them.
        /// </summary>
        private readonly List<ChatMessage> _history = new();
        private const int MaxContextMessages = 12;
        /// <summary>
        /// Bound as ChatItemsControl's ItemsSource in the constructor. It holds user, assistant and
        /// system bubbles, plus the transient thinking bubble while a request runs.
        /// </summary>
        private readonly ObservableCollection<ChatVisualMessage> _conversationMessages = new();
        /// <summary>
        /// Attachments waiting for the next submit, bound to AttachmentsPanel. Each entry owns a
        /// byte buffer that must be released through ClearSensitiveData when it is removed, sent or
        /// discarded.
        /// </summary>
        private readonly ObservableCollection<AttachmentViewModel> _pendingAttachments = new();
        /// <summary>
        /// Placeholder assistant bubble shown during a request. AddAssistantBubble turns it into
        /// the answer in place, and AddSystemBubble removes it, so an error notice takes its slot.
        /// </summary>
        private ChatVisualMessage? _thinkingBubble;
        /// <summary>
        /// Rotates ThinkingPhrases every 6 seconds while _thinkingBubble is visible. It is created
        /// in the constructor so it can stay readonly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _thinkingPhraseTimer;
        private int _currentThinkingPhraseIndex = 0;
        /// <summary>
        /// Shown when generated suggestions are unavailable. UseFallbackWelcomeSuggestions only
        /// copies them in while the visible list is empty.
        /// </summary>
        private static readonly IReadOnlyList<string> FallbackWelcomeSuggestions = new List<string>
        {
            "¿Cómo agrego productos a una venta?",
            "¿Cómo creo un producto nuevo?",
            "¿Dónde reviso el stock?",
            "¿Cómo abro y cierro la caja?"
        };
        /// <summary>
        /// Bound through WelcomeSuggestionsControl.DataContext. It is filled on the dispatcher
        /// either by GenerateWelcomeSuggestionsAsync or by the fallback.
        /// </summary>
        private readonly ObservableCollection<string> _welcomeSuggestions = new();
        /// <summary>
        /// Set only when an App-mode answer needs clarification, gives no structured options, and
        /// has a SuggestedTerm that passes the safety check.
        /// </summary>
        private string? _pendingSuggestedTerm; // guarda el término sugerido para confirmar cuando el próximo mensaje es ambiguo
        /// <summary>
        /// Follow-up hints the user already clicked, compared case-insensitively.
        /// ApplyFollowUpFilter drops them from later answers. Every path that clears _history
        /// clears this set too.
        /// </summary>
        private readonly HashSet<string> _consumedFollowUpHints = new(StringComparer.OrdinalIgnoreCase);
        private bool _awaitingConfirmation; // Indica si esperamos una respuesta afirmativa o negativa
        /// <summary>
        /// Incremented by ResetSession and InvalidateCurrentRequest. Each request captures the
        /// value before its first await. Once the counter moves on, the request's remaining steps
        /// skip every UI update, so an abandoned reply cannot land in a cleared chat.
        /// </summary>
        private long _sessionGeneration;
        /// <summary>
        /// Recomputed by CreateFlowDocument for each new document and by UpdateFlowDocumentsWidth
        /// when the viewer resizes. Existing documents are resized through ApplyDocumentWidth.
        /// </summary>
        private double _currentDocumentWidth = 600; // valor inicial seguro, ajustado dinámicamente
        /// <summary>
        /// Shapes the history JSON sent as context: camelCase names, relaxed escaping so accented
        /// text is not turned into escape sequences, and null fields omitted. Each serialized
        /// message costs fewer of the MaxContextCharacters budget this way.
        /// </summary>
        private static readonly JsonSerializerOptions HistorySerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        /// <summary>
        /// Serves two limits: the longest accepted prompt after trimming, and the longest
        /// serialized history snapshot. A 4001-character prompt is rejected before any service
        /// call.
        /// </summary>
        private const int MaxContextCharacters = 4000;
        /// <summary>
        /// Computed by RefreshInvoiceShortcutAsync on every load. AddAssistantBubble requires it
        /// before offering the purchase-invoice shortcut on an answer.
        /// </summary>
        private bool _invoiceShortcutAvailable;
        /// <summary>
        /// Set by AddUserBubble and read by AddAssistantBubble together with the answer text. It
        /// decides whether the invoice shortcut is relevant to the reply.
        /// </summary>
        private string? _lastUserPrompt;
        /// <summary>
        /// Checked in TryAddAttachment before any file is read. The sixth file in one submit is
        /// refused with a notice.
        /// </summary>
        private const int MaxAttachments = 5;
        /// <summary>
        /// Per-file cap of 10 × 1024 × 1024 = 10,485,760 bytes. Empty files are refused as well.
        /// </summary>
        private const long MaxAttachmentBytes = 10 * 1024 * 1024;
        /// <summary>
        /// Combined cap of 20,971,520 bytes across pending attachments. Two 10 MB files reach it
        /// exactly, so any further non-empty file is refused.
        /// </summary>
        private const long MaxTotalAttachmentBytes = 20 * 1024 * 1024;
        private static readonly string AppPlaceholder = "Podés preguntar por stock, precios, ventas, informes...";
        private static readonly string IaPlaceholder = "Escribi una consulta libremente...";
        /// <summary>
        /// Compared against the output of NormalizeFirstWord, which is lowercase, has no accents
        /// and holds a single word.
        /// </summary>
        private static readonly string[] AffirmativeWords = { "si", "s", "claro", "ok", "obvio", "dale", "exacto", "correcto", "asi es", "tal cual", "por supuesto", "afirmativo", "de una", "yes", "yep", "sip", "seguro" };
        private static readonly string[] NegativeWords = { "no", "n", "negativo", "para nada", "nope" };

        /// <summary>
        /// Cycled by ThinkingPhraseTimer_Tick with modulo arithmetic, so after the last of the 25
        /// phrases the bubble returns to the first.
        /// </summary>
        private static readonly string[] ThinkingPhrases = {
            "Pensando...", "Procesando tu consulta...", "Buscando la mejor respuesta...", "Analizando datos...",
            "Afinando detalles...", "Consultando opciones...", "Ordenando ideas...", "Sumando información...",
            "Armando la respuesta...", "Cruzando resultados...", "Revisando posibilidades...", "Organizando la información...",
            "Comparando alternativas...", "Interpretando tu solicitud...", "Evaluando escenarios...", "Filtrando contenido relevante...",
            "Conectando puntos...", "Ajustando parámetros...", "Explorando soluciones...", "Afinando la explicación...",
            "Trazando el mejor camino...", "Recopilando detalles...", "Sopesando opciones...", "Verificando coherencia...",
            "Preparando la mejor respuesta..."
        };
        /// <summary>
        /// Case-insensitive, so ".PNG" is accepted too. Keep it in sync with GetMimeType and
        /// HasSupportedFileSignature, since TryAddAttachment relies on all three agreeing.
        /// </summary>
        private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp"
        };
        /// <summary>
        /// Same role as the image set for audio files; paste, drop and the dialogs all filter
        /// through TryAddAttachment.
        /// </summary>
        private static readonly HashSet<string> SupportedAudioExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".ogg", ".flac", ".m4a", ".aac", ".webm"
        };

        /// <summary>
        /// While true, the send button acts as a stop button and the text box is disabled.
        /// </summary>
        private bool _isGenerating;
        /// <summary>
        /// Lets the Loaded handler tell the first load, which resolves the service, wires the
        /// checkboxes and requests suggestions, from later reloads, which only refresh layout.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Swaps the send and stop icons. The null guards cover calls made before the template
        /// parts exist.
        /// </summary>
        private void UpdateGenerarButton(bool isGenerating)
        {
            if (BtnGenerarTexto == null) return;

            if (IconoSend != null) IconoSend.Visibility = isGenerating ? Visibility.Collapsed : Visibility.Visible;
            if (IconoStop != null) IconoStop.Visibility = isGenerating ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the button enabled while generating, so a click can reach BtnGenerarTexto_Click
        /// and cancel. The text box is disabled instead, which also stops Enter from submitting
        /// again.
        /// </summary>
        private void SetGeneratingUiState(bool isGenerating)
        {
            if (BtnGenerarTexto == null || TxtPrompt == null)
                return;

            _isGenerating = isGenerating;
            BtnGenerarTexto.IsEnabled = true;
            TxtPrompt.IsEnabled = !isGenerating;
            UpdateGenerarButton(isGenerating);
        }

        /// <summary>
        /// InitializeComponent must run before the named parts are touched. The paste interception
        /// is attached as a preview command handler, so it runs before the TextBox's own paste.
        /// </summary>
        public GeminiChatControl()
        {
            InitializeComponent();

            ChatItemsControl.ItemsSource = _conversationMessages;
            WelcomeSuggestionsControl.DataContext = _welcomeSuggestions;
            // Unloaded only stops the thinking animation; an in-flight request keeps running and
            // may still update the bubbles if the control is shown again.
            Unloaded += GeminiChatControl_Unloaded;
            
            // Hook preview command for text box paste interception
            CommandManager.AddPreviewExecutedHandler(TxtPrompt, TxtPrompt_PreviewExecuted);
            
            Loaded += GeminiChatControl_Loaded;
            
            // The timer is created stopped; ShowThinkingMessage starts it and
            // StopThinkingAnimation stops it.
            _thinkingPhraseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _thinkingPhraseTimer.Tick += ThinkingPhraseTimer_Tick;
        }

        /// <summary>
        /// Se dispara cuando el usuario pide cambiar la API Key.
        /// </summary>
        public event EventHandler? ChangeApiKeyRequested;

        /// <summary>
        /// WPF raises Loaded each time the control enters a visual tree, so this handler can run
        /// many times. Only the first run resolves the service and resets mode state. Later runs
        /// reattach the size handler, realign document widths and scroll to the end.
        /// </summary>
        private void GeminiChatControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Not awaited, and it runs on every load. A change in permissions or in the
            // apparel-mode setting shows up the next time the control is displayed.
            RefreshInvoiceShortcutAsync();

            // El control ya se inicializó: solo se reajusta al volver a cargarse
            if (_isInitialized)
            {
                // Actualizar el scroll al final por si el tamaño de la ventana cambió
                if (ChatScrollViewer != null)
                {
                    // Removing before adding keeps a single subscription however many times the
                    // control is reloaded.
                    ChatScrollViewer.SizeChanged -= ChatScrollViewer_SizeChanged;
                    ChatScrollViewer.SizeChanged += ChatScrollViewer_SizeChanged;
                }
                UpdateFlowDocumentsWidth();
                ScrollConversationToEnd();
                return;
            }

            // Cargar solo una vez la primera vez que se renderiza el usuario control
            try
            {
                // GetRequiredService throws InvalidOperationException when the service is not
                // registered. That case and any other failure are caught below, and each disables
                // input and shows a distinct placeholder.
                _geminiService = App.ServiceProvider.GetRequiredService<IGeminiService>();
                _geminiServiceKeyVersion = CloudSecretsConfig.GeminiApiKeyVersion;

                if (_geminiService is NullGeminiService)
                {
                    // ShowStatusMessage replaces any visible conversation with this one notice.
                    ShowStatusMessage("⚠️ Servicio IA no disponible. Verifica la API Key en Ajustes.");
                    BtnGenerarTexto.IsEnabled = false;
                    TxtPrompt.IsEnabled = false;
                    PlaceholderText.Text = "Servicio no disponible";
                }
                else
                {
                    // Actualizar el texto del placeholder en el control
                    RestorePlaceholderForMode();
                }
            }
            catch (InvalidOperationException)
            {
                ShowStatusMessage("⚠️ No se pudo inicializar el servicio de IA. Verificá la configuración de la API Key.");
                BtnGenerarTexto.IsEnabled = false;
                TxtPrompt.IsEnabled = false;
                PlaceholderText.Text = "Error al cargar";
            }
            catch (Exception)
            {
                ShowStatusMessage("⚠️ No se pudo cargar el servicio de IA.");
                BtnGenerarTexto.IsEnabled = false;
                TxtPrompt.IsEnabled = false;
                PlaceholderText.Text = "Error inesperado";
            }

            // Each handler is detached before it is attached, so the mutual-exclusion logic
            // between the two checkboxes runs once per change.
            ChkApp.Checked -= ChkApp_Checked;
            ChkIa.Checked -= ChkIa_Checked;
            ChkApp.Unchecked -= ChkApp_Unchecked;
            ChkIa.Unchecked -= ChkIa_Unchecked;
            ChkApp.Checked += ChkApp_Checked;
            ChkIa.Checked += ChkIa_Checked;
            ChkApp.Unchecked += ChkApp_Unchecked;
            ChkIa.Unchecked += ChkIa_Unchecked;

            // With the handlers attached, this raises ChkApp_Checked if the box was not already
            // checked, which also clears history and confirmation state.
            ChkApp.IsChecked = true;
            isAppMode = true;
            _lastGeminiResponse = null;
            _history.Clear();
            _consumedFollowUpHints.Clear();

            if (ChatScrollViewer != null)
            {
                ChatScrollViewer.SizeChanged -= ChatScrollViewer_SizeChanged;
                ChatScrollViewer.SizeChanged += ChatScrollViewer_SizeChanged;
            }

            // Fire-and-forget. The method catches its own failures and falls back to fixed
            // suggestions, so nothing here needs to await it.
            _ = GenerateWelcomeSuggestionsAsync(CancellationToken.None);

            UpdateFlowDocumentsWidth();

            // Set even when service resolution failed above, so later loads do not retry it.
            // AsegurarServicioConLaClaveVigente handles re-resolution at submit time.
            _isInitialized = true;
            UpdateChatVisibility();
        }

        private void GeminiChatControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops the phrase timer and restores the thinking bubble's opacity, so a hidden
            // control does not keep animating.
            StopThinkingAnimation();
        }

        /// <summary>
        /// Cancela cualquier request que esté corriendo en ese momento.
        /// </summary>
        public void CancelInFlightRequest()
        {
            // The catch absorbs the exception from cancelling a source that another path already
            // disposed.
            try { _cts?.Cancel(); } catch { /* CTS ya disposed */ }
        }

        /// <summary>
        /// Limpia el chat y resetea estado. Llamar después de cancelar la request en
        /// curso si se quiere arrancar una sesión nueva desde cero.
        /// </summary>
        public void ResetSession()
        {
            // The generation is bumped before cancelling. By the time the cancelled request
            // reaches its catch and finally blocks, it already sees itself as stale and leaves the
            // UI and _cts alone.
            Interlocked.Increment(ref _sessionGeneration);
            CancelInFlightRequest();
            _cts?.Dispose();
            _cts = null;

            // Attachments held by user bubbles are released before the bubble list is cleared,
            // because afterwards nothing would reference them.
            CleanupConversationAttachments();
            CleanupAttachments(_pendingAttachments);
            _pendingAttachments.Clear();
            _conversationMessages.Clear();
            StopThinkingAnimation();
            _thinkingBubble = null;

            _history.Clear();
            _consumedFollowUpHints.Clear();
            _lastGeminiResponse = null;
            _awaitingConfirmation = false;
            _pendingSuggestedTerm = null;

            SetGeneratingUiState(false);
            UpdateAttachmentsPanel();
            UpdateChatVisibility();
            RestorePlaceholderForMode();
        }

        private bool IsCurrentRequest(long generation)
        {
            // True only when no ResetSession or InvalidateCurrentRequest call has happened since
            // the request captured its generation.
            return generation == Interlocked.Read(ref _sessionGeneration);
        }

        private void InvalidateCurrentRequest()
        {
            // Unlike ResetSession, this leaves _cts undisposed and the conversation in place;
            // callers do their own clearing.
            Interlocked.Increment(ref _sessionGeneration);
            CancelInFlightRequest();
        }

        // En el evento necesitamos async y await
        private async void BtnGenerarTexto_Click(object sender, RoutedEventArgs e)
        {
            // Si ya se está generando, el botón actúa como Detener
            if (_isGenerating)
            {
                // Cancelling makes the awaited service call throw OperationCanceledException,
                // which SubmitPromptAsync reports as a cancelled operation.
                CancelInFlightRequest();
                return;
            }

            await SubmitPromptAsync(TxtPrompt.Text);
        }

        /// <summary>
        /// Order of gates: empty input, length, local deterministic answer, permission, busy, then
        /// the confirmation handling. Once a request starts, attachments are released in the
        /// finally block whatever the outcome. UI state is restored only while the request is still
        /// current. When triggeredBySuggestion is true, confirmation state is cleared instead of
        /// read, and a failed prompt is not put back in the box.
        /// </summary>
        private async Task SubmitPromptAsync(string? prompt, bool triggeredBySuggestion = false)
        {
            var sanitizedPrompt = prompt?.Trim();
            // Snapshot taken before _pendingAttachments is cleared. This list is what gets sent,
            // shown in the user bubble, and released in the finally block.
            var attachments = _pendingAttachments.ToList();
            bool hasAttachments = attachments.Count > 0;

            if (string.IsNullOrWhiteSpace(sanitizedPrompt) && !hasAttachments)
            {
                return;
            }
            
            if (string.IsNullOrWhiteSpace(sanitizedPrompt))
            {
                // An attachment-only submit gets a default instruction, so the service always
                // receives text alongside the files.
                sanitizedPrompt = hasAttachments ? "Analizá este archivo." : "";
            }

            // The pending attachments are discarded with the rejected prompt, so the user must
            // attach them again.
            if (sanitizedPrompt.Length > MaxContextCharacters)
            {
                AddSystemBubble("La consulta es demasiado extensa. Resumila en hasta 4000 caracteres.");
                CleanupAttachments(attachments);
                _pendingAttachments.Clear();
                UpdateAttachmentsPanel();
                return;
            }
            
            // When the security helper produces a reply, it is shown as the assistant answer
            // without the permission check, the service call or a history entry. Attachments are
            // released right away.
            if (GeminiPromptSecurity.TryGetSafeResponse(sanitizedPrompt, BuildSerializedHistorySnapshot(), out var deterministicResponse))
            {
                AddUserBubble(sanitizedPrompt, attachments);
                AddAssistantBubble(deterministicResponse, null, null);
                CleanupAttachments(attachments);
                _pendingAttachments.Clear();
                UpdateAttachmentsPanel();
                TxtPrompt.Clear();
                return;
            }

            var permService = App.ServiceProvider.GetService<PermissionService>();
            // A missing PermissionService counts as permission granted. On denial the pending
            // attachments stay staged, and the typed text stays in the box.
            if (permService != null && !await permService.HasPermissionAsync("Gemini"))
            {
                AddSystemBubble("No tenés permiso para usar el asistente de IA.");
                return;
            }
            
            // Evitar múltiples requests simultáneos
            if (_isGenerating || !BtnGenerarTexto.IsEnabled)
            {
                // A disabled button also means the service failed to load, so this notice appears
                // in that case too.
                AddSystemBubble("Aguantá un cachito, sigo procesando la consulta anterior.");
                return;
            }

            // 2️⃣ Si el usuario responde "sí" / "no" a una pregunta de confirmación
            // Detectamos respuestas afirmativas o negativas usando la primera palabra del mensaje
            if (!triggeredBySuggestion)
            {
                // Only a typed reply is read as an answer to a pending confirmation. An
                // affirmative first word replaces the prompt with the suggested term. For example,
                // with a pending term "X", typing "Sí, dale." normalizes to "si" and the request
                // is sent for "X". A negative word ends the exchange without calling the service.
                // Any other reply clears the state and is sent as a new query.
                if (_awaitingConfirmation)
                {
                    if (IsAffirmative(sanitizedPrompt))
                    {
                        // El usuario aceptó la sugerencia: reusamos el término sugerido como mensaje
                        if (!string.IsNullOrWhiteSpace(_pendingSuggestedTerm))
                        {
                            sanitizedPrompt = _pendingSuggestedTerm;
                        }
                    }
                    else if (IsNegative(sanitizedPrompt))
                    {
                        // El usuario no aceptó la sugerencia: solo mostramos un mensaje de aviso y limpiamos el estado
                        AddSystemBubble("Entendido, probá con otro nombre así seguimos.");
                        _awaitingConfirmation = false;
                        _pendingSuggestedTerm = null;
                        TxtPrompt.Clear();
                        BtnGenerarTexto.IsEnabled = true;
                        TxtPrompt.IsEnabled = true;
                        return; // No llamamos a la IA; el usuario deberá escribir otro término
                    }
                    // Si es ambiguo, seguimos el flujo normal como si fuera una nueva consulta
                    _awaitingConfirmation = false; // Reiniciamos el estado para que la nueva consulta se procese normalmente
                    _pendingSuggestedTerm = null;
                }
            }
            else
            {
                // A clicked suggestion, follow-up or clarification abandons any pending
                // confirmation.
                _awaitingConfirmation = false;
                _pendingSuggestedTerm = null;
            }
            
            // Cancelar cualquier operación previa por las dudas
            _cts?.Cancel();
            // The source is replaced before the generation is captured. The busy check above means
            // no request of this control should still be using it.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var cancellationToken = _cts.Token;
            // Captured before any await. The IsCurrentRequest checks compare against this value
            // after each await.
            long requestGeneration = Interlocked.Read(ref _sessionGeneration);

            // Asegurar que el servicio arranca (o se reinicia) con la API Key vigente.
            AsegurarServicioConLaClaveVigente();

            // Guards against a null field as well as a service that resolved to the null
            // implementation.
            var service = _geminiService ?? new NullGeminiService();
            if (service is NullGeminiService)
            {
                ShowStatusMessage("Servicio IA no está configurado correctamente. Revisa la API Key.");
                return;
            }

            // The user message enters _history before the snapshot is built below, so the
            // serialized context ends with the current prompt.
            AddUserBubble(sanitizedPrompt, attachments);
            AddHistoryMessage("user", sanitizedPrompt);
            TxtPrompt.Clear();
            
            // Limpiar la lista de adjuntos en UI pero el borrado temporal de archivos se delega a CleanupAttachments posteriormente
            _pendingAttachments.Clear();
            // Only the staging list is emptied. The view models stay referenced by the user bubble
            // and the local list until the finally block releases their data.
            UpdateAttachmentsPanel();

            // The thinking bubble is added before the UI switches to generating, so the stop icon
            // appears with a bubble already in place.
            ShowThinkingMessage();
            SetGeneratingUiState(true);
            try
            {
                string respuesta;
                IReadOnlyList<ClarificationOption>? clarificationOptions = null;
                IReadOnlyList<string>? filteredFollowUps = null;

                var serializedHistory = BuildSerializedHistorySnapshot();

                // Attachments take priority over the mode. Both App and IA submissions with files
                // use the media call, and the mode reaches the service only through its last
                // argument, the negation of isAppMode.
                if (hasAttachments)
                {
                    var mediaAttachments = attachments.Select(a => new MediaAttachment(a.FilePath, a.MimeType, a.Data)).ToList();
                    respuesta = await service.GenerateContentWithMediaAsync(sanitizedPrompt, mediaAttachments, cancellationToken, serializedHistory, !isAppMode);
                    // A reset or clear during the await makes this request stale. Returning skips
                    // the bubble and history updates, while the finally block still releases the
                    // attachments.
                    if (!IsCurrentRequest(requestGeneration)) return;

                    filteredFollowUps = null;
                    _pendingSuggestedTerm = null;
                    _awaitingConfirmation = false;
                    
                    AddHistoryMessage("assistant", respuesta);
                }
                else if (isAppMode)
                {
                    var appResponse = await service.ProcesarConsultaAsync(sanitizedPrompt, cancellationToken, serializedHistory);
                    if (!IsCurrentRequest(requestGeneration)) return;

                    respuesta = appResponse.TextResponse;

                    // The context note is appended after a blank line unless it carries the
                    // "AI_SQL:" prefix or fails the safety check. The Where drops either part if
                    // it is blank, so no stray separators appear.
                    if (!string.IsNullOrWhiteSpace(appResponse.AssumedContextNote)
                        && !appResponse.AssumedContextNote.StartsWith("AI_SQL:", StringComparison.OrdinalIgnoreCase)
                        && PromptLeakageSanitizer.IsSafeGeneratedValue(appResponse.AssumedContextNote, 512))
                    {
                        respuesta = string.Join("\n\n", new[] { respuesta.TrimEnd(), appResponse.AssumedContextNote }.Where(part => !string.IsNullOrWhiteSpace(part)));
                    }

                    // Follow-ups are trimmed, then stripped of consumed, unsafe and duplicate
                    // entries before they are stored with the assistant history entry.
                    var normalizedFollowUps = NormalizeStringList(appResponse.FollowUpHints);
                    filteredFollowUps = ApplyFollowUpFilter(normalizedFollowUps);

                    // Structured options take precedence over the yes/no flow below. When at least
                    // one option was parsed, no suggested term is stored for confirmation.
                    clarificationOptions = ExtractClarificationOptions(appResponse, out bool hasStructuredOptions);

                    // Si el asistente pidió aclaración, guardamos el término sugerido para el próximo paso
                    if (appResponse.RequiresClarification)
                    {
                        // The yes/no confirmation is armed only for a free-text suggestion that
                        // passes the 256-character safety check; any other outcome clears it.
                        if (!hasStructuredOptions && PromptLeakageSanitizer.IsSafeGeneratedValue(appResponse.SuggestedTerm, 256))
                        {
                            _pendingSuggestedTerm = appResponse.SuggestedTerm;
                            _awaitingConfirmation = true; // pedimos confirmación al usuario
                        }
                        else
                        {
                            _pendingSuggestedTerm = null;
                            _awaitingConfirmation = false;
                        }
                    }
                    else
                    {
                        _pendingSuggestedTerm = null;
                        _awaitingConfirmation = false;
                    }

                    // Resolved entities go into history here, filtered by AddHistoryMessage, so
                    // later snapshots carry them back to the service.
                    AddHistoryMessage("assistant", respuesta, appResponse.ResolvedEntities, null, filteredFollowUps);
                }
                else
                {
                    respuesta = await service.GenerateContentDirectAsync(sanitizedPrompt, cancellationToken, serializedHistory, true);
                    if (!IsCurrentRequest(requestGeneration)) return;

                    filteredFollowUps = null;
                    _pendingSuggestedTerm = null;
                    _awaitingConfirmation = false;

                    AddHistoryMessage("assistant", respuesta);
                }

                // Applied to the display text in every branch. The history entries were already
                // stored, and AddHistoryMessage sanitizes them separately.
                respuesta = GeminiService.SanitizeForDisplay(respuesta);
                filteredFollowUps = ApplyFollowUpFilter(filteredFollowUps);
                _lastGeminiResponse = respuesta;
                AddAssistantBubble(respuesta, filteredFollowUps, clarificationOptions);
            }
            catch (OperationCanceledException)
            {
                // Reached for a stop click or an invalidation. Stale requests return quietly; a
                // current one reports the cancellation without restoring the prompt.
                if (!IsCurrentRequest(requestGeneration)) return;
                _lastGeminiResponse = null;
                AddSystemBubble("Operación cancelada.");
            }
            catch (GeminiServiceException ex)
            {
                // A service error with a user-facing message puts the typed prompt back in the box
                // for a retry. It also shows a dialog, and when the error is not transient it
                // rebuilds the service, which clears the history.
                if (!IsCurrentRequest(requestGeneration)) return;
                var statusMessage = $"⚠️ {ex.UserFriendlyMessage}";
                _lastGeminiResponse = null;
                AddSystemBubble(statusMessage);
                RestorePromptAfterFailure(sanitizedPrompt, triggeredBySuggestion);
                CustomMessageBox.ShowInfo(ex.UserFriendlyMessage, "Error IA");
                if (!ex.IsTransient)
                {
                    RestartGeminiService();
                }
            }
            catch (Exception ex)
            {
                // Unexpected failures are reported through the error helper and always rebuild the
                // service, which discards the model-facing history.
                if (!IsCurrentRequest(requestGeneration)) return;
                var statusMessage = "⚠️ No se pudo completar la consulta. Probá nuevamente.";

                _lastGeminiResponse = null;
                AddSystemBubble(statusMessage);
                RestorePromptAfterFailure(sanitizedPrompt, triggeredBySuggestion);
                ErrorReportHelper.ShowError(ex, "Ocurrió un problema al comunicarse con la IA. Se intentará reiniciar el servicio.", "Error IA", false);
                RestartGeminiService();
            }
            finally
            {
                // Attachment data is zeroed and temporary files deleted whatever the outcome. The
                // user bubble keeps the view models, so names and icons still show.
                CleanupAttachments(attachments);

                // A stale request must not re-enable input or dispose _cts, because those may now
                // belong to a newer request or to the reset state.
                if (IsCurrentRequest(requestGeneration))
                {
                    SetGeneratingUiState(false);
                    RestorePlaceholderForMode();
                    TxtPrompt.Focus();
                    _cts?.Dispose();
                    _cts = null;
                }
            }
        }

        private void RestorePromptAfterFailure(string prompt, bool triggeredBySuggestion)
        {
            // Nothing is restored for suggestion-triggered prompts or when the user has already
            // typed something new, so fresh input is never overwritten.
            if (triggeredBySuggestion || string.IsNullOrWhiteSpace(prompt) || !string.IsNullOrWhiteSpace(TxtPrompt.Text))
                return;

            TxtPrompt.Text = prompt;
            TxtPrompt.CaretIndex = prompt.Length;
        }

        private void AddHistoryMessage(string role, string content, IReadOnlyDictionary<string, string>? entities = null, IReadOnlyList<string>? tags = null, IReadOnlyList<string>? followUps = null)
        {
            if (string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(content))
                return;

            // The role is lowercased so the "assistant" comparisons in the snapshot builder match.
            // Blank role or content drops the message entirely.
            var normalizedRole = role.Trim().ToLowerInvariant();
            var normalizedContent = content.Trim();
            if (normalizedRole == "assistant")
            {
                normalizedContent = GeminiService.SanitizeForDisplay(normalizedContent);
            }

            Dictionary<string, string>? normalizedEntities = null;
            if (entities is { Count: > 0 })
            {
                // Entities keep only non-blank pairs whose trimmed value passes the 1024-character
                // safety check. Keys are trimmed and compared case-insensitively, so keys that
                // differ only in case make ToDictionary throw.
                normalizedEntities = entities
                    .Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) && !string.IsNullOrWhiteSpace(kvp.Value))
                    .Where(kvp => PromptLeakageSanitizer.IsSafeGeneratedValue(kvp.Value.Trim(), 1024))
                    .ToDictionary(kvp => kvp.Key.Trim(), kvp => kvp.Value.Trim(), StringComparer.OrdinalIgnoreCase);
            }

            var normalizedTags = NormalizeStringList(tags);
            var normalizedFollowUps = NormalizeStringList(followUps);

            _history.Add(new ChatMessage(normalizedRole, normalizedContent, normalizedEntities, normalizedTags, normalizedFollowUps));

            // Mantener un tamaño manejable para evitar consumo excesivo de memoria.
            // Se conserva un margen extra (24) por encima de MaxContextMessages (12) para
            // amortizar el costo de los RemoveRange y evitar redimensionados frecuentes.
            if (_history.Count > 24)
            {
                // With 25 entries, one is removed from the front, so the oldest turns are dropped
                // first.
                var excess = _history.Count - 24;
                _history.RemoveRange(0, excess);
            }
        }

        private string? BuildSerializedHistorySnapshot()
        {
            // A null return tells the service calls to send no history context.
            if (_history.Count == 0)
                return null;

            // Assistant content is sanitized again here, so any entry that reached _history
            // unsanitized is still cleaned before it goes back to the model.
            var trimmed = _history
                .TakeLast(MaxContextMessages)
                .Select(m => m.Role == "assistant"
                    ? m with { Content = GeminiService.SanitizeForDisplay(m.Content) }
                    : m)
                .ToList();

            // The serialization is retried after dropping the oldest message each time, until it
            // fits. For example, 12 messages serializing to 5,200 characters become 11, and so on.
            // If even one message exceeds 4,000 characters the loop empties the list and returns
            // null.
            while (trimmed.Count > 0)
            {
                try
                {
                    var json = System.Text.Json.JsonSerializer.Serialize(trimmed, HistorySerializerOptions);
                    if (json.Length <= MaxContextCharacters)
                    {
                        return json;
                    }
                }
                catch (Exception)
                {
                    return null;
                }

                trimmed.RemoveAt(0);
            }

            return null;
        }

        /// <summary>
        /// Indica si el texto tiene forma de objeto o arreglo JSON válido.
        /// </summary>
        private static bool LooksLikeJsonPayload(string? value)
        {
            // A cheap bracket check on the trimmed text runs before the full parse. Text like
            // "{not json}" passes the check and is then rejected by JsonDocument.Parse.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            bool isObject = trimmed.StartsWith("{") && trimmed.EndsWith("}");
            bool isArray = trimmed.StartsWith("[") && trimmed.EndsWith("]");
            if (!isObject && !isArray)
                return false;

            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Serialized into the history snapshot as camelCase fields. Null entities, tags and
        /// followUps are omitted by the serializer options.
        /// </summary>
        private record ChatMessage(
            string Role,
            string Content,
            Dictionary<string, string>? Entities = null,
            IReadOnlyList<string>? Tags = null,
            IReadOnlyList<string>? FollowUps = null);

        /// <summary>
        /// Label is the button text, joined with " • "; Query is the text submitted when the button
        /// is clicked, joined with spaces.
        /// </summary>
        private sealed record ClarificationOption(string Label, string Query);

        /// <summary>
        /// Owns a copy of the file's bytes. ClearSensitiveData is idempotent: it zeroes the buffer,
        /// replaces it with an empty array, and deletes the file only for temporary attachments
        /// such as pasted images.
        /// </summary>
        private sealed class AttachmentViewModel : INotifyPropertyChanged
        {
            private readonly bool _isTemporary;
            private bool _cleaned;

            public string FilePath { get; }
            public string FileName { get; }
            public string MimeType { get; }
            public byte[] Data { get; private set; }
            public string IconKind { get; }

            public AttachmentViewModel(string filePath, string mimeType, byte[] data, bool isTemporary)
            {
                FilePath = filePath;
                FileName = Path.GetFileName(filePath);
                MimeType = mimeType;
                Data = data;
                _isTemporary = isTemporary;
                // Chosen from the MIME prefix. Types other than image or audio get the generic
                // file icon.
                IconKind = mimeType.StartsWith("image/") ? "Image" : mimeType.StartsWith("audio/") ? "Microphone" : "File";
            }

            public void ClearSensitiveData()
            {
                // The flag makes repeated calls harmless, which matters because one attachment can
                // be released by both the submit path and a later conversation cleanup.
                if (_cleaned) return;
                _cleaned = true;

                if (Data.Length > 0)
                {
                    // The bytes are zeroed before the reference is dropped. Afterwards
                    // Data.LongLength reads 0, so released items add nothing to size totals.
                    Array.Clear(Data, 0, Data.Length);
                    Data = Array.Empty<byte>();
                }

                // Files the user picked or dropped are never deleted; only files this control
                // wrote, like pasted clipboard images, are removed. Deletion errors are swallowed.
                if (_isTemporary)
                {
                    try
                    {
                        if (File.Exists(FilePath))
                        {
                            File.Delete(FilePath);
                        }
                    }
                    catch { }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// View model for one bubble. Role fixes its layout and name. The document, follow-ups,
        /// clarification options, attachments and flags raise PropertyChanged so the item template
        /// can react when a thinking bubble becomes an answer.
        /// </summary>
        private sealed class ChatVisualMessage : INotifyPropertyChanged
        {
            private FlowDocument _document;
            private IReadOnlyList<string>? _followUps;
            private IReadOnlyList<ClarificationOption>? _clarificationOptions;
            private IReadOnlyList<AttachmentViewModel>? _attachments;
            private bool _isThinking;
            private bool _showInvoiceShortcut;

            public ChatVisualMessage(string role, FlowDocument document, Brush textBrush, IReadOnlyList<string>? followUps = null, IReadOnlyList<ClarificationOption>? clarificationOptions = null, bool isThinking = false)
            {
                Role = role;
                _document = document;
                TextBrush = textBrush;
                _followUps = followUps;
                _clarificationOptions = clarificationOptions;
                _isThinking = isThinking;
            }

            public string Role { get; }
            public bool IsUser => string.Equals(Role, "user", StringComparison.OrdinalIgnoreCase);
            public bool IsAssistant => string.Equals(Role, "assistant", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// Any role other than user or assistant counts as a system notice, including the
            /// "system" role used by AddSystemBubble.
            /// </summary>
            public bool IsSystem => !IsUser && !IsAssistant;

            public string DisplayName => IsUser ? "Vos" : IsAssistant ? "Gemini" : "Aviso";
            
            /// <summary>
            /// User bubbles are pushed right by an 80-unit left margin and assistant bubbles left
            /// by an 80-unit right margin. System notices get 24 units on both sides.
            /// </summary>
            public Thickness BubbleMargin => IsSystem
                ? new Thickness(24, 4, 24, 4)
                : IsUser
                    ? new Thickness(80, 4, 0, 4)
                    : new Thickness(0, 4, 80, 4);
                    
            public Brush TextBrush { get; }

            /// <summary>
            /// The reference check avoids needless notifications. HasAttachments is raised with it
            /// because that property is computed.
            /// </summary>
            public IReadOnlyList<AttachmentViewModel>? Attachments
            {
                get => _attachments;
                set
                {
                    if (!ReferenceEquals(_attachments, value))
                    {
                        _attachments = value;
                        OnPropertyChanged();
                        OnPropertyChanged(nameof(HasAttachments));
                    }
                }
            }

            public bool HasAttachments => Attachments != null && Attachments.Count > 0;

            /// <summary>
            /// The document is swapped as a whole rather than edited, so bindings pick up the new
            /// FlowDocument through PropertyChanged.
            /// </summary>
            public FlowDocument Document
            {
                get => _document;
                private set
                {
                    if (!ReferenceEquals(_document, value))
                    {
                        _document = value;
                        OnPropertyChanged();
                    }
                }
            }

            /// <summary>
            /// HasFollowUps is raised alongside, so buttons hide when the list becomes null.
            /// </summary>
            public IReadOnlyList<string>? FollowUps
            {
                get => _followUps;
                private set
                {
                    _followUps = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasFollowUps));
                }
            }

            public bool HasFollowUps => FollowUps is { Count: > 0 };

            public IReadOnlyList<ClarificationOption>? ClarificationOptions
            {
                get => _clarificationOptions;
                private set
                {
                    _clarificationOptions = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(HasClarificationOptions));
                }
            }

            public bool HasClarificationOptions => ClarificationOptions is { Count: > 0 };

            public bool ShowInvoiceShortcut
            {
                get => _showInvoiceShortcut;
                set
                {
                    if (_showInvoiceShortcut != value)
                    {
                        _showInvoiceShortcut = value;
                        OnPropertyChanged();
                    }
                }
            }

            public bool IsThinking
            {
                get => _isThinking;
                set
                {
                    if (_isThinking != value)
                    {
                        _isThinking = value;
                        OnPropertyChanged();
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// Turns the thinking bubble into the final answer in place. It builds a new document
            /// with the bubble's own brush and clears IsThinking, so the bubble keeps its position
            /// in the list.
            /// </summary>
            public void UpdateContent(string text, IReadOnlyList<string>? followUps, IReadOnlyList<ClarificationOption>? clarifications, Func<string, Brush, FlowDocument> documentFactory)
            {
                Document = documentFactory(text, TextBrush);
                FollowUps = followUps;
                ClarificationOptions = clarifications;
                IsThinking = false;
            }

            public void UpdateThinkingDocument(string text, Func<string, Brush, FlowDocument> documentFactory)
            {
                // Only the text changes; follow-ups, options and the thinking flag stay as they
                // are during phrase rotation.
                Document = documentFactory(text, TextBrush);
            }

            public void RemoveFollowUp(string option)
            {
                if (string.IsNullOrWhiteSpace(option) || _followUps == null)
                    return;

                // The match is case-insensitive, like the consumed-hints set. An emptied list
                // becomes null so HasFollowUps turns false.
                var updated = _followUps
                    .Where(item => !string.Equals(item, option, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                FollowUps = updated.Count > 0 ? updated : null;
            }

            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void UpdateChatVisibility()
        {
            // The welcome screen and the chat area are mutually exclusive. Any bubble, including a
            // system notice, switches to the chat area.
            bool hasConversations = _conversationMessages.Count > 0;
            if (WelcomeScreen != null)
                WelcomeScreen.Visibility = hasConversations ? Visibility.Collapsed : Visibility.Visible;
            if (ChatArea != null)
                ChatArea.Visibility = hasConversations ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Muestra u oculta el mosaico de facturación IA según el modo de indumentaria
        /// y el permiso del usuario sobre Stock.
        /// </summary>
        private async Task RefreshInvoiceShortcutAsync()
        {
            // A missing PermissionService counts as allowed. An exception during the check leaves
            // the flag false, so the tile is hidden.
            bool canUseStock = false;
            try
            {
                var permService = App.ServiceProvider?.GetService<PermissionService>();
                canUseStock = permService == null || await permService.HasPermissionAsync("Stock");
            }
            catch (Exception) { /* se asume no disponible si no se puede decidir */ }

            _invoiceShortcutAvailable = GeminiIntegrationInfo.OffersInvoiceShortcut(Settings.Default.ModoIndumentaria, canUseStock);
            InvoiceAiTile.Visibility = _invoiceShortcutAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private async void InvoiceShortcut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The shortcut only acts when the hosting window is MainWindow. Failures are
                // logged with the exception type name only.
                if (Window.GetWindow(this) is MainWindow main)
                    await main.AbrirFacturasCompraAsync();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Gemini", "AbrirFacturasCompraDesdeChat", "No se pudo abrir Facturas de compra desde el chat.", ex.GetType().Name);
            }
        }

        private async void WelcomeSuggestion_Click(object sender, RoutedEventArgs e)
        {
            // Tag carries the suggestion text. It is placed in the box for visual feedback, then
            // submitted as a suggestion, so it is not restored on failure.
            if (sender is Button btn && btn.Tag is string suggestion)
            {
                TxtPrompt.Text = suggestion;
                TxtPrompt.Focus();
                UpdateChatVisibility();
                await SubmitPromptAsync(suggestion, true);
            }
        }

        /// <summary>
        /// Genera las sugerencias de bienvenida con la API de Gemini.
        /// Siempre muestra algo: si la IA no está disponible o falla, usa un fallback fijo.
        /// La llamada usa un timeout corto propio para que la contención se vea rápido.
        /// </summary>
        private async Task GenerateWelcomeSuggestionsAsync(CancellationToken cancellationToken)
        {
            // A 10-second timeout is linked with the caller's token, so either one cancels the
            // call. The reply is split into lines, sanitized, kept when 6 to 79 characters long
            // and safe, and capped at 5. Fewer than 2 survivors means the fixed list is used; for
            // example 3 valid lines out of 5 are shown as 3 suggestions.
            try
            {
                var svc = _geminiService;
                if (svc is NullGeminiService || svc is null)
                {
                    UseFallbackWelcomeSuggestions();
                    return;
                }

                const string prompt =
                    "Sos un asistente de gestión comercial. Generá 5 sugerencias cortas, útiles y variadas para iniciar una consulta en PRIRATO. Incluí al menos dos preguntas sobre cómo usar una función del sistema y el resto sobre stock, ventas, clientes o informes. Respondé solo con una lista de 5 frases cortas (máximo 8 palabras cada una), una por línea, sin números ni viñetas ni comillas ni formato.";

                // Timeout corto propio: si Gemini no responde en 10 segundos, usamos fallback.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

                var raw = await svc.GenerateContentDirectAsync(prompt, linkedCts.Token, null, true);
                raw = GeminiService.SanitizeForDisplay(raw);

                // Besides an empty reply, a reply that begins with the service's refusal text
                // counts as failure.
                if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("No pude generar una respuesta confiable", StringComparison.OrdinalIgnoreCase))
                {
                    UseFallbackWelcomeSuggestions();
                    return;
                }

                var suggestions = raw
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => GeminiService.SanitizeForDisplay(s))
                    .Where(s => s.Length > 5 && s.Length < 80 && PromptLeakageSanitizer.IsSafeGeneratedValue(s, 80))
                    .Take(5)
                    .ToList();

                if (suggestions.Count < 2)
                {
                    UseFallbackWelcomeSuggestions();
                    return;
                }

                // Marshalled to the dispatcher at Background priority. Generated suggestions
                // replace whatever list is showing, including a fallback added earlier.
                await Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                {
                    _welcomeSuggestions.Clear();
                    foreach (var s in suggestions)
                        _welcomeSuggestions.Add(s);
                });
            }
            catch (OperationCanceledException)
            {
                UseFallbackWelcomeSuggestions();
            }
            catch (Exception)
            {
                UseFallbackWelcomeSuggestions();
            }
        }

        /// <summary>
        /// Muestra las sugerencias fijas de respaldo solo si no hay ninguna visible todavía.
        /// </summary>
        private void UseFallbackWelcomeSuggestions()
        {
            // Deferred to the dispatcher like the generated path. The empty check means a fallback
            // arriving after generated suggestions does not overwrite them.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                if (_welcomeSuggestions.Count == 0)
                {
                    _welcomeSuggestions.Clear();
                    foreach (var s in FallbackWelcomeSuggestions)
                        _welcomeSuggestions.Add(s);
                }
            });
        }

        /// <summary>
        /// Splits a line on paired "**" markers. For example "a **b** c" yields "a ", a Bold "b"
        /// and " c". An unmatched opener stays literal: "a **b" yields "a " and "**b". A pair with
        /// nothing between, like "****", adds nothing. Empty input yields one empty Run.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Windows.Documents.Inline> ParseBoldRuns(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                yield return new Run { Background = Brushes.Transparent };
                yield break;
            }
            int i = 0;
            while (i < text.Length)
            {
                int start = text.IndexOf("**", i, System.StringComparison.Ordinal);
                if (start < 0)
                {
                    if (i < text.Length)
                    {
                        Run r = new Run(text.Substring(i)); r.Background = Brushes.Transparent;
                        yield return r;
                    }
                    yield break;
                }
                if (start > i)
                {
                    Run r = new Run(text.Substring(i, start - i)); r.Background = Brushes.Transparent;
                    yield return r;
                }
                // Searching from start + 2 keeps the closing marker from overlapping the opener.
                int end = text.IndexOf("**", start + 2, System.StringComparison.Ordinal);
                if (end < 0)
                {
                    Run r = new Run(text.Substring(start)); r.Background = Brushes.Transparent;
                    yield return r;
                    yield break;
                }
                string boldContent = text.Substring(start + 2, end - start - 2);
                if (!string.IsNullOrEmpty(boldContent))
                {
                    Run r = new Run(boldContent); r.Background = Brushes.Transparent;
                    yield return new Bold(r);
                }
                i = end + 2;
            }
            if (i < text.Length)
            {
                Run r = new Run(text.Substring(i)); r.Background = Brushes.Transparent;
                yield return r;
            }
        }

        private async void FollowUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Button content is the hint text itself. It is trimmed here so the consumed-hint set
            // stores the same form that ApplyFollowUpFilter compares.
            var option = (button.Content as string)?.Trim();
            if (string.IsNullOrWhiteSpace(option))
            {
                return;
            }

            if (_isGenerating || !BtnGenerarTexto.IsEnabled)
            {
                AddSystemBubble("Aguantá un cachito, sigo procesando la consulta anterior.");
                return;
            }

            // Recorded before the submit, so the reply's follow-ups can no longer offer the same
            // hint.
            _consumedFollowUpHints.Add(option);

            // Encontrar el mensaje de chat que contiene este botón y actualizarlo
            if (button.Tag is ChatVisualMessage message)
            {
                message.RemoveFollowUp(option);
            }

            // Deshabilitar este botón ya que fue usado
            button.IsEnabled = false;
            // The button is hidden immediately, as well as removed through the bubble's FollowUps,
            // so a second click cannot fire before the list rebinds.
            button.Visibility = Visibility.Collapsed;

            await SubmitPromptAsync(option, true);
        }

        private async void ClarificationOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // Tag carries the option's Query, not its display Label.
            var query = button.Tag as string;
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            if (_isGenerating || !BtnGenerarTexto.IsEnabled)
            {
                AddSystemBubble("Aguantá un cachito, sigo procesando la consulta anterior.");
                return;
            }

            // Deshabilitar inmediatamente para evitar reentradas dobles
            button.IsEnabled = false;
            // Only this button is hidden; the other options in the bubble remain clickable.
            button.Visibility = Visibility.Collapsed;

            await SubmitPromptAsync(query, true);
        }

        /// <summary>
        /// Extrae opciones de aclaración a partir de la respuesta asistente. Si el payload no es JSON válido
        /// se asume que no hay estructura y se continúa con el mensaje textual (con posible pregunta booleana).
        /// </summary>
        private IReadOnlyList<ClarificationOption>? ExtractClarificationOptions(QueryResult result, out bool hasStructuredOptions)
        {
            // Options come from SuggestedTerm when it is JSON, otherwise from the
            // "ambiguity_options" entity. The payload must be a JSON array of objects with
            // articulo, marca, color and talle fields. hasStructuredOptions turns true only when
            // at least one option survives. For example {"articulo":"A","marca":"B"} yields label
            // "A • B" and query "A B".
            hasStructuredOptions = false;

            string? payload = null;
            if (!string.IsNullOrWhiteSpace(result.SuggestedTerm) && LooksLikeJsonPayload(result.SuggestedTerm))
            {
                payload = result.SuggestedTerm;
            }
            else if (result.ResolvedEntities != null && result.ResolvedEntities.TryGetValue("ambiguity_options", out var storedOptions) && LooksLikeJsonPayload(storedOptions))
            {
                payload = storedOptions;
            }

            if (string.IsNullOrWhiteSpace(payload))
            {
                return null;
            }

            // The whole payload gets a 4096-character safety check before it is parsed at all.
            if (!PromptLeakageSanitizer.IsSafeGeneratedValue(payload, 4096))
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(payload);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                {
                    return null;
                }

                var options = new List<ClarificationOption>();
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    // Numeric values are read as their raw text; other non-string values count as
                    // empty.
                    var articulo = ReadOptionField(element, "articulo");
                    var marca = ReadOptionField(element, "marca");
                    var color = ReadOptionField(element, "color");
                    var talle = ReadOptionField(element, "talle");

                    // One field over its cap (160 for articulo and marca, 80 for color and talle)
                    // or failing its safety check drops the whole option. The other elements are
                    // still read.
                    if (articulo.Length > 160 || !PromptLeakageSanitizer.IsSafeGeneratedValue(articulo, 160) ||
                        marca.Length > 160 || (!string.IsNullOrWhiteSpace(marca) && !PromptLeakageSanitizer.IsSafeGeneratedValue(marca, 160)) ||
                        color.Length > 80 || (!string.IsNullOrWhiteSpace(color) && !PromptLeakageSanitizer.IsSafeGeneratedValue(color, 80)) ||
                        talle.Length > 80 || (!string.IsNullOrWhiteSpace(talle) && !PromptLeakageSanitizer.IsSafeGeneratedValue(talle, 80)))
                        continue;

                    var parts = new List<string>();
                    if (!string.IsNullOrWhiteSpace(articulo))
                    {
                        parts.Add(articulo);
                    }
                    if (!string.IsNullOrWhiteSpace(marca))
                    {
                        parts.Add(marca);
                    }
                    if (!string.IsNullOrWhiteSpace(talle) || !string.IsNullOrWhiteSpace(color))
                    {
                        // Size and color are folded into one variant summary part by the shared
                        // helper, so they appear as a single segment in both label and query.
                        parts.Add(VariantModeHelper.GetVariantSummary(null, talle, null, color));
                    }

                    if (parts.Count == 0)
                    {
                        continue;
                    }

                    var displayLabel = string.Join(" • ", parts);
                    // The query uses the same parts as the label, so clicking an option resubmits
                    // exactly what it displays, minus the separators.
                    var query = string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));

                    if (string.IsNullOrWhiteSpace(query))
                    {
                        continue;
                    }

                    options.Add(new ClarificationOption(displayLabel, query));
                }

                if (options.Count == 0)
                {
                    return null;
                }

                hasStructuredOptions = true;
                return options;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string ReadOptionField(JsonElement element, string name)
        {
            // A non-object array element or a missing property yields an empty string, so that
            // field is simply absent from the option.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var prop))
                return string.Empty;

            return prop.ValueKind switch
            {
                JsonValueKind.String => prop.GetString() ?? string.Empty,
                JsonValueKind.Number => prop.GetRawText(),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Restaura el texto del placeholder según el modo actual (IA o App).
        /// </summary>
        private void RestorePlaceholderForMode()
        {
            // Does nothing while the box is disabled, so the error placeholders set on load
            // survive.
            if (!TxtPrompt.IsEnabled) return;
            
            if (!string.IsNullOrWhiteSpace(TxtPrompt.Text))
            {
                PlaceholderText.Text = string.Empty;
            }
            else
            {
                PlaceholderText.Text = isAppMode ? AppPlaceholder : IaPlaceholder;
            }
        }

        /// <summary>
        /// Controla la visibilidad del placeholder: se oculta cuando hay texto y se restaura cuando está vacío.
        /// </summary>
        private void TxtPrompt_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only a disabled box skips this. Whitespace-only text brings the mode placeholder
            // back.
            if (!TxtPrompt.IsEnabled)
                return;

            if (string.IsNullOrWhiteSpace(TxtPrompt.Text))
            {
                RestorePlaceholderForMode();
            }
            else
            {
                PlaceholderText.Text = string.Empty;
            }
        }

        /// <summary>
        /// Evento que se ejecuta al presionar una tecla en el TextBox.
        /// Shift+Enter inserta un salto de línea; Enter solo envía la consulta.
        /// </summary>
        private void TxtPrompt_KeyDown(object sender, KeyEventArgs e)
        {
            // The placeholder is cleared on any key, before TextChanged confirms whether text
            // remains.
            PlaceholderText.Text = "";

            // Shift+Enter: ir a la siguiente línea
            if (e.Key == Key.Enter)
            {
                // Shift+Enter inserts the platform newline at the caret and moves the caret past
                // it. Marking the event handled stops the TextBox from processing Enter itself.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    int caretIndex = TxtPrompt.CaretIndex;
                    TxtPrompt.Text = TxtPrompt.Text.Insert(caretIndex, Environment.NewLine);
                    TxtPrompt.CaretIndex = caretIndex + Environment.NewLine.Length;
                    e.Handled = true;
                }
                else
                {
                    // Si solo Enter (sin Shift), submit
                    if (BtnGenerarTexto.IsEnabled)
                    {
                        // Plain Enter reuses the button handler directly. The box is disabled
                        // while generating, so this path only submits.
                        BtnGenerarTexto_Click(sender, new RoutedEventArgs());
                        e.Handled = true;
                    }
                }
            }
        }

        private void TxtPrompt_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The event is marked handled only when an attachment was taken from the clipboard;
            // otherwise the TextBox performs its normal text paste.
            if (e.Command == ApplicationCommands.Paste)
            {
                if (HandlePasteFromClipboard())
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns true when the clipboard content was consumed as attachments. A clipboard image
        /// is written to a uniquely named PNG in the temp folder and added as a temporary
        /// attachment, which is deleted if rejected or once released. Dropped files with supported
        /// extensions are added from their own paths; others are ignored. Any exception yields
        /// false, which lets the normal paste run.
        /// </summary>
        private bool HandlePasteFromClipboard()
        {
            try
            {
                if (Clipboard.ContainsImage())
                {
                    var image = Clipboard.GetImage();
                    if (image != null)
                    {
                        // A fresh GUID per paste keeps repeated pastes from overwriting each
                        // other's temp files.
                        string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"pasted_image_{Guid.NewGuid():N}.png");
                        using (var fileStream = new FileStream(tempPath, FileMode.Create))
                        {
                            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                            encoder.Save(fileStream);
                        }
                        
                        // Agregar adjunto temporal
                        TryAddAttachment(tempPath, isTemporary: true);
                        return true;
                    }
                }

                if (Clipboard.ContainsFileDropList())
                {
                    var files = Clipboard.GetFileDropList();
                    bool handled = false;
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (!string.IsNullOrEmpty(file))
                            {
                                var ext = System.IO.Path.GetExtension(file);
                                if (SupportedImageExtensions.Contains(ext) || SupportedAudioExtensions.Contains(ext))
                                {
                                    TryAddAttachment(file);
                                    handled = true;
                                }
                            }
                        }
                    }
                    // False when no listed file had a supported extension, so pasting other files
                    // falls through to the default behaviour.
                    return handled;
                }
            }
            catch
            {
                // Ignorar fallos silenciosamente
            }
            return false;
        }

        /// <summary>
        /// The control does not change keys itself. The host handles the event, and the new key is
        /// picked up at the next submit through the key version check.
        /// </summary>
        private void BtnCambiarApiKey_Click(object sender, RoutedEventArgs e)
        {
            // Se eleva el pedido para que lo resuelva quien aloja el control.
            ChangeApiKeyRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Extrae la primera palabra del mensaje, elimina acentos y signos de puntuación.
        /// </summary>
        private static string NormalizeFirstWord(string input)
        {
            // Quitar espacios al principio y al final
            string trimmed = input.Trim().ToLowerInvariant();
            // Quitar acentos básicos (á, é, í, ó, ú) para comparar sin tilde
            trimmed = trimmed
                .Replace("á", "a")
                .Replace("é", "e")
                .Replace("í", "i")
                .Replace("ó", "o")
                .Replace("ú", "u");
            // Tomar la parte antes del primer espacio, coma, punto, etc.
            char[] separators = { ' ', ',', '.', ';', ':', '!', '?' };
            // Text is lowercased, accents on vowels removed, and the first token split on space or
            // punctuation is returned. For example "Sí, dale." gives "si". Whitespace-only input
            // gives an empty string.
            return trimmed.Split(separators, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        }

        /// <summary>
        /// Only the first word counts, so "si pero no" is affirmative.
        /// </summary>
        private static bool IsAffirmative(string input)
        {
            string normalized = NormalizeFirstWord(input);
            return AffirmativeWords.Contains(normalized);
        }
        private static bool IsNegative(string input)
        {
            string normalized = NormalizeFirstWord(input);
            return NegativeWords.Contains(normalized);
        }

        /// <summary>
        /// Evento que se ejecuta cuando se marca la casilla "🛍️ App" como seleccionada.
        /// Activa el modo de consulta sobre la aplicación.
        /// </summary>
        private void ChkApp_Checked(object sender, RoutedEventArgs e)
        {
            // Switching to App mode discards the model history, consumed hints and any pending
            // confirmation, so no IA-mode context is sent with App queries. The visible bubbles
            // are kept.
            isAppMode = true;
            // Quitar check de "IA" si estaba marcado
            if (ChkIa != null && ChkIa.IsChecked == true)
            {
                ChkIa.IsChecked = false;
            }
            // Reinicia la última respuesta al cambiar de contexto
            _lastGeminiResponse = null;
            _history.Clear();
            _consumedFollowUpHints.Clear();
            _awaitingConfirmation = false;
            _pendingSuggestedTerm = null;
            
            RestorePlaceholderForMode();
        }

        /// <summary>
        /// Evento que se ejecuta cuando se marca la casilla "🧠 IA" como seleccionada.
        /// Activa el modo de consulta directa a la inteligencia artificial.
        /// </summary>
        private void ChkIa_Checked(object sender, RoutedEventArgs e)
        {
            // Mirror of the App handler. Unchecking App here raises ChkApp_Unchecked, which sees
            // IA checked and does nothing.
            isAppMode = false;
            // Quitar check de "App" si estaba marcado
            if (ChkApp != null && ChkApp.IsChecked == true)
            {
                ChkApp.IsChecked = false;
            }
            // Reinicia la última respuesta al cambiar de contexto
            _lastGeminiResponse = null;
            _history.Clear();
            _consumedFollowUpHints.Clear();
            _awaitingConfirmation = false;
            _pendingSuggestedTerm = null;
            
            RestorePlaceholderForMode();
        }

        /// <summary>
        /// Evento que se ejecuta cuando se desmarca la casilla "🛍️ App".
        /// Si "🧠 IA" tampoco está marcada, vuelve a marcar "🛍️ App" para mantener un contexto válido.
        /// </summary>
        private void ChkApp_Unchecked(object sender, RoutedEventArgs e)
        {
            // Stops the user from leaving both boxes unchecked. Re-checking App raises
            // ChkApp_Checked again, which also clears the history.
            if (ChkIa != null && ChkIa.IsChecked == false)
            {
                ChkApp.IsChecked = true;
                // Reinicia la última respuesta al quedar solo en modo App
                _lastGeminiResponse = null;
            }
        }

        /// <summary>
        /// Evento que se ejecuta cuando se desmarca la casilla "🧠 IA".
        /// Si "🛍️ App" tampoco está marcada, vuelve a marcar "🧠 IA" para mantener un contexto válido.
        /// </summary>
        private void ChkIa_Unchecked(object sender, RoutedEventArgs e)
        {
            // Same guard as for App. Re-checking IA raises ChkIa_Checked and its resets.
            if (ChkApp != null && ChkApp.IsChecked == false)
            {
                ChkIa.IsChecked = true;
                // Reinicia la última respuesta al quedar solo en modo IA
                _lastGeminiResponse = null;
            }
        }

        /// <summary>
        /// Vuelve a obtener el servicio de Gemini y reinicia el historial del chat.
        /// </summary>
        private void RestartGeminiService()
        {
            // Also resets the model-facing history and consumed hints, while the visible
            // conversation stays. If resolution fails, the null service makes later submits stop
            // at the configuration check.
            try
            {
                _geminiService = App.ServiceProvider.GetRequiredService<IGeminiService>();
                _geminiServiceKeyVersion = CloudSecretsConfig.GeminiApiKeyVersion;
                _history.Clear();
                _lastGeminiResponse = null;
                _consumedFollowUpHints.Clear();
            }
            catch (Exception)
            {
                _geminiService = new NullGeminiService();
            }
        }

        /// <summary>
        /// Si el servicio no está construido o su clave quedó anticuada, lo reemplaza por uno
        /// nuevo con la clave vigente. No borra el historial ni el estado del chat.
        /// </summary>
        private void AsegurarServicioConLaClaveVigente()
        {
            // For example, if the key version moves from 3 to 4 after the user changes the key,
            // the next submit resolves a fresh service and records 4. History is kept, unlike
            // RestartGeminiService.
            int versionActual = CloudSecretsConfig.GeminiApiKeyVersion;
            if (_geminiService != null && versionActual == _geminiServiceKeyVersion)
                return;

            try
            {
                _geminiService = App.ServiceProvider.GetRequiredService<IGeminiService>();
                _geminiServiceKeyVersion = versionActual;
            }
            catch (Exception)
            {
                _geminiService = new NullGeminiService();
            }
        }

        /// <summary>
        /// Muestra un mensaje de estado reemplazando la conversación visible.
        /// </summary>
        /// <param name="message">Texto a mostrar.</param>
        private void ShowStatusMessage(string message)
        {
            // replaceExisting clears every bubble first, so only this notice remains.
            AddSystemBubble(message, replaceExisting: true);
        }

        /// <summary>
        /// The handler detaches itself, so a bubble only animates the first time its border loads.
        /// It slides up 20 units and fades in over 280 ms with an ease-out curve.
        /// </summary>
        private void ChatBubble_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Border border)
            {
                return;
            }

            border.Loaded -= ChatBubble_Loaded;

            var transform = border.RenderTransform as System.Windows.Media.TranslateTransform;
            if (transform != null)
            {
                // A frozen transform, for example one shared from a style, cannot be animated, so
                // a clone is installed on this border instead.
                if (transform.IsFrozen)
                {
                    transform = transform.CloneCurrentValue();
                    border.RenderTransform = transform;
                }
            }
            else
            {
                transform = new System.Windows.Media.TranslateTransform();
                border.RenderTransform = transform;
            }
            // The starting offset is set before the animation reads it as its From value.
            transform.Y = 20;

            var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(280);

            var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(duration),
                EasingFunction = easing
            };

            var translateAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = transform.Y,
                To = 0,
                Duration = new Duration(duration),
                EasingFunction = easing
            };

            border.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
            transform.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, translateAnimation);
        }

        private void ScrollConversationToEnd()
        {
            if (ChatScrollViewer == null)
                return;

            // Deferred at Background priority, so layout can measure the newly added bubble before
            // the viewer scrolls.
            ChatScrollViewer.Dispatcher.InvokeAsync(() => ChatScrollViewer.ScrollToBottom(), System.Windows.Threading.DispatcherPriority.Background);
        }

        private FlowDocument CreateFlowDocument(string message, Brush textBrush)
        {
            // Each new document takes the current viewport-based width, so bubbles created after a
            // resize match the resized ones.
            _currentDocumentWidth = CalculateDocumentWidth();

            // FindResource throws when "PriratoBodyFontFamily" is not reachable from this control,
            // so that resource must be defined in scope.
            var document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                ColumnGap = 0,
                ColumnWidth = _currentDocumentWidth,
                PageWidth = _currentDocumentWidth,
                TextAlignment = TextAlignment.Left,
                FontFamily = (FontFamily)FindResource("PriratoBodyFontFamily"),
                FontWeight = FontWeights.Regular,
                FontSize = 14.963,
                LineHeight = 20,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Background = Brushes.Transparent,
                Foreground = textBrush
            };

            foreach (var block in ConvertMarkdownToBlocks(message))
            {
                // Every block gets a transparent background and the role's brush, so no themed
                // default shows through inside a bubble.
                block.Background = Brushes.Transparent;
                block.Foreground = textBrush;
                document.Blocks.Add(block);
            }
            
            document.SetValue(TextElement.BackgroundProperty, Brushes.Transparent);
            document.SetValue(TextElement.ForegroundProperty, textBrush);

            return document;
        }

        private void UpdateFlowDocumentsWidth()
        {
            double newWidth = CalculateDocumentWidth();
            // Ignores widths that cannot be used, such as before the viewer has been measured.
            if (!double.IsFinite(newWidth) || newWidth <= 0)
                return;

            // Changes under half a unit are skipped, so small layout jitter does not re-layout
            // every document.
            if (Math.Abs(newWidth - _currentDocumentWidth) < 0.5)
                return;

            _currentDocumentWidth = newWidth;

            foreach (var message in _conversationMessages)
                ApplyDocumentWidth(message.Document);

            // The thinking bubble is normally in _conversationMessages already; this covers it
            // separately when it is not.
            if (_thinkingBubble != null)
                ApplyDocumentWidth(_thinkingBubble.Document);
        }

        private void ApplyDocumentWidth(FlowDocument document)
        {
            // Falls back to 600 when the stored width is not a positive finite number.
            double safeWidth = double.IsFinite(_currentDocumentWidth) && _currentDocumentWidth > 0 ? _currentDocumentWidth : 600;

            document.PageWidth = safeWidth;
            document.ColumnWidth = safeWidth;
        }

        private double CalculateDocumentWidth()
        {
            var viewportWidth = ChatScrollViewer?.ViewportWidth ?? ChatScrollViewer?.ActualWidth ?? 0;
            // Uses 70% of the viewport minus 32 units, with a floor of 120. For example a
            // 1000-unit viewport gives 668, and a 200-unit viewport gives 108, raised to 120. With
            // no usable viewport, the last width or 600 is kept.
            if (double.IsFinite(viewportWidth) && viewportWidth > 0)
            {
                // Cada mensaje se limita a un ancho fijo para mantenerlo centrado y evitar estirarse
                // hasta los extremos del panel. Reservamos espacio suficiente para márgenes laterales
                // y barras de desplazamiento, y nunca permitimos que el ancho baje de un mínimo legible.
                var available = Math.Max(viewportWidth * 0.7 - 32, 120);
                if (double.IsFinite(available) && available > 0)
                    return available;
            }

            return _currentDocumentWidth > 0 ? _currentDocumentWidth : 600;
        }

        private void ChatScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps existing documents' width in step with the viewer; UpdateFlowDocumentsWidth
            // skips tiny changes.
            UpdateFlowDocumentsWidth();
        }

        private Brush ResolveTextBrushForRole(string? role)
        {
            // Any role other than assistant or system uses the user brush key.
            string resourceKey = "GeminiUserTextBrush";
            if (string.Equals(role, "assistant", StringComparison.OrdinalIgnoreCase))
                resourceKey = "GeminiAssistantTextBrush";
            else if (string.Equals(role, "system", StringComparison.OrdinalIgnoreCase))
                resourceKey = "GeminiSystemTextBrush";

            // Lookup order is the control's own resources, then the application's, then
            // DialogForegroundBrush, and finally black.
            if (TryFindResource(resourceKey) is Brush brush)
                return brush;

            if (Application.Current?.TryFindResource(resourceKey) is Brush appBrush)
                return appBrush;

            return Application.Current?.TryFindResource("DialogForegroundBrush") as Brush ?? Brushes.Black;
        }

        /// <summary>
        /// Works one line at a time. Blank lines end both the open paragraph and the open list.
        /// Bullet or numbered lines join a list, and a marker change starts a new list. Consecutive
        /// plain lines form one paragraph joined by line breaks. For example "Pasos:\n1. Abrir\n2.
        /// Cerrar" gives a paragraph "Pasos:" then a two-item numbered list. All blocks are built
        /// before the first one is yielded.
        /// </summary>
        internal static IEnumerable<Block> ConvertMarkdownToBlocks(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                yield break;
            }

            var normalized = message.Replace("\r\n", "\n");
            var lines = normalized.Split('\n');
            var blocks = new List<Block>();
            var paragraphLines = new List<string>();
            List? currentList = null;

            void FlushParagraph()
            {
                if (paragraphLines.Count == 0)
                    return;

                blocks.Add(BuildParagraph(paragraphLines));
                paragraphLines.Clear();
            }

            void FlushList()
            {
                if (currentList == null)
                    return;

                blocks.Add(currentList);
                currentList = null;
            }

            void EnsureList(TextMarkerStyle marker)
            {
                // Consecutive items of the same marker style accumulate in one List; switching
                // between bullets and numbers flushes the current list.
                if (currentList != null && currentList.MarkerStyle == marker)
                    return;

                FlushList();
                currentList = new List
                {
                    MarkerStyle = marker,
                    Margin = new Thickness(0, 0, 0, 8),
                    Background = Brushes.Transparent
                };
            }

            foreach (var rawLine in lines)
            {
                // Trailing whitespace is removed, but leading indentation stays until
                // TryParseListItem trims it.
                var line = rawLine.TrimEnd();

                if (string.IsNullOrWhiteSpace(line))
                {
                    FlushParagraph();
                    FlushList();
                    continue;
                }

                // List detection runs before inline-step splitting. A line such as "1. a 2. b"
                // becomes a single item "a 2. b" rather than two steps.
                if (TryParseListItem(line, out var marker, out var content))
                {
                    FlushParagraph();
                    EnsureList(marker);
                    currentList!.ListItems.Add(BuildListItem(content));
                    continue;
                }

                // The intro, when present, becomes its own paragraph. The steps append to the
                // current numbered list, so they can continue a list opened on preceding lines.
                if (TrySplitInlineSteps(line, out var intro, out var steps))
                {
                    FlushParagraph();

                    if (intro.Length > 0)
                    {
                        blocks.Add(BuildParagraph(new[] { intro }));
                    }

                    EnsureList(TextMarkerStyle.Decimal);
                    foreach (var step in steps)
                    {
                        currentList!.ListItems.Add(BuildListItem(step));
                    }

                    continue;
                }

                // A plain line closes any open list, so text after a list starts a new paragraph
                // instead of joining the last item.
                FlushList();
                paragraphLines.Add(line);
            }

            FlushParagraph();
            FlushList();

            foreach (var block in blocks)
            {
                yield return block;
            }
        }

        /// <summary>
        /// Construye un elemento de lista del chat con el texto normalizado y un margen
        /// inferior equivalente al de los párrafos, para que la lista no quede pegada al
        /// bloque siguiente.
        /// </summary>
        private static ListItem BuildListItem(string text)
        {
            // La lista usa su propio marcador (viñeta, guion o número); conservar aquí los
            // marcadores del texto original duplicaba el símbolo en cada ítem.
            var item = new ListItem(BuildParagraph(new[] { text }))
            {
                Margin = new Thickness(0, 0, 0, 4)
            };

            // The 4-unit bottom margin spaces items within the list; the list's own 8-unit margin
            // separates it from the next block.
            item.Background = Brushes.Transparent;

            return item;
        }

        /// <summary>
        /// Detecta el patrón "Intro 1. paso 2. paso" o "Texto 1) paso 2) paso" y lo separa en un
        /// encabezado inicial y una lista numerada. Exige al menos dos ítems consecutivos numerados
        /// 1, 2, ... para que un texto que simplemente cita una cifra o una fecha no se partiera.
        /// </summary>
        internal static bool TrySplitInlineSteps(string line, out string intro, out IReadOnlyList<string> steps)
        {
            // Matches one or two digits followed by "." or ")" and whitespace, not preceded by a
            // digit, dot or comma. The numbers must read 1, 2, 3... in order and every step must
            // be non-empty. For example "Hacé esto: 1. Abrí ventas 2. Elegí cliente" gives intro
            // "Hacé esto:" and two steps, while "1. a 3. b" is rejected.
            intro = string.Empty;
            steps = Array.Empty<string>();

            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            var matches = Regex.Matches(line, @"(?<![\d.,])(\d{1,2})[.)]\s+");
            if (matches.Count < 2)
            {
                return false;
            }

            for (var index = 0; index < matches.Count; index++)
            {
                if (!int.TryParse(matches[index].Groups[1].Value, out var ordinal) || ordinal != index + 1)
                {
                    return false;
                }
            }

            var content = new List<string>(matches.Count);
            for (var index = 0; index < matches.Count; index++)
            {
                var start = matches[index].Index + matches[index].Length;
                var end = index + 1 < matches.Count ? matches[index + 1].Index : line.Length;
                // Each step runs from the end of its marker to the start of the next one, or to
                // the end of the line for the last step.
                var step = line[start..end].Trim();
                if (step.Length == 0)
                {
                    return false;
                }

                content.Add(step);
            }

            // The intro is whatever precedes the first marker and may be empty, in which case the
            // caller adds no intro paragraph.
            intro = line[..matches[0].Index].Trim();
            steps = content;
            return true;
        }

        private static Paragraph BuildParagraph(IReadOnlyList<string> lines)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            paragraph.Background = Brushes.Transparent;

            // Each source line is parsed for bold markers separately, so a "**" pair cannot span
            // lines. Lines are separated by LineBreak, not paragraph breaks.
            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                foreach (var run in ParseBoldRuns(line))
                {
                    paragraph.Inlines.Add(run);
                }

                if (index < lines.Count - 1)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
            }

            return paragraph;
        }

        internal static bool TryParseListItem(string line, out TextMarkerStyle marker, out string content)
        {
            marker = TextMarkerStyle.Disc;
            content = string.Empty;

            var trimmed = line.TrimStart();

            // Anything shorter than a marker, a space and one character cannot be an item.
            if (trimmed.Length < 3)
            {
                return false;
            }

            // Recognised bullets are "*", "-", "•" and "–", each followed by a space. The original
            // marker is dropped and every bullet renders as a disc.
            if ((trimmed[0] == '*' || trimmed[0] == '-' || trimmed[0] == '•' || trimmed[0] == '–') && trimmed[1] == ' ')
            {
                var candidate = trimmed.Substring(2).Trim();

                // A bullet followed only by dashes, such as "- ---", stays plain text instead of
                // becoming an empty-looking item.
                if (candidate.Length == 0 || candidate.All(character => character == '-'))
                {
                    return false;
                }

                marker = TextMarkerStyle.Disc;
                content = candidate;
                return true;
            }

            // The written number is discarded. WPF numbers items by their position, so "3.
            // Guardar" as the first item of a list displays as 1.
            var match = Regex.Match(trimmed, @"^(\d{1,2})[.)]\s+(?<text>.+)$");
            if (match.Success)
            {
                marker = TextMarkerStyle.Decimal;
                content = match.Groups["text"].Value.Trim();
                return true;
            }

            return false;
        }

        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops are accepted as copy operations; other drag data keeps the
                // default effect.
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
        }

        private void Grid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Each file is validated on its own. Rejected files each produce their own system
                // notice, and the accepted ones are kept.
                foreach (string file in files)
                {
                    TryAddAttachment(file);
                }
                e.Handled = true;
            }
        }

        private void BtnAdjuntarImagen_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                // The attach button opens its context menu anchored to itself; the menu items
                // choose between image and audio dialogs.
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        private void MenuItemAdjuntarImagen_Click(object sender, RoutedEventArgs e)
        {
            // The "all files" filter lets any file be chosen, but TryAddAttachment still rejects
            // unsupported extensions.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar imagen",
                Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.bmp|Todos los archivos|*.*",
                Multiselect = true
            };

            if (dlg.ShowDialog() == true)
            {
                foreach (var file in dlg.FileNames)
                {
                    TryAddAttachment(file);
                }
            }
        }

        private void MenuItemAdjuntarAudio_Click(object sender, RoutedEventArgs e)
        {
            // Same as the image dialog; every chosen file goes through the same validation.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar audio",
                Filter = "Audio|*.mp3;*.wav;*.ogg;*.flac;*.m4a;*.aac;*.webm|Todos los archivos|*.*",
                Multiselect = true
            };

            if (dlg.ShowDialog() == true)
            {
                foreach (var file in dlg.FileNames)
                {
                    TryAddAttachment(file);
                }
            }
        }

        private void TryAddAttachment(string filePath, bool isTemporary = false)
        {
            bool attachmentStored = false;
            try
            {
                // Checks run in this order: count, extension, existence, size between 1 byte and
                // 10 MB, combined size, content signature, then a full read. The first failure
                // posts a notice and stops. For example 12 MB already staged plus a 9 MB file
                // totals 21 MB and is refused. A temporary file that is not stored is deleted in
                // the finally block.
                if (_pendingAttachments.Count >= MaxAttachments)
                {
                    AddSystemBubble("Podés adjuntar como máximo 5 archivos por consulta.");
                    return;
                }

                // GetFullPath normalises the path, so the stored FilePath and the existence check
                // refer to the same absolute file.
                var fullPath = Path.GetFullPath(filePath);
                var ext = System.IO.Path.GetExtension(fullPath);
                if (!SupportedImageExtensions.Contains(ext) && !SupportedAudioExtensions.Contains(ext))
                {
                    AddSystemBubble("El formato del archivo no está permitido.");
                    return;
                }

                if (!File.Exists(fullPath))
                {
                    AddSystemBubble("No se pudo encontrar el archivo adjunto.");
                    return;
                }

                var fileInfo = new FileInfo(fullPath);
                if (fileInfo.Length <= 0 || fileInfo.Length > MaxAttachmentBytes)
                {
                    AddSystemBubble("Cada archivo adjunto debe pesar como máximo 10 MB.");
                    return;
                }

                // The total counts the buffers already in memory rather than the sizes on disk.
                long existingTotal = _pendingAttachments.Sum(attachment => attachment.Data.LongLength);

                if (existingTotal + fileInfo.Length > MaxTotalAttachmentBytes)
                {
                    AddSystemBubble("Los archivos adjuntos no pueden superar 20 MB en total.");
                    return;
                }

                // Rejects files whose first bytes do not match their extension. Exceptions from
                // reading them land in the general catch below.
                if (!HasSupportedFileSignature(fullPath, ext))
                {
                    AddSystemBubble("El contenido del archivo no coincide con su extensión.");
                    return;
                }

                using var fs = File.OpenRead(fullPath);
                // The size cap above guarantees the cast to int fits.
                var data = new byte[(int)fileInfo.Length];
                int bytesRead = 0;
                // Stream.Read may return fewer bytes than requested, so it is called until the
                // buffer is full. A zero-byte read before then means the file shrank, and it is
                // reported as a failure.
                while (bytesRead < data.Length)
                {
                    int read = fs.Read(data, bytesRead, data.Length - bytesRead);
                    if (read <= 0)
                        throw new IOException("No se pudo leer el archivo completo.");
                    bytesRead += read;
                }
                
                var mimeType = GetMimeType(ext);
                var vm = new AttachmentViewModel(fullPath, mimeType, data, isTemporary);
                
                _pendingAttachments.Add(vm);
                UpdateAttachmentsPanel();
                attachmentStored = true;
            }
            catch (Exception)
            {
                AddSystemBubble("No se pudo cargar el archivo adjunto.");
            }
            finally
            {
                // Uses the caller's original path, so a pasted temp image is removed when it fails
                // any check or the read.
                if (!attachmentStored && isTemporary)
                {
                    try
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    catch { }
                }
            }
        }

        private static string GetMimeType(string extension)
        {
            // Keep in sync with the extension sets; anything else maps to
            // application/octet-stream, which TryAddAttachment never reaches because it checks the
            // extension first.
            return extension.ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".webp" => "image/webp",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                ".ogg" => "audio/ogg",
                ".flac" => "audio/flac",
                ".m4a" => "audio/mp4",
                ".aac" => "audio/aac",
                ".webm" => "audio/webm",
                _ => "application/octet-stream"
            };
        }

        private static bool HasSupportedFileSignature(string path, string extension)
        {
            using var fs = File.OpenRead(path);
            // Reads up to 16 bytes. Fewer than 4 rejects the file for every format. Formats whose
            // check needs more bytes test the read count explicitly.
            var header = new byte[16];
            var read = fs.Read(header, 0, header.Length);
            if (read < 4)
                return false;

            // Fails when fewer bytes were read than the signature's length, so short files cannot
            // match longer signatures.
            static bool Matches(byte[] signature, byte[] value, int length)
            {
                if (length < signature.Length) return false;
                for (int i = 0; i < signature.Length; i++)
                    if (value[i] != signature[i]) return false;
                return true;
            }

            bool MatchesAscii(string asciiSignature)
            {
                var bytes = Encoding.ASCII.GetBytes(asciiSignature);
                return Matches(bytes, header, read);
            }

            // Each extension is checked against fixed leading bytes. Some formats also check the
            // bytes at offsets 4 to 11, and the mp3 and aac checks mask bits of the second byte.
            return extension.ToLowerInvariant() switch
            {
                ".png" => Matches(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, header, read),
                ".jpg" or ".jpeg" => Matches(new byte[] { 0xFF, 0xD8, 0xFF }, header, read),
                ".gif" => MatchesAscii("GIF8"),
                ".bmp" => MatchesAscii("BM"),
                ".webp" => MatchesAscii("RIFF") && read >= 12 && header[8] == 'W' && header[9] == 'E' && header[10] == 'B' && header[11] == 'P',
                ".wav" => MatchesAscii("RIFF") && read >= 12 && header[8] == 'W' && header[9] == 'A' && header[10] == 'V' && header[11] == 'E',
                ".ogg" => MatchesAscii("OggS"),
                ".flac" => MatchesAscii("fLaC"),
                ".m4a" => read >= 8 && header[4] == 'f' && header[5] == 't' && header[6] == 'y' && header[7] == 'p',
                ".aac" => (header[0] == 0xFF && (header[1] & 0xF6) == 0xF0),
                ".mp3" => MatchesAscii("ID3") || (header[0] == 0xFF && (header[1] & 0xE0) == 0xE0),
                ".webm" => Matches(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, header, read),
                _ => false
            };
        }

        private void BtnRemoveAttachment_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is AttachmentViewModel vm)
            {
                // The item is removed from the staging list before its buffer is zeroed and any
                // temporary file deleted.
                _pendingAttachments.Remove(vm);
                vm.ClearSensitiveData();
                UpdateAttachmentsPanel();
            }
        }

        private void UpdateAttachmentsPanel()
        {
            if (AttachmentsPanel == null) return;
            
            // The same collection is reassigned each time. Visibility is what tracks whether
            // anything is staged.
            AttachmentsPanel.ItemsSource = _pendingAttachments;
            AttachmentsPanel.Visibility = _pendingAttachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowThinkingMessage()
        {
            // A leftover thinking bubble from an earlier request is removed before a new one is
            // added, so at most one is shown.
            if (_thinkingBubble != null && _conversationMessages.Contains(_thinkingBubble))
            {
                StopThinkingAnimation();
                _conversationMessages.Remove(_thinkingBubble);
            }

            var textBrush = ResolveTextBrushForRole("assistant");
            // Every request starts from the first phrase.
            _currentThinkingPhraseIndex = 0;
            var firstPhrase = ThinkingPhrases[_currentThinkingPhraseIndex];
            _thinkingBubble = new ChatVisualMessage("assistant", CreateFlowDocument(firstPhrase, textBrush), textBrush, isThinking: true);
            _conversationMessages.Add(_thinkingBubble);
            _thinkingPhraseTimer.Start();
            ScrollConversationToEnd();
        }

        private void ThinkingPhraseTimer_Tick(object? sender, EventArgs e)
        {
            // When the bubble has been replaced or removed, the tick stops the timer instead of
            // animating a bubble that is no longer shown.
            if (_thinkingBubble == null || !_conversationMessages.Contains(_thinkingBubble))
            {
                StopThinkingAnimation();
                return;
            }

            // Advances with wraparound. After index 24, the 25th phrase, it returns to 0.
            _currentThinkingPhraseIndex = (_currentThinkingPhraseIndex + 1) % ThinkingPhrases.Length;
            var nextPhrase = ThinkingPhrases[_currentThinkingPhraseIndex];

            AnimateThinkingBubbleTransition(nextPhrase);
        }

        private void AnimateThinkingBubbleTransition(string nextPhrase)
        {
            if (_thinkingBubble == null) return;
            
            System.Windows.Controls.FlowDocumentScrollViewer? viewer = FindViewerForMessage(_thinkingBubble);
            if (viewer == null)
            {
                // When no rendered viewer exists yet, for instance because the container is not
                // generated, the text is swapped without a fade.
                _thinkingBubble.UpdateThinkingDocument(nextPhrase, CreateFlowDocument);
                return;
            }

            var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };

            var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = easing
            };

            // The document is replaced only after the 220 ms fade-out completes, then it fades
            // back in over 220 ms. Both halves finish well within the 6-second tick.
            fadeOutAnimation.Completed += (a, b) =>
            {
                _thinkingBubble?.UpdateThinkingDocument(nextPhrase, CreateFlowDocument);
                
                var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(220),
                    EasingFunction = easing
                };
                
                viewer.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
            };

            // The fade-out starts from the viewer's current opacity, because the animation sets no
            // From value.
            viewer.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }
        private System.Windows.Controls.FlowDocumentScrollViewer? FindViewerForMessage(ChatVisualMessage message)
        {
            // Returns null when the item container has not been generated.
            var container = ChatItemsControl.ItemContainerGenerator.ContainerFromItem(message) as System.Windows.Controls.ContentPresenter;
            if (container == null) return null;
            // ApplyTemplate ensures the template's children exist before the visual tree is
            // searched.
            container.ApplyTemplate();
            return FindVisualChild<System.Windows.Controls.FlowDocumentScrollViewer>(container);
        }

        private static T? FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            // Depth-first search that returns the first match found, checking each child before
            // its descendants.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        private void StopThinkingAnimation()
        {
            // Stopping the timer prevents further ticks. The viewer's animation is removed and
            // opacity set back to 1, so a bubble caught mid-fade does not stay translucent.
            _thinkingPhraseTimer.Stop();
            if (_thinkingBubble != null)
            {
                var viewer = FindViewerForMessage(_thinkingBubble);
                if (viewer != null)
                {
                    viewer.BeginAnimation(UIElement.OpacityProperty, null);
                    viewer.Opacity = 1.0;
                }
            }
            // The index goes back to 0, matching what ShowThinkingMessage sets for the next
            // request.
            _currentThinkingPhraseIndex = 0;
        }

        private void AddAssistantBubble(string text, IReadOnlyList<string>? followUps, IReadOnlyList<ClarificationOption>? clarifications)
        {
            text = GeminiService.SanitizeForDisplay(text);
            followUps = ApplyFollowUpFilter(followUps);

            // The shortcut needs both the load-time availability and a match between the last user
            // prompt and this answer.
            var offerInvoiceShortcut = _invoiceShortcutAvailable
                && GeminiIntegrationInfo.IsAboutPurchaseInvoices(_lastUserPrompt, text);

            // Reusing the thinking bubble keeps the answer in the slot where the waiting indicator
            // was. The field is then cleared so later ticks and calls leave this bubble alone.
            if (_thinkingBubble != null && _conversationMessages.Contains(_thinkingBubble))
            {
                StopThinkingAnimation();
                _thinkingBubble.UpdateContent(text, followUps, clarifications, CreateFlowDocument);
                _thinkingBubble.ShowInvoiceShortcut = offerInvoiceShortcut;
                _thinkingBubble = null;
            }
            else
            {
                var textBrush = ResolveTextBrushForRole("assistant");
                var visualMessage = new ChatVisualMessage("assistant", CreateFlowDocument(text, textBrush), textBrush, followUps, clarifications)
                {
                    ShowInvoiceShortcut = offerInvoiceShortcut
                };
                _conversationMessages.Add(visualMessage);
            }
            ScrollConversationToEnd();
            UpdateChatVisibility();
        }

        private void AddUserBubble(string text, IReadOnlyList<AttachmentViewModel>? attachments = null)
        {
            var userMsgBrush = ResolveTextBrushForRole("user");
            var chatMsg = new ChatVisualMessage("user", CreateFlowDocument(text, userMsgBrush), userMsgBrush);
            if (attachments != null && attachments.Count > 0)
            {
                chatMsg.Attachments = attachments;
            }
            _conversationMessages.Add(chatMsg);
            // Recorded here rather than in SubmitPromptAsync, so deterministic local answers also
            // compare against the right prompt.
            _lastUserPrompt = text;
            ScrollConversationToEnd();
            UpdateChatVisibility();
        }

        /// <summary>
        /// Libera el adjunto que sigue vivo en una burbuja de usuario (y borra su archivo temporal
        /// si lo había). Se llama solo cuando la conversación se descarta por completo (limpieza o
        /// arranque de sesión nueva); en el camino normal la limpieza ocurre en SubmitPromptAsync.
        /// </summary>
        private void CleanupConversationAttachments()
        {
            // Releases attachments still referenced by user bubbles before the conversation is
            // discarded. Already-cleaned items are skipped by their own flag.
            foreach (var conversationMessage in _conversationMessages)
            {
                CleanupAttachments(conversationMessage.Attachments);
            }
        }

        private static void CleanupAttachments(IEnumerable<AttachmentViewModel>? attachments)
        {
            // Null-tolerant, because bubbles without attachments have a null list.
            if (attachments == null)
                return;

            foreach (var attachment in attachments)
                attachment.ClearSensitiveData();
        }

        private void AddSystemBubble(string text, bool replaceExisting = false)
        {
            if (replaceExisting)
            {
                // With replaceExisting, bubbles are dropped without releasing their attachments
                // through CleanupConversationAttachments.
                _conversationMessages.Clear();
            }

            // A system notice during a request, such as an error, takes the place of the thinking
            // bubble instead of sitting below it.
            if (_thinkingBubble != null && _conversationMessages.Contains(_thinkingBubble))
            {
                StopThinkingAnimation();
                _conversationMessages.Remove(_thinkingBubble);
                _thinkingBubble = null;
            }

            var textBrush = ResolveTextBrushForRole("system");
            var visualMessage = new ChatVisualMessage("system", CreateFlowDocument(text, textBrush), textBrush);
            _conversationMessages.Add(visualMessage);
            ScrollConversationToEnd();
            UpdateChatVisibility();
        }

        /// <summary>
        /// Botón Limpiar: invalida la request en curso y limpia el input, la conversación,
        /// el historial y los adjuntos pendientes.
        /// </summary>
        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            // The request is invalidated before anything is cleared. If the reply arrives later it
            // is stale and is dropped.
            InvalidateCurrentRequest();
            SetGeneratingUiState(false);
            TxtPrompt.Clear();
            ClearMessages();
            _lastGeminiResponse = null;
            _history.Clear();
            _consumedFollowUpHints.Clear();
            _awaitingConfirmation = false;
            _pendingSuggestedTerm = null;
            CleanupAttachments(_pendingAttachments);
            _pendingAttachments.Clear();
            UpdateAttachmentsPanel();
            RestorePlaceholderForMode();
        }

        private void ClearMessages()
        {
            // Attachments are released before the bubbles are removed, then the thinking animation
            // is stopped and its reference dropped.
            CleanupConversationAttachments();
            _conversationMessages.Clear();
            StopThinkingAnimation();
            _thinkingBubble = null;
            UpdateChatVisibility();
        }

        private IReadOnlyList<string>? NormalizeStringList(IEnumerable<string>? source)
        {
            if (source == null)
                return null;

            // Blank entries are removed and the rest trimmed. An empty result becomes null, so
            // callers can treat "no items" and "no list" the same.
            var values = source
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();

            return values.Count > 0 ? values : null;
        }

        private IReadOnlyList<string>? ApplyFollowUpFilter(IReadOnlyList<string>? followUps)
        {
            if (followUps == null)
                return null;

            var unique = new List<string>();
            foreach (var hint in followUps)
            {
                if (string.IsNullOrWhiteSpace(hint))
                    continue;

                // Hints the user already clicked are dropped, compared case-insensitively through
                // the set's comparer.
                if (_consumedFollowUpHints.Contains(hint))
                    continue;

                if (!PromptLeakageSanitizer.IsSafeGeneratedValue(hint, 160))
                    continue;

                // Duplicates differing only in case collapse to their first spelling. For example
                // ["Ver stock","ver stock","Ventas"] with "Ventas" already consumed gives ["Ver
                // stock"].
                if (unique.Any(existing => existing.Equals(hint, StringComparison.OrdinalIgnoreCase)))
                    continue;

                unique.Add(hint);
            }

            return unique.Count > 0 ? unique : null;
        }
    }
}
