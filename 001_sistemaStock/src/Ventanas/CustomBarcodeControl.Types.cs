/*
 * Declares the nested helper types of the barcode control: two view models that raise
 * PropertyChanged for WPF bindings, immutable holders that pair data with controls, and value
 * types describing a fit job. BarcodeSizeVM stores width and height exactly as typed, as text.
 * FitKey and the two records compare by value. FitJob fixes its template, size and dpi at
 * construction, and its Next counter is the one member that can change.
 */
using sistemaStock.Helpers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using Microsoft.WindowsAPICodePack.Dialogs;
using sistemaStock.Models;
using sistemaStock.Services;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using TransformGroup = System.Windows.Media.TransformGroup;
using Page = System.Windows.Controls.Page;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using TranslateTransform = System.Windows.Media.TranslateTransform;
using Rect = System.Windows.Rect;
using Path = System.IO.Path;
using Size = System.Windows.Size;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para CustomBarcodeControl.xaml
    /// </summary>
    public partial class CustomBarcodeControl : System.Windows.Controls.UserControl
    {
        #region Diseño de etiqueta

        /// <summary>Una fila de la UI de campos: el kind + la visibilidad (checkbox).</summary>
        public sealed partial class BlockRowVM : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Computed on every read by asking BarcodeLabelLayouts whether this row's Kind
            /// supports uppercase. No field backs it.
            /// </summary>
            public bool ShowsUppercase => BarcodeLabelLayouts.SupportsUppercase(Kind);

            /// <summary>Negrita sólo tiene efecto con el driver de Windows en A4;
            /// en los demás casos se deshabilita con tooltip.</summary>
            public bool WeightEditable
            {
                get => _weightEditable;
                set
                {
                    // Returning on an equal value keeps a two-way binding from raising
                    // notifications that only repeat the current state.
                    if (_weightEditable == value) return;
                    _weightEditable = value;
                    OnProp("WeightEditable");
                    // BoldToolTip has no setter and is derived from _weightEditable, so it is
                    // announced here too. Without this, a bound tooltip would keep showing the old
                    // text.
                    OnProp("BoldToolTip");
                }
            }

            public string BoldToolTip => _weightEditable
                ? "Negrita"
                : "La negrita sólo vale con el driver de Windows y en hoja A4.";

            public event System.EventHandler? Changed;

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            /// <summary>
            /// CallerMemberName fills p only when no argument is given. The calls in this file
            /// always pass the property name explicitly.
            /// </summary>
            private void OnProp([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));

        }

        /// <summary>Tamaño libre de etiqueta: ancho y alto tal como se tipean.</summary>
        public sealed class BarcodeSizeVM : System.ComponentModel.INotifyPropertyChanged
        {
            private string _widthText = string.Empty;
            private string _heightText = string.Empty;

            public string WidthText
            {
                get => _widthText;
                set
                {
                    // Null becomes the empty string, so the field is never null and the equality
                    // check below compares real text.
                    if (value == null) value = string.Empty;
                    if (_widthText == value) return;
                    _widthText = value;
                    OnProp("WidthText");
                }
            }

            public string HeightText
            {
                get => _heightText;
                set
                {
                    // Follows the same rule as WidthText: null is stored as the empty string.
                    if (value == null) value = string.Empty;
                    if (_heightText == value) return;
                    _heightText = value;
                    OnProp("HeightText");
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            private void OnProp([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
        }
        #endregion

        /// <summary>
        /// As a readonly record struct, two results with the same count and the same list reference
        /// compare equal. The list itself is compared by reference, not by its contents.
        /// </summary>
        internal readonly record struct LabelSelectionResult(int Checked, IReadOnlyList<int> UnknownIds);

        /// <summary>
        /// When RequiredLoad is omitted it takes -1.
        /// </summary>
        private sealed record PendingLabelSelection(IReadOnlyCollection<int> ProductIds, string Origen, int RequiredLoad = -1);

        /// <summary>
        /// Links a DataGrid column to its id, display name and default settings. Every property is
        /// get-only, so an option cannot change after construction.
        /// </summary>
        private sealed class CodigosColumnOption
        {
            public CodigosColumnOption(string id, string displayName, System.Windows.Controls.DataGridColumn column, bool defaultVisible, bool requiresVariants)
            {
                Id = id;
                DisplayName = displayName;
                Column = column;
                DefaultVisible = defaultVisible;
                RequiresVariants = requiresVariants;
            }

            public string Id { get; }
            public string DisplayName { get; }
            public System.Windows.Controls.DataGridColumn Column { get; }
            public bool DefaultVisible { get; }
            public bool RequiresVariants { get; }
        }

        /// <summary>
        /// Bundles a design with the radio button, preview Viewbox and check icon that show it, so
        /// all four can be found from one object.
        /// </summary>
        private sealed class DesignCard
        {
            public DesignCard(BarcodeLabelDesign design, System.Windows.Controls.RadioButton button, System.Windows.Controls.Viewbox preview, PackIcon check)
            {
                Design = design;
                Button = button;
                Preview = preview;
                Check = check;
            }

            public BarcodeLabelDesign Design { get; }
            public System.Windows.Controls.RadioButton Button { get; }
            public System.Windows.Controls.Viewbox Preview { get; }
            public PackIcon Check { get; }
        }

        /// <summary>
        /// Record struct equality compares all ten fields, so two items that differ only in Color
        /// give different keys. Decimal equality ignores scale: a Price of 1.0m and one of 1.00m
        /// count as equal.
        /// </summary>
        private readonly record struct FitKey(string Code, string Articulo, decimal Price, bool PorPeso, decimal Iva, string Dato, string UnidadMedida, string Talle, string Color, string Marca);

        private sealed class FitJob
        {
            /// <summary>
            /// The pending list is stored by reference and not copied. Changes made through Pending
            /// are therefore visible to whoever built the job.
            /// </summary>
            public FitJob(BarcodeLabelTemplate template, double widthMm, double heightMm, int dpi, List<(FitKey, BarcodeItemVM)> pending, bool budgeted)
            {
                Template = template;
                WidthMm = widthMm;
                HeightMm = heightMm;
                Dpi = dpi;
                Pending = pending;
                Budgeted = budgeted;
            }

            public BarcodeLabelTemplate Template { get; }
            public double WidthMm { get; }
            public double HeightMm { get; }
            public int Dpi { get; }
            public List<(FitKey, BarcodeItemVM)> Pending { get; }
            public bool Budgeted { get; }
            /// <summary>
            /// Defaults to 0 and is the one member that can change after construction.
            /// </summary>
            public int Next { get; set; }
        }
    }
}
