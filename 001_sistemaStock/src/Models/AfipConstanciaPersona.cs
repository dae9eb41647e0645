/*
 * Records that hold a person's AFIP registration data (identity, fiscal address, tax registrations
 * and warnings), with computed properties built on top of that data. AfipConstanciaPersona takes
 * every value through its constructor and derives three things from it: whether the person is a
 * legal entity, a display name, and whether a tax is active. The display name is cleaned by
 * StringExtensionsAfip.TrimToNull. The tax check relies on AfipConstanciaImpuesto.EsActivo.
 * AfipConstanciaDomicilio joins its non-blank parts into one printable line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace sistemaStock.Models
{
    /// <summary>
    /// Consolida los datos más importantes publicados por AFIP para una CUIT/CUIL.
    /// </summary>
    public sealed record AfipConstanciaPersona
    {
        /// <summary>
        /// The constructor stores the arguments as given, with no checks. TieneImpuesto calls Any
        /// on both tax lists, so callers are expected to pass non-null lists, even if they are
        /// empty.
        /// </summary>
        public AfipConstanciaPersona(
            string? IdPersona,
            string? Documento,
            string? TipoClave,
            string? TipoPersona,
            string? EstadoClave,
            string? Nombre,
            string? Apellido,
            string? RazonSocial,
            AfipConstanciaDomicilio? DomicilioFiscal,
            string? CondicionIva,
            IReadOnlyList<AfipConstanciaImpuesto> ImpuestosRegimenGeneral,
            IReadOnlyList<AfipConstanciaImpuesto> ImpuestosMonotributo,
            IReadOnlyList<string> Advertencias)
        {
            this.IdPersona = IdPersona;
            this.Documento = Documento;
            this.TipoClave = TipoClave;
            this.TipoPersona = TipoPersona;
            this.EstadoClave = EstadoClave;
            this.Nombre = Nombre;
            this.Apellido = Apellido;
            this.RazonSocial = RazonSocial;
            this.DomicilioFiscal = DomicilioFiscal;
            this.CondicionIva = CondicionIva;
            this.ImpuestosRegimenGeneral = ImpuestosRegimenGeneral;
            this.ImpuestosMonotributo = ImpuestosMonotributo;
            this.Advertencias = Advertencias;
        }

        public string? IdPersona { get; init; }
        public string? Documento { get; init; }
        public string? TipoClave { get; init; }
        public string? TipoPersona { get; init; }
        public string? EstadoClave { get; init; }
        public string? Nombre { get; init; }
        public string? Apellido { get; init; }
        public string? RazonSocial { get; init; }
        public AfipConstanciaDomicilio? DomicilioFiscal { get; init; }
        public string? CondicionIva { get; init; }
        public IReadOnlyList<AfipConstanciaImpuesto> ImpuestosRegimenGeneral { get; init; }
        public IReadOnlyList<AfipConstanciaImpuesto> ImpuestosMonotributo { get; init; }
        public IReadOnlyList<string> Advertencias { get; init; }

        /// <summary>
        /// A null or differently spelled TipoPersona yields false, so only "JURIDICA" in any letter
        /// case counts as a legal entity.
        /// </summary>
        public bool EsPersonaJuridica => string.Equals(TipoPersona, "JURIDICA", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Blank parts are dropped before joining, and the result also goes through HTML decoding.
        /// For example, Nombre " Ana " and a null Apellido give "Ana". If both are blank, the join
        /// is empty and the property is null.
        /// </summary>
        public string? NombreCompleto => StringExtensionsAfip.TrimToNull(
            string.Join(" ", new[] { Nombre, Apellido }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim())));

        /// <summary>
        /// Indica si la persona está inscripta al impuesto señalado por su identificador AFIP.
        /// Se considera inscripta cuando alguno de sus regímenes aparece con estado activo.
        /// </summary>
        public bool TieneImpuesto(int impuestoId)
        {
            // A null IdImpuesto never equals the int argument, so such entries are never matched.
            // A matching entry must also have status "AC".
            bool coincide(AfipConstanciaImpuesto i) => i.IdImpuesto == impuestoId && i.EsActivo;
            // The general-regime list is searched first, and the monotributo list is searched only
            // when the first finds nothing.
            return ImpuestosRegimenGeneral.Any(coincide) || ImpuestosMonotributo.Any(coincide);
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so positional deconstruction lines up
        /// with construction.
        /// </summary>
        public void Deconstruct(
            out string? IdPersona,
            out string? Documento,
            out string? TipoClave,
            out string? TipoPersona,
            out string? EstadoClave,
            out string? Nombre,
            out string? Apellido,
            out string? RazonSocial,
            out AfipConstanciaDomicilio? DomicilioFiscal,
            out string? CondicionIva,
            out IReadOnlyList<AfipConstanciaImpuesto> ImpuestosRegimenGeneral,
            out IReadOnlyList<AfipConstanciaImpuesto> ImpuestosMonotributo,
            out IReadOnlyList<string> Advertencias)
        {
            IdPersona = this.IdPersona;
            Documento = this.Documento;
            TipoClave = this.TipoClave;
            TipoPersona = this.TipoPersona;
            EstadoClave = this.EstadoClave;
            Nombre = this.Nombre;
            Apellido = this.Apellido;
            RazonSocial = this.RazonSocial;
            DomicilioFiscal = this.DomicilioFiscal;
            CondicionIva = this.CondicionIva;
            ImpuestosRegimenGeneral = this.ImpuestosRegimenGeneral;
            ImpuestosMonotributo = this.ImpuestosMonotributo;
            Advertencias = this.Advertencias;
        }
    }

    public sealed record AfipConstanciaImpuesto(int? IdImpuesto, string? Descripcion, string? Estado, string? Motivo)
    {
        /// <summary>
        /// A null Estado compares unequal, so entries without a status count as inactive.
        /// </summary>
        public bool EsActivo => string.Equals(Estado, "AC", StringComparison.OrdinalIgnoreCase);
    }

    public sealed record AfipConstanciaDomicilio(
        string? Direccion,
        string? Localidad,
        string? Provincia,
        string? CodigoPostal,
        string? DatoAdicional)
    {
        /// <summary>
        /// Parts are joined in a fixed order: address, locality, province, "CP" plus postal code,
        /// then the extra detail. For example, Direccion "Calle 1" and CodigoPostal "1000" give
        /// "Calle 1, CP 1000". When every part is blank, the result is null rather than an empty
        /// string.
        /// </summary>
        public string? Formatear()
        {
            var partes = new List<string>();
            if (!string.IsNullOrWhiteSpace(Direccion)) partes.Add(Direccion!.Trim());
            if (!string.IsNullOrWhiteSpace(Localidad)) partes.Add(Localidad!.Trim());
            if (!string.IsNullOrWhiteSpace(Provincia)) partes.Add(Provincia!.Trim());
            if (!string.IsNullOrWhiteSpace(CodigoPostal)) partes.Add("CP " + CodigoPostal!.Trim());
            if (!string.IsNullOrWhiteSpace(DatoAdicional)) partes.Add(DatoAdicional!.Trim());
            return partes.Count == 0 ? null : string.Join(", ", partes);
        }
    }

    internal static class StringExtensionsAfip
    {
        /// <summary>
        /// Decodifica las entidades HTML del texto, lo recorta y lo normaliza a <c>null</c>
        /// cuando queda vacío.
        /// </summary>
        public static string? TrimToNull(this string? value)
        {
            // Checked twice because decoding can turn non-blank input into whitespace-only text,
            // for example "&nbsp;" decodes to a non-breaking space.
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Entities such as "&amp;" become "&" before trimming, so encoded text from the source
            // is returned in readable form.
            var decodificado = WebUtility.HtmlDecode(value!);
            if (string.IsNullOrWhiteSpace(decodificado)) return null;
            var recortado = decodificado.Trim();
            return recortado.Length == 0 ? null : recortado;
        }
    }
}
