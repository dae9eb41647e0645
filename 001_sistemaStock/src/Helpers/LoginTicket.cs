/*
 * Parses login ticket XML into Token, Sign and Expiration, read from credentials/token,
 * credentials/sign and header/expirationTime under the root. The expiration is parsed with
 * invariant culture and adjusted to UTC.
 */
using System;
using System.Globalization;
using System.Xml.Linq;

namespace sistemaStock.Helpers;

public sealed class LoginTicket
{
    public string Token { get; init; } = "";
    public string Sign { get; init; } = "";
    public DateTime Expiration { get; init; }

    public static LoginTicket Parse(string ticketXml)
    {
        var doc = XDocument.Parse(ticketXml);
        return new LoginTicket
        {
            Token = doc.Root!.Element("credentials")!.Element("token")!.Value,
            Sign = doc.Root!.Element("credentials")!.Element("sign")!.Value,
            Expiration = DateTime.Parse(
                doc.Root!.Element("header")!.Element("expirationTime")!.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal)
        };
    }
}
