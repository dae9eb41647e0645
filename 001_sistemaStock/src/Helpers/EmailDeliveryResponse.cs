using System;

using System.Text.Json;



namespace sistemaStock.Helpers;



public static class EmailDeliveryResponse

{

    /// <summary>

    /// Determina si una respuesta HTTP 200 del endpoint legacy

    /// de envío de correos confirma un envío real al Outbox

    /// </summary> <param name="body">Cuerpo crudo devuelto por el endpoint HTTP</param>

    /// <returns>`true` cuando la API confirma éxito real del envío; en caso contrario `false`</returns>

    public static bool IsAccepted(string body)

    {
        // Only malformed JSON is caught; a null body makes Parse throw an exception that is not a
        // JsonException, which reaches the caller.
        try

        {
            using JsonDocument document = JsonDocument.Parse(body);

            var root = document.RootElement;

            // The root must be an object whose "success" is literally true. The JSON string "true"
            // or the number 1 is not accepted. A "simulated" property blocks acceptance unless it
            // is literally false, so "simulated": null rejects.
            return root.ValueKind == JsonValueKind.Object

                && root.TryGetProperty("success", out var success)

                && success.ValueKind == JsonValueKind.True

                && (!root.TryGetProperty("simulated", out var simulated)

                    || simulated.ValueKind == JsonValueKind.False);
        }

        catch (JsonException)

        {

            return false;

        }

    }

}
