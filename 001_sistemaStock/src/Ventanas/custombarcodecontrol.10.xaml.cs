using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using sistemaStock;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using static sistemaStock.BarcodeGenerator;
using Microsoft.VisualBasic;
using sistemaStock.Ventanas.Suggests;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : System.Windows.Controls.UserControl
    {
    }
}
