/*
 * Maps string keys to string lists, with keys matched ordinally and case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    public class AccessControlSettings : Dictionary<string, List<string>>
    {
        public AccessControlSettings() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}
