/*
 * Declares two private enums nested in the partial DatabaseHelper class, plus two sealed exception
 * types that add nothing beyond a message constructor. Both exceptions derive from
 * InvalidOperationException, so a handler for that base type also catches them, while catching the
 * specific type lets a caller single out each case.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using MySqlConnector;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers
{
    public partial class DatabaseHelper : IDatabaseHelper
    {
        private enum AdministratorAccountAction : int
        {
            /// <summary>
            /// The values are set explicitly, so ChangePassword stays 0 and Delete stays 1 even if
            /// members are reordered.
            /// </summary>
            ChangePassword = 0,
            Delete = 1
        }

        private enum GananciaGrupoKind
        {
            Categoria,
            Producto,
            Vendedor,
            Sucursal
        }
    }

    public sealed class ReporteCajaDatosIncompletosException : InvalidOperationException
    {
        public ReporteCajaDatosIncompletosException(string message)
            : base(message)
        {
        }
    }

    public sealed class CajaSesionYaAbiertaException : InvalidOperationException
    {
        public CajaSesionYaAbiertaException(string message)
            : base(message)
        {
        }
    }
}
