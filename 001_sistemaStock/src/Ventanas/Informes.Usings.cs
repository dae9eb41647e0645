using System.ComponentModel;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using LiveCharts;
using LiveCharts.Wpf;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json.Linq;
using sistemaStock.Models;
using Newtonsoft.Json;
using System.Security.Cryptography;
using sistemaStock.Helpers;
using static sistemaStock.Ventanas.Ventas;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
    }
}
