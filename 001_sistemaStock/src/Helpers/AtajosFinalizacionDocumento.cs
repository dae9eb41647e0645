/*
 * Turns keyboard state into a document-finishing action. HaySelectorAbierto reports whether the
 * focused combo box or date picker, or an enclosing AutocompleteControl, has its popup open.
 * CampoMultilineaEnFoco reports whether the focused TextBox accepts Return. Resolver maps Enter
 * plus modifiers to Ninguna, Guardar or GuardarEImprimir.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using sistemaStock.Ventanas.Controles;

namespace sistemaStock.Helpers
{
    public static class AtajosFinalizacionDocumento
    {
        public static bool HaySelectorAbierto()
        {
            if (Keyboard.FocusedElement is System.Windows.Controls.ComboBox combo && combo.IsDropDownOpen)
                return true;

            if (Keyboard.FocusedElement is DatePicker picker && picker.IsDropDownOpen)
                return true;

            if (Keyboard.FocusedElement is not System.Windows.DependencyObject element)
                return false;

            // Walks up the logical parents of the focused element, so focus on an inner part of an
            // autocomplete still finds the control's open popup.
            for (var actual = element; actual != null; actual = System.Windows.LogicalTreeHelper.GetParent(actual))
            {
                if (actual is AutocompleteControl autocomplete && autocomplete.PopupResults is { IsOpen: true })
                    return true;
            }

            return false;
        }

        /// <summary>
        /// This overload treats focus as never multiline, so Shift+Enter always gives
        /// GuardarEImprimir here.
        /// </summary>
        public static AccionFinalizacionDocumento Resolver(Key tecla, ModifierKeys modificadores)
            => Resolver(tecla, modificadores, campoMultilinea: false);

        /// <summary>
        /// Ctrl+Enter guarda el documento. Shift+Enter lo guarda e imprime, salvo que el foco
        /// esté en un campo multilínea. Alt, Windows o ambos modificadores juntos no hacen nada.
        /// </summary>
        public static AccionFinalizacionDocumento Resolver(Key tecla, ModifierKeys modificadores, bool campoMultilinea)
        {
            if (tecla != Key.Enter)
                return AccionFinalizacionDocumento.Ninguna;

            if ((modificadores & (ModifierKeys.Alt | ModifierKeys.Windows)) != ModifierKeys.None)
                return AccionFinalizacionDocumento.Ninguna;

            var control = (modificadores & ModifierKeys.Control) != ModifierKeys.None;
            var shift = (modificadores & ModifierKeys.Shift) != ModifierKeys.None;

            // True when Ctrl and Shift are both held or both absent. For example, both
            // Ctrl+Shift+Enter and plain Enter give Ninguna.
            if (control == shift)
                return AccionFinalizacionDocumento.Ninguna;

            if (shift && campoMultilinea)
                return AccionFinalizacionDocumento.Ninguna;

            if (shift)
                return AccionFinalizacionDocumento.GuardarEImprimir;

            return AccionFinalizacionDocumento.Guardar;
        }

        /// <summary>Indica si el foco está dentro de un TextBox multilínea (Descripción, Observaciones).</summary>
        public static bool CampoMultilineaEnFoco()
        {
            // Multiline is judged only by AcceptsReturn on the focused TextBox itself, not on its
            // parents.
            return Keyboard.FocusedElement is TextBox textBox && textBox.AcceptsReturn;
        }
    }
}
