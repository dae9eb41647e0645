/*
 * Shows the pending TiendaNube match reviews returned by the backend client and lets the user
 * inspect one review's local and remote snapshots and its candidate suggestions. The user can then
 * send a resolve action for that review. Loading the list, loading one review's detail and
 * resolving share the _isLoading and _isResolving flags, and ToggleBusyState disables the buttons
 * and both lists while either flag is set. Selecting a review fetches its detail and replaces that
 * entry in the cached list. Resolving posts the action, raises app-wide change events unless the
 * action was "ignore", and then reloads the whole list.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace sistemaStock.Ventanas
{
    public partial class TiendaNubeReviewWindow : Window
    {
        private readonly TiendaNubeBackendClient _client;
        /// <summary>
        /// Cached list, sorted newest first. LoadReviewDetailAsync replaces entries in it by
        /// matching Id.
        /// </summary>
        private List<TiendaNubeReviewItemDto> _reviews = new();
        /// <summary>
        /// Set during either fetch. It blocks overlapping loads and makes SelectionChanged ignore
        /// the selection changes that the loading code makes itself.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Set while a resolve call is in flight. It is read only by ToggleBusyState.
        /// </summary>
        private bool _isResolving;

        public TiendaNubeReviewWindow(TiendaNubeBackendClient client)
        {
            InitializeComponent();
            _client = client;
            // The first load waits for Loaded, so the list controls exist before they are filled.
            Loaded += async (_, _) => await LoadReviewsAsync();
        }

        private TiendaNubeReviewItemDto? CurrentReview => lstReviews.SelectedItem as TiendaNubeReviewItemDto;
        private TiendaNubeReviewCandidateDto? SelectedCandidate => lstCandidates.SelectedItem as TiendaNubeReviewCandidateDto;

        /// <summary>
        /// Selects preferredReviewId when given, otherwise the first (newest) review. If the
        /// preferred id is no longer pending, nothing is selected and the detail panel keeps its
        /// previous contents. A call made while another load is running returns without doing
        /// anything.
        /// </summary>
        private async Task LoadReviewsAsync(long? preferredReviewId = null, CancellationToken ct = default)
        {
            if (_isLoading)
            {
                return;
            }

            try
            {
                _isLoading = true;
                ToggleBusyState();

                // A null response is treated as an empty list.
                var reviews = await _client.GetReviewsAsync(ct) ?? new List<TiendaNubeReviewItemDto>();
                // The sort key falls back from UpdatedAtUtc to CreatedAtUtc and then to
                // DateTime.MinValue, so reviews with neither date sort last.
                _reviews = reviews.OrderByDescending(r => r.UpdatedAtUtc ?? r.CreatedAtUtc ?? DateTime.MinValue).ToList();

                lstReviews.ItemsSource = _reviews;
                txtReviewCount.Text = $"Pendientes: {_reviews.Count}";

                if (_reviews.Count == 0)
                {
                    ApplyReview(null);
                    return;
                }

                var toSelect = preferredReviewId.HasValue
                    ? _reviews.FirstOrDefault(r => r.Id == preferredReviewId.Value)
                    : _reviews.FirstOrDefault();

                if (toSelect != null)
                {
                    // _isLoading is still true here, so the SelectionChanged handler returns
                    // early. The summary item from the list is shown directly, without a detail
                    // fetch.
                    lstReviews.SelectedItem = toSelect;
                    ApplyReview(toSelect);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowInfo("No se pudieron cargar las revisiones.\n\n" + ex.Message, "TiendaNube");
            }
            finally
            {
                // Runs on errors and on the early return for an empty list too, so the controls
                // are re-enabled.
                _isLoading = false;
                ToggleBusyState();
            }
        }

        /// <summary>
        /// Fetches the full version of one review, swaps it into the cached list and shows it.
        /// </summary>
        private async Task LoadReviewDetailAsync(long reviewId, CancellationToken ct = default)
        {
            if (_isLoading)
            {
                return;
            }

            try
            {
                _isLoading = true;
                ToggleBusyState();

                var review = await _client.GetReviewAsync(reviewId, ct);
                // A null result clears the detail panel but leaves the list as it is.
                if (review == null)
                {
                    ApplyReview(null);
                    return;
                }

                var index = _reviews.FindIndex(r => r.Id == reviewId);
                if (index >= 0)
                {
                    _reviews[index] = review;
                    // The same List instance is assigned again, so clearing ItemsSource first
                    // forces the ListBox to rebind and show the replaced element. The selection
                    // set next happens while _isLoading is true, so it does not trigger another
                    // detail fetch.
                    lstReviews.ItemsSource = null;
                    lstReviews.ItemsSource = _reviews;
                    lstReviews.SelectedItem = review;
                }

                ApplyReview(review);
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowInfo("No se pudo cargar el detalle de la revisión.\n\n" + ex.Message, "TiendaNube");
            }
            finally
            {
                _isLoading = false;
                ToggleBusyState();
            }
        }

        private void ApplyReview(TiendaNubeReviewItemDto? review)
        {
            // With no review, the empty-state texts are shown, the candidates are cleared and all
            // four action buttons are hidden.
            if (review == null)
            {
                txtReviewTitle.Text = "No hay revisiones pendientes";
                txtReviewMeta.Text = "Cuando una coincidencia requiera intervención manual, va a aparecer acá.";
                txtReviewError.Text = string.Empty;
                txtLocalSnapshot.Text = "Sin datos.";
                txtRemoteSnapshot.Text = "Sin datos.";
                lstCandidates.ItemsSource = null;
                SetAllowedActions(Array.Empty<string>());
                return;
            }

            txtReviewTitle.Text = review.Title;
            txtReviewMeta.Text =
                $"Motivo: {FormatReason(review.ReasonCode)} | Dirección: {FormatDirection(review.SourceDirection)} | Última actualización: {FormatDate(review.UpdatedAtUtc)}";
            txtReviewError.Text = string.IsNullOrWhiteSpace(review.LastError) ? string.Empty : review.LastError!;
            txtLocalSnapshot.Text = BuildSnapshotText(review.LocalSnapshot, "No hay producto local vinculado todavía.");
            txtRemoteSnapshot.Text = BuildSnapshotText(review.RemoteSnapshot, "No hay producto remoto vinculado todavía.");
            lstCandidates.ItemsSource = review.Candidates ?? new List<TiendaNubeReviewCandidateDto>();
            SetAllowedActions(review.AllowedActions ?? new List<string>());
        }

        private void SetAllowedActions(IEnumerable<string> allowedActions)
        {
            // Null entries become empty strings, and matching ignores case, so "LINK_LOCAL" also
            // shows the button. Only visibility is set here; enabled state comes from
            // ToggleBusyState.
            var actions = new HashSet<string>(allowedActions.Select(a => a ?? string.Empty), StringComparer.OrdinalIgnoreCase);

            btnLinkLocal.Visibility = actions.Contains("link_local") ? Visibility.Visible : Visibility.Collapsed;
            btnLinkRemote.Visibility = actions.Contains("link_remote") ? Visibility.Visible : Visibility.Collapsed;
            btnImportNew.Visibility = actions.Contains("import_new") ? Visibility.Visible : Visibility.Collapsed;
            btnIgnore.Visibility = actions.Contains("ignore") ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string BuildSnapshotText(TiendaNubeReviewSubjectDto? snapshot, string emptyMessage)
            => snapshot?.SummaryText ?? emptyMessage;

        /// <summary>
        /// Known reason codes map to Spanish descriptions. An unknown code that is not blank is
        /// shown as-is, and null or blank shows "Sin especificar".
        /// </summary>
        private static string FormatReason(string? reasonCode) => reasonCode switch
        {
            "ambiguous_remote_to_local_match" => "El producto remoto coincide con varios productos locales",
            "ambiguous_local_to_remote_match" => "El producto local coincide con varios productos remotos",
            "variant_topology_mismatch" => "La estructura de variantes no coincide",
            "unsupported_remote_variant_dimensions" => "El producto remoto usa mas de 2 atributos de variante",
            "remote_variants_disabled" => "La integracion no permite importar variantes",
            _ => string.IsNullOrWhiteSpace(reasonCode) ? "Sin especificar" : reasonCode!
        };

        /// <summary>
        /// Any value other than "inbound" (case-insensitive), null included, is shown as the
        /// outbound direction.
        /// </summary>
        private static string FormatDirection(string? direction)
            => string.Equals(direction, "inbound", StringComparison.OrdinalIgnoreCase)
                ? "TiendaNube -> PRIRATO"
                : "PRIRATO -> TiendaNube";

        /// <summary>
        /// Null shows "-". Other values are converted with ArgentinaTimeHelper and printed
        /// day-first with a 24-hour clock.
        /// </summary>
        private static string FormatDate(DateTime? value)
            => value.HasValue ? ArgentinaTimeHelper.ToArgentinaTime(value.Value).ToString("dd/MM/yyyy HH:mm") : "-";

        private void ToggleBusyState()
        {
            // Controls are enabled only when neither flag is set. Every async operation calls this
            // at its start and in its finally block.
            var enabled = !_isLoading && !_isResolving;
            btnRefreshReviews.IsEnabled = enabled;
            btnLinkLocal.IsEnabled = enabled;
            btnLinkRemote.IsEnabled = enabled;
            btnImportNew.IsEnabled = enabled;
            btnIgnore.IsEnabled = enabled;
            lstReviews.IsEnabled = enabled;
            lstCandidates.IsEnabled = enabled;
        }

        /// <summary>
        /// link_local needs a selected candidate of type "local" that has a LocalRootId.
        /// link_remote needs a candidate of type "remote" that has a RemoteProductId. import_new
        /// and ignore send only the action name.
        /// </summary>
        private async Task ResolveCurrentAsync(string action)
        {
            if (CurrentReview == null)
            {
                CustomMessageBox.ShowInfo("Seleccioná una revisión primero.", "TiendaNube");
                return;
            }

            var request = new TiendaNubeResolveReviewRequest { Action = action };

            if (string.Equals(action, "link_local", StringComparison.OrdinalIgnoreCase))
            {
                if (SelectedCandidate == null || !string.Equals(SelectedCandidate.CandidateType, "local", StringComparison.OrdinalIgnoreCase) || !SelectedCandidate.LocalRootId.HasValue)
                {
                    CustomMessageBox.ShowInfo("Elegí una sugerencia local antes de vincular.", "TiendaNube");
                    return;
                }

                request.LocalRootId = SelectedCandidate.LocalRootId;
            }

            if (string.Equals(action, "link_remote", StringComparison.OrdinalIgnoreCase))
            {
                if (SelectedCandidate == null || !string.Equals(SelectedCandidate.CandidateType, "remote", StringComparison.OrdinalIgnoreCase) || !SelectedCandidate.RemoteProductId.HasValue)
                {
                    CustomMessageBox.ShowInfo("Elegí una sugerencia remota antes de vincular.", "TiendaNube");
                    return;
                }

                request.RemoteProductId = SelectedCandidate.RemoteProductId;
            }

            // The Id is read before any await, so the request targets the review that was selected
            // when the action started.
            var selectedId = CurrentReview.Id;

            try
            {
                _isResolving = true;
                ToggleBusyState();
                await _client.ResolveReviewAsync(selectedId, request);
                // Every action except ignore raises the app events, so other views can refresh
                // stock levels and variant suggestions.
                if (!string.Equals(action, "ignore", StringComparison.OrdinalIgnoreCase))
                {
                    App.RaiseStockLevelsChanged();
                    App.RaiseVariantSuggestionsChanged();
                }
                // The reload gets no preferred id, so the newest review is selected afterwards.
                // While it runs _isResolving is still true, so the controls stay disabled until
                // this method's finally block.
                await LoadReviewsAsync();
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowInfo("No se pudo resolver la revisión.\n\n" + ex.Message, "TiendaNube");
            }
            finally
            {
                _isResolving = false;
                ToggleBusyState();
            }
        }

        private async void LstReviews_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes caused by the load methods themselves.
            if (_isLoading)
            {
                return;
            }

            if (lstReviews.SelectedItem is TiendaNubeReviewItemDto selected)
            {
                await LoadReviewDetailAsync(selected.Id);
                return;
            }

            // When the selection is cleared, the empty state is shown.
            ApplyReview(null);
        }

        /// <summary>
        /// A refresh keeps the current review selected if it is still pending.
        /// </summary>
        private async void BtnRefreshReviews_Click(object sender, RoutedEventArgs e) => await LoadReviewsAsync(CurrentReview?.Id);
        private async void BtnLinkLocal_Click(object sender, RoutedEventArgs e) => await ResolveCurrentAsync("link_local");
        private async void BtnLinkRemote_Click(object sender, RoutedEventArgs e) => await ResolveCurrentAsync("link_remote");
        private async void BtnImportNew_Click(object sender, RoutedEventArgs e) => await ResolveCurrentAsync("import_new");
        private async void BtnIgnore_Click(object sender, RoutedEventArgs e) => await ResolveCurrentAsync("ignore");
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
