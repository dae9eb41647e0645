/*
 * Resource dictionary whose constructor loads its companion XAML markup through
 * InitializeComponent.
 */
using System.Windows;

namespace sistemaStock.Modos
{
    public partial class ModoClaro: ResourceDictionary
    {
        public ModoClaro()
        {
            InitializeComponent();
        }
    }
}
