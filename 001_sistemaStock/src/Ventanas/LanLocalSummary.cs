/*
 * Holds user, product, sale and client counts plus a MySQL flag; business data means products,
 * sales and clients sum above zero.
 */
using System.Text.Json;
using MaterialDesignThemes.Wpf;
using Microsoft.Data.Sqlite;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    internal sealed record LanLocalSummary(bool Known, int Users, int Products, int Sales, int Clients, bool IsMySql)
    {
        public bool HasBusinessData => Products + Sales + Clients > 0;
    }
}
