namespace sistemaStock.Ventanas;

/// <summary>Cómo se instala el servidor de la red en esta PC.</summary>
public enum LanInstallKind
{
    Fresh,
    Reuse,
    SideBySide
}
