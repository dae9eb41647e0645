namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Estado de una carga de datos en el formulario de producto: con <c>soloVacios</c> solo se
    /// completan los campos que están vacíos.
    /// </summary>
    internal struct CargaArchivoContext
    {
        public bool soloVacios;
    }
}
