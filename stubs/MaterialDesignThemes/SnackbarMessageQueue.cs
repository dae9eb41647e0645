// Stand-in for MaterialDesignThemes (MaterialDesignThemes.Wpf): SnackbarMessageQueue, the queue of
// messages that the Snackbars showing it display one at a time.
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// The library's SnackbarMessageQueue implements IDisposable; this stub does not, so a using
    /// block or a Dispose call on the queue does not compile against it.
    /// </summary>
    public class SnackbarMessageQueue
    {
        private readonly List<SnackbarMessage> _pending = new();
        private readonly List<Snackbar> _snackbars = new();

        public SnackbarMessageQueue() : this(TimeSpan.FromSeconds(3))
        {
        }

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            MessageDuration = messageDuration;
        }

        public TimeSpan MessageDuration { get; }

        public void Enqueue(object content)
            => Enqueue<object?>(content, null, null, null, false, false, null);

        public void Enqueue<TArgument>(object content, object? actionContent, Action<TArgument>? actionHandler,
            TArgument actionArgument, bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
        {
            ArgumentNullException.ThrowIfNull(content);
            Action? action = actionHandler is null ? null : () => actionHandler(actionArgument);
            var message = new SnackbarMessage(content, actionContent, action,
                durationOverride ?? MessageDuration, neverConsiderToBeDuplicate);
            lock (_pending)
            {
                // A message equal to one still waiting is a duplicate, unless either says it never is.
                if (!neverConsiderToBeDuplicate &&
                    _pending.Any(p => !p.NeverDuplicate && Equals(p.Content, content) && Equals(p.ActionContent, actionContent)))
                    return;
                if (promote)
                    _pending.Insert(0, message);
                else
                    _pending.Add(message);
            }
            Pump();
        }

        internal void Attach(Snackbar snackbar)
        {
            lock (_pending)
            {
                if (!_snackbars.Contains(snackbar))
                    _snackbars.Add(snackbar);
            }
            Pump();
        }

        internal void Detach(Snackbar snackbar)
        {
            lock (_pending)
                _snackbars.Remove(snackbar);
        }

        /// <summary>Hands the next message to a Snackbar that shows nothing now.</summary>
        internal void Pump()
        {
            Snackbar[] snackbars;
            lock (_pending)
                snackbars = _snackbars.ToArray();
            foreach (var snackbar in snackbars)
            {
                snackbar.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (snackbar.IsShowing)
                        return;
                    SnackbarMessage? next;
                    lock (_pending)
                    {
                        next = _pending.FirstOrDefault();
                        if (next is null)
                            return;
                        _pending.RemoveAt(0);
                    }
                    snackbar.Show(next);
                }));
            }
        }
    }

    internal sealed record SnackbarMessage(object Content, object? ActionContent, Action? Action, TimeSpan Duration, bool NeverDuplicate);
}
