using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// Conserva el origen desde el que se cargó un documento: la base de datos
/// usada y el contexto de sesión de UI (<see cref="UiReadContext"/>) en el que
/// se capturó. Los objetos cargados quedan sellados con ese origen y las
/// operaciones posteriores sobre ellos se ejecutan contra el mismo origen; si
/// la conexión o la sesión cambiaron, la operación se bloquea con
/// <see cref="DocumentOriginChangedException"/>.
///
/// El origen viaja en un AsyncLocal durante el alcance de cada instancia, y
/// <see cref="Bind"/> lo vuelve a cargar en cada llamado a la base a través de
/// <see cref="BoundDatabaseProxy"/>.
/// </summary>
internal sealed class DocumentOriginScope : IDisposable
{
    /// <summary>
    /// Origen del flujo asincrónico actual.
    /// </summary>
    private static readonly AsyncLocal<Origin?> Current = new();

    /// <summary>
    /// Origen de cada objeto sellado, asociado por referencia.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Origin> References = new();

    /// <summary>
    /// One Origin can be shared by many stamped objects and by nested scopes. Once invalid, it
    /// stays invalid for good.
    /// </summary>
    internal sealed class Origin
    {
        private readonly object _gate = new();
        private readonly UiReadContext _context = UiReadContext.Capture();
        private IDatabaseHelper? _source;
        private bool _invalid;

        /// <summary>
        /// Indica que las lecturas hechas dentro de este origen deben preferir el espejo.
        /// </summary>
        internal bool PreferMirrorReads { get; set; }

        /// <summary>
        /// true mientras siga vigente el contexto de UI en el que se capturó este origen.
        /// </summary>
        internal bool IsCurrentContext => _context.IsCurrent;

        /// <summary>
        /// The two Origin instances only need to share the same database instance. An origin that
        /// never observed a database never matches.
        /// </summary>
        internal bool SameSource(Origin other) =>
            _source is not null
            && ReferenceEquals(_source, other._source)
            && _context.IsCurrent
            && other._context.IsCurrent;

        internal void Observe(IDatabaseHelper? source)
        {
            lock (_gate)
            {
                // A change of UI context takes priority over a change of database. The first
                // database observed is kept, and a different instance afterwards invalidates the
                // origin.
                var changedPart = _context.ChangedPart ?? (_source is not null && !ReferenceEquals(_source, source) ? "SourceChanged" : null);
                if (changedPart is not null)
                {
                    Invalidate(changedPart);
                }

                ThrowIfInvalid();
                // Recorded only after validation, so an origin that has just been invalidated
                // never adopts the new database.
                _source ??= source;
            }
        }

        internal void ThrowIfInvalid()
        {
            lock (_gate)
            {
                var changedPart = _context.ChangedPart;
                if (changedPart is not null)
                {
                    Invalidate(changedPart);
                }

                if (_invalid)
                {
                    throw new DocumentOriginChangedException();
                }
            }
        }

        private void Invalidate(string reason)
        {
            // Logs the block only once per origin, even though later operations keep throwing.
            if (_invalid)
            {
                return;
            }

            _invalid = true;
            AppLog.Advertencia(
                "Documentos",
                "OrigenCambiado",
                "Se bloqueó una operación sobre una selección de otro origen o sesión. Es necesario recargar el listado.",
                "BLOQUEADO",
                null,
                null,
                null,
                null,
                new Dictionary<string, string?> { ["Motivo"] = reason });
        }
    }

    private readonly Origin? _previous;
    private readonly Origin? _origin;

    /// <summary>
    /// Every instance saves the previous AsyncLocal value and puts it back on Dispose. Scopes must
    /// therefore be disposed in reverse order of creation.
    /// </summary>
    private DocumentOriginScope(Origin? origin)
    {
        _previous = Current.Value;
        _origin = origin;
        Current.Value = origin;
    }

    /// <summary>
    /// Sella el objeto con el origen actual. Sin origen actual no marca nada.
    /// </summary>
    internal static void Stamp(object? reference)
    {
        if (reference is null || Current.Value is null)
        {
            return;
        }

        // Attach needs an instance whose origin is the current one. The temporary scope sets
        // Current to the same value and then restores it.
        using var assignment = new DocumentOriginScope(Current.Value);
        assignment.Attach(reference);
    }

    internal static DocumentOriginScope Capture(object? reference = null) =>
        new(reference is not null && References.TryGetValue(reference, out var origin) ? origin : new Origin());

    /// <summary>
    /// Hace visible el origen con el que se selló el objeto; si el objeto no
    /// tiene origen, conserva el actual.
    /// </summary>
    internal static DocumentOriginScope Use(object? reference)
    {
        if (reference is null || !References.TryGetValue(reference, out var origin))
        {
            // Wraps the current origin so that disposing still restores the same value.
            return new DocumentOriginScope(Current.Value);
        }

        return new DocumentOriginScope(origin);
    }

    internal static DocumentOriginScope Suppress() => new(null);

    /// <summary>
    /// Preferencias personales de planilla: no son documentos, así que se
    /// ejecutan sin origen, después de verificar que el origen actual siga
    /// siendo válido.
    /// </summary>
    internal static DocumentOriginScope ForGridPreferences()
    {
        Current.Value?.ThrowIfInvalid();
        return new DocumentOriginScope(null);
    }

    /// <summary>
    /// Métodos de layout de planilla, que se ejecutan sin origen.
    /// </summary>
    private static bool IsGridPreferenceMethod(string? method) =>
        method is "GetGridLayoutPayloadAsync" or "SaveGridLayoutPayloadAsync" or "DeleteGridLayoutAsync";

    internal void Attach(object reference)
    {
        if (_origin is null)
        {
            return;
        }

        // ConditionalWeakTable.Add lanza si la clave ya existe; un mismo objeto
        // puede volver a sellarse, así que el sello nuevo reemplaza al anterior.
        lock (References)
        {
            // Under the lock, Remove followed by Add is atomic with respect to other Attach calls.
            References.Remove(reference);
            References.Add(reference, _origin);
        }
    }

    /// <summary>
    /// Registra la base de datos usada por el origen actual y lanza
    /// <see cref="DocumentOriginChangedException"/> si el origen ya no es válido.
    /// Sin origen actual no verifica nada.
    /// </summary>
    internal static void Observe(IDatabaseHelper source) => Current.Value?.Observe(source);

    internal static void ThrowIfInvalid() => Current.Value?.ThrowIfInvalid();

    internal static bool PreferMirrorReads => Current.Value?.PreferMirrorReads == true;

    /// <summary>
    /// Marca el origen actual para que sus lecturas prefieran el espejo.
    /// No valida el origen por sí misma.
    /// </summary>
    internal static void RetainMirrorReads()
    {
        if (Current.Value is { } origin)
        {
            origin.PreferMirrorReads = true;
        }
    }

    /// <summary>
    /// true si ambos objetos pertenecen al mismo origen vigente. Se compara la
    /// instancia de la base de datos, no su ruta.
    /// </summary>
    internal static bool SameSource(object first, object second) =>
        References.TryGetValue(first, out var firstOrigin)
        && References.TryGetValue(second, out var secondOrigin)
        && firstOrigin.SameSource(secondOrigin);

    internal static bool IsCurrentContext(object reference) =>
        !References.TryGetValue(reference, out var origin) || origin.IsCurrentContext;

    /// <summary>
    /// Envuelve la base de datos en un proxy que ejecuta cada llamado dentro
    /// del origen actual. Sin origen actual devuelve la base sin envolver.
    /// </summary>
    internal static IDatabaseHelper Bind(IDatabaseHelper database)
    {
        if (Current.Value is not { } origin)
        {
            return database;
        }

        var proxy = DispatchProxy.Create<IDatabaseHelper, BoundDatabaseProxy>();
        ((BoundDatabaseProxy)(object)proxy).Initialize(database, origin);
        return proxy;
    }

    public void Dispose() => Current.Value = _previous;

    /// <summary>
    /// Proxy que ejecuta cada método de <see cref="IDatabaseHelper"/> dentro
    /// del origen capturado.
    /// </summary>
    public class BoundDatabaseProxy : DispatchProxy
    {
        private IDatabaseHelper? _database;
        private Origin? _origin;

        internal void Initialize(IDatabaseHelper database, Origin origin)
        {
            _database = database;
            _origin = origin;
        }

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            // Checked before every call, including layout methods, so an invalid origin blocks
            // everything.
            _origin.ThrowIfInvalid();
            var preferencesOnly = IsGridPreferenceMethod(targetMethod?.Name);
            // For layout methods the scope is cleared to null so nested calls do not take on the
            // document's origin.
            using var scope = new DocumentOriginScope(preferencesOnly ? null : _origin);

            // Only a concrete DatabaseHelper records the database identity. Any other
            // implementation runs inside the origin without being observed.
            if (!preferencesOnly && _database is DatabaseHelper)
            {
                // Ninguna operación de documento pasa sin validar el origen. Las
                // preferencias de planilla no se sellan con su identidad.
                Observe(_database!);
            }

            try
            {
                // El origen se cargó arriba: este contexto termina con el `using`.
                return targetMethod!.Invoke(_database, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Preserva el tipo y la traza de la excepción original.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                // Not reached, because Throw always throws. It is there to satisfy the compiler.
                throw;
            }
        }
    }
}

/// <summary>
/// Se lanza cuando el origen con el que se cargó un documento ya no es el
/// vigente: cambió la conexión o la sesión.
/// </summary>
internal sealed class DocumentOriginChangedException : InvalidOperationException
{
    internal DocumentOriginChangedException()
        : base("Cambió la conexión, la sesión o se renovó la copia local. Actualizá el listado y volvé a seleccionar el comprobante antes de continuar. No se realizó la operación sobre otro comprobante.")
    {
    }
}
