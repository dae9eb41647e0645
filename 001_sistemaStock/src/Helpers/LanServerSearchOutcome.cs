namespace sistemaStock.Helpers;

/// <summary>Qué hacer tras buscar servidores en la red.</summary>
public enum LanServerSearchOutcome
{
    NoneFound,
    SingleFound,
    ChooseFromList
}
