/*
 * Non-modal waiting window for a card-terminal payment that shows the amount, the status and the
 * terminal. A user close only hides it; a real close needs CerrarAlFinalizar. The cancel button
 * raises CancelarSolicitado, and it keeps raising it until the subscriber calls
 * MarcarCancelacionSolicitada, which locks the button.
 */
using System;
using System.Windows;
namespace sistemaStock.Ventanas;

public partial class PointEsperaWindow : Window
{
    private bool _permitirCierre;
    private bool _cancelacionSolicitada;

    public PointEsperaWindow()
    {
        InitializeComponent();
        Closing += OnClosing;
    }

    public event EventHandler CancelarSolicitado;

    public void Actualizar(string importe, string estado, string terminal)
    {
        TxtImporte.Text = importe;
        TxtEstado.Text = estado;
        // A blank terminal leaves the previous text in place.
        if (!string.IsNullOrWhiteSpace(terminal))
            TxtTerminal.Text = terminal;
    }

    public void MarcarCancelacionSolicitada()
    {
        if (_cancelacionSolicitada) return;
        _cancelacionSolicitada = true;
        BtnCancelar.IsEnabled = false;
        BtnCancelar.Content = "Cancelando...";
        TxtEstado.Text = "Cancelación solicitada. PRIRATO está confirmando con Mercado Pago si el cobro ya se realizó; esperá el resultado.";
    }

    public void CerrarAlFinalizar()
    {
        _permitirCierre = true;
        // Close can throw InvalidOperationException, for example when it is called while the
        // window is already closing; that exception is ignored.
        try { Close(); } catch (InvalidOperationException) { }
    }

    private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only CerrarAlFinalizar lets the close go through; any other close is cancelled and the
        // window is hidden.
        if (_permitirCierre) return;
        e.Cancel = true;
        Hide();
    }

    private void BtnOcultar_Click(object sender, RoutedEventArgs e) => Hide();

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        if (_cancelacionSolicitada) return;
        CancelarSolicitado?.Invoke(this, EventArgs.Empty);
    }
}
