using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using sistemaStock;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.VisualBasic;

namespace sistemaStock.Ventanas
{
    public partial class CustomBarcodeControl : System.Windows.Controls.UserControl
    {
    }
}
