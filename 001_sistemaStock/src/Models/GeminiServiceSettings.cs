using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models
{
    /// <summary>
    /// Configuración editable por el usuario del Gemini Inventory Service.
    /// Esta clase reemplaza cualquier lectura de configuración desde entorno/config file dentro del servicio.
    /// </summary>
    public class GeminiServiceSettings
    {
        /// <summary>
        /// API key de Gemini. Configurable en la UI. No se usa más la variable de entorno GEMINI_API_KEY
        /// ni appsettings como fuente.
        /// </summary>
        public string ApiKey { get; set; } = string.Empty;

        /// <summary>
        /// Stock máximo (inclusive) para considerar un producto como "con stock bajo".
        /// Ej.: con un umbral de 5, los productos con stock 0..5 cuentan como stock bajo.
        /// </summary>
        public int LowStockThreshold { get; set; } = 5;

        /// <summary>
        /// Margen de ganancia esperado por producto (0..1). Se usa cuando un precio no trae
        /// un mapping explícito de markup. Ej.: 0.30 = 30%.
        /// </summary>
        public decimal DefaultProfitMargin { get; set; } = 0.30m;

        /// <summary>
        /// Top-N por defecto cuando la consulta retorna rankings de productos.
        /// </summary>
        public int DefaultTopN { get; set; } = 5;

        /// <summary>
        /// Umbral de similaridad (0..100) que usa el FuzzyMatcher cuando este servicio lo invoca.
        /// </summary>
        public int FuzzyMatchThreshold { get; set; } = 60;

        /// <summary>
        /// Duración del cache semántico en minutos.
        /// </summary>
        public int CacheDurationMinutes { get; set; } = 5;

        /// <summary>
        /// Modelo principal de Gemini usado por defecto.
        /// </summary>
        public string GeminiModelName { get; set; } = "gemini-3.1-flash-lite";

        /// <summary>
        /// First chat fallback. It comes right after GeminiModelName in ChatModelChain, and the
        /// order of these properties is the order in which models are tried.
        /// </summary>
        public string FallbackGeminiModelName { get; set; } = "gemini-3.5-flash-lite";

        /// <summary>
        /// Second chat fallback. Normalization only resets it when it is blank or in
        /// LegacyChatSecondaryFallbackModels.
        /// </summary>
        public string SecondaryFallbackGeminiModelName { get; set; } = "gemini-3.5-flash";

        /// <summary>
        /// Third chat fallback. NormalizeConfiguredModelNames turns a stored "gemini-3.7-flash"
        /// here back into "gemini-3.6-flash", because that name is in
        /// LegacyChatTertiaryFallbackModels.
        /// </summary>
        public string TertiaryFallbackGeminiModelName { get; set; } = "gemini-3.6-flash";

        /// <summary>
        /// Fourth chat fallback. Its legacy list is empty, so any non-blank name the user types is
        /// kept.
        /// </summary>
        public string QuaternaryFallbackGeminiModelName { get; set; } = "gemini-3.7-flash";

        /// <summary>
        /// Last model of ChatModelChain. Its legacy list is empty as well.
        /// </summary>
        public string QuinaryFallbackGeminiModelName { get; set; } = "gemini-3.8-flash";

        /// <summary>
        /// Modelo rápido de Gemini.
        /// </summary>
        public string GeminiFastModelName { get; set; } = "gemini-3.1-flash-lite";

        /// <summary>
        /// Modelos por defecto para la lectura de facturas.
        /// </summary>
        private const string DefaultPrimaryModel = "gemini-3.1-flash-lite";
        /// <summary>
        /// These invoice constants are separate from the chat ones. NormalizeConfiguredModelNames
        /// only uses DefaultSecondaryFallbackModel from this group; the other invoice slots fall
        /// back to the chat constants.
        /// </summary>
        private const string DefaultFallbackModel = "gemini-3.5-flash-lite";
        /// <summary>
        /// Default for InvoiceSecondaryFallbackModelName. It is the only invoice slot whose default
        /// is a Gemma model.
        /// </summary>
        private const string DefaultSecondaryFallbackModel = "gemma-4-31b-it";
        private const string DefaultTertiaryFallbackModel = "gemini-3.6-flash";
        private const string DefaultQuaternaryFallbackModel = "gemini-3.5-flash";
        private const string DefaultQuinaryFallbackModel = "gemini-3.7-flash";
        private const string DefaultSenaryFallbackModel = "gemini-3.8-flash";

        /// <summary>
        /// Modelos por defecto para el chat.
        /// </summary>
        private const string DefaultChatModel = "gemini-3.1-flash-lite";
        /// <summary>
        /// The chat defaults produce six distinct names: 3.1-flash-lite, 3.5-flash-lite, 3.5-flash,
        /// 3.6-flash, 3.7-flash, 3.8-flash. DistinctModels therefore drops none of them.
        /// </summary>
        private const string DefaultChatFallbackModel = "gemini-3.5-flash-lite";
        private const string DefaultChatSecondaryFallbackModel = "gemini-3.5-flash";
        private const string DefaultChatTertiaryFallbackModel = "gemini-3.6-flash";
        private const string DefaultChatQuaternaryFallbackModel = "gemini-3.7-flash";
        private const string DefaultChatQuinaryFallbackModel = "gemini-3.8-flash";

        /// <summary>
        /// Plan publicado por Google AI Studio usado para calibrar los límites reales de cada modelo.
        /// Free es el default; Tier 1/2/3 requieren billing habilitado en AI Studio.
        /// </summary>
        public GeminiQuotaPlan GeminiQuotaPlan { get; set; } = GeminiQuotaPlan.Free;

        /// <summary>
        /// El preflight del chat ya resuelve follow-ups locales sin llamar a la API. Esta
        /// segunda llamada al modelo fue la que provocó 429 intermitentes en la ventana de chat.
        /// </summary>
        public bool ChatFollowUpsWithModel { get; set; } = false;

        /// <summary>
        /// Modo Pensamiento: cuando está activo, el desglose se genera en dos llamadas.
        /// El Paso 1 usa EnableInvoiceThinking para extraer ítems y el Paso 2 hace el razonamiento.
        /// </summary>
        public bool EnableReasoning { get; set; } = false;

        /// <summary>
        /// Modelo para el Paso 2 del modo Pensamiento. Se usa solo cuando EnableReasoning = true.
        /// </summary>
        public string? GeminiModelNameThinking { get; set; } = null;

        /// <summary>
        /// Habilita un razonamiento breve en la lectura de la factura. Es independiente del Modo Pensamiento del desglose.
        /// </summary>
        public bool EnableInvoiceThinking { get; set; } = false;

        /// <summary>
        /// Tokens máximos para pensar en la lectura de facturas. Null/&lt;=0 desactiva thinkingConfig.
        /// </summary>
        public int? InvoiceThinkingBudget { get; set; } = null;

        /// <summary>
        /// Devuelve los modelos efectivos para la extracción de facturas, sin duplicados ni valores vacíos.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> InvoiceModelChain()
        {
            // The order here is the order of the attempts. With the defaults the chain has seven
            // entries: 3.1-flash-lite, 3.5-flash-lite, gemma-4-31b-it, 3.6-flash, 3.5-flash,
            // 3.7-flash, 3.8-flash.
            return DistinctModels(
                InvoiceModelName,
                InvoiceFallbackModelName,
                InvoiceSecondaryFallbackModelName,
                InvoiceTertiaryFallbackModelName,
                InvoiceQuaternaryFallbackModelName,
                InvoiceQuinaryFallbackModelName,
                InvoiceSenaryFallbackModelName);
        }

        /// <summary>
        /// Devuelve la cadena efectiva de chat: principal + fallbacks válidos, sin duplicados ni vacíos.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<string> ChatModelChain()
        {
            // GeminiFastModelName is not part of this chain, so changing it doesn't change the
            // order of the chat fallbacks.
            return DistinctModels(
                GeminiModelName,
                FallbackGeminiModelName,
                SecondaryFallbackGeminiModelName,
                TertiaryFallbackGeminiModelName,
                QuaternaryFallbackGeminiModelName,
                QuinaryFallbackGeminiModelName);
        }

        /// <summary>
        /// Drops null and blank names, trims the rest, and keeps only the first occurrence of a
        /// name, ignoring case. For example ("a", " A ", null, "b") gives ["a", "b"]. The order of
        /// first appearance is kept, and so is the casing of the first occurrence.
        /// </summary>
        private static IReadOnlyList<string> DistinctModels(params string?[] names)
        {
            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Stored chat-primary names that NormalizeConfiguredModelNames replaces with
        /// DefaultChatModel. A name listed here can't survive a normalization pass, even if the
        /// user picks it again.
        /// </summary>
        private static readonly string[] LegacyChatPrimaryModels = {
            "gemma-4-31b-it", "gemini-2.5-flash", "gemini-2.5-flash-preview",
            "gemini-3.1-flash-lite", "gemini-3.1-flash-lite-preview",
            "gemini-3-flash", "gemini-3-flash-preview", "gemini-3.5-flash-preview"
        };

        /// <summary>
        /// "gemini-3.5-flash" is in this list. A user who sets that name as the first chat fallback
        /// gets "gemini-3.5-flash-lite" back after normalization.
        /// </summary>
        private static readonly string[] LegacyChatFallbackModels = {
            "gemini-3.1-flash-lite", "gemini-2.5-flash-lite", "gemini-2.5-flash-lite-preview",
            "gemini-3.1-flash-lite-preview", "gemini-3.5-flash", "gemini-3.5-flash-preview"
        };

        private static readonly string[] LegacyChatSecondaryFallbackModels = {
            "gemini-3.5-flash", "gemini-2.0-flash", "gemini-2.0-flash-preview",
            "gemini-2.5-flash", "gemini-2.5-flash-preview"
        };

        private static readonly string[] LegacyChatTertiaryFallbackModels = {
            "gemini-3.7-flash", "gemini-2.5-flash", "gemini-2.5-flash-preview",
            "gemini-2.5-flash-lite", "gemini-2.5-flash-lite-preview"
        };

        private static readonly string[] LegacyPrimaryModels = {
            "gemma-4-31b-it", "gemini-2.5-flash", "gemini-2.5-flash-preview",
            "gemini-3.1-flash-lite", "gemini-3.1-flash-lite-preview",
            "gemini-3-flash", "gemini-3-flash-preview", "gemini-3.5-flash-preview"
        };

        /// <summary>
        /// The invoice fallback list also holds "gemma-4-31b-it". That model stays reachable in the
        /// invoice chain only through the secondary slot.
        /// </summary>
        private static readonly string[] LegacyFallbackModels = {
            "gemma-4-31b-it", "gemini-3.1-flash-lite", "gemini-2.5-flash-lite", "gemini-2.5-flash-lite-preview",
            "gemini-3.1-flash-lite-preview", "gemini-3.5-flash", "gemini-3.5-flash-preview"
        };

        private static readonly string[] LegacySecondaryFallbackModels = {
            "gemini-3.5-flash", "gemini-2.0-flash", "gemini-2.0-flash-preview",
            "gemini-2.5-flash", "gemini-2.5-flash-preview"
        };

        private static readonly string[] LegacyTertiaryFallbackModels = {
            "gemini-3.7-flash", "gemini-2.5-flash", "gemini-2.5-flash-preview",
            "gemini-2.5-flash-lite", "gemini-2.5-flash-lite-preview"
        };

        /// <summary>
        /// Reemplaza por los valores por defecto los modelos vacíos o que quedaron configurados
        /// por versiones previas de AppSettings.
        /// </summary>
        public void NormalizeConfiguredModelNames()
        {
            // Each slot is normalized on its own, against its own default and legacy list. Two
            // slots can end up with the same name, and the chain builders then remove the
            // duplicate.
            GeminiModelName = NormalizeModelName(GeminiModelName, DefaultChatModel, LegacyChatPrimaryModels);
            FallbackGeminiModelName = NormalizeModelName(FallbackGeminiModelName, DefaultChatFallbackModel, LegacyChatFallbackModels);
            SecondaryFallbackGeminiModelName = NormalizeModelName(SecondaryFallbackGeminiModelName, DefaultChatSecondaryFallbackModel, LegacyChatSecondaryFallbackModels);
            TertiaryFallbackGeminiModelName = NormalizeModelName(TertiaryFallbackGeminiModelName, DefaultChatTertiaryFallbackModel, LegacyChatTertiaryFallbackModels);

            // The fast model shares the chat-primary default and legacy list, so it gets reset to
            // the same values as GeminiModelName.
            GeminiFastModelName = NormalizeModelName(GeminiFastModelName, DefaultChatModel, LegacyChatPrimaryModels);
            // The invoice slots take the chat constants as defaults. A blank InvoiceModelName
            // becomes "gemini-3.1-flash-lite".
            InvoiceModelName = NormalizeModelName(InvoiceModelName, DefaultChatModel, LegacyPrimaryModels);
            InvoiceFallbackModelName = NormalizeModelName(InvoiceFallbackModelName, DefaultChatFallbackModel, LegacyFallbackModels);
            InvoiceSecondaryFallbackModelName = NormalizeModelName(InvoiceSecondaryFallbackModelName, DefaultSecondaryFallbackModel, LegacySecondaryFallbackModels);
            InvoiceTertiaryFallbackModelName = NormalizeModelName(InvoiceTertiaryFallbackModelName, DefaultChatTertiaryFallbackModel, LegacyTertiaryFallbackModels);
            // Only "gemini-3.8-flash" counts as legacy here. That value, or a blank one, becomes
            // "gemini-3.5-flash".
            InvoiceQuaternaryFallbackModelName = NormalizeModelName(InvoiceQuaternaryFallbackModelName, DefaultChatSecondaryFallbackModel, new[] { "gemini-3.8-flash" });
            // With an empty legacy list, only a blank value is replaced. Any other text is kept
            // after trimming.
            InvoiceQuinaryFallbackModelName = NormalizeModelName(InvoiceQuinaryFallbackModelName, DefaultChatQuaternaryFallbackModel, Array.Empty<string>());
            InvoiceSenaryFallbackModelName = NormalizeModelName(InvoiceSenaryFallbackModelName, DefaultChatQuinaryFallbackModel, Array.Empty<string>());
            QuaternaryFallbackGeminiModelName = NormalizeModelName(QuaternaryFallbackGeminiModelName, DefaultChatQuaternaryFallbackModel, Array.Empty<string>());
            QuinaryFallbackGeminiModelName = NormalizeModelName(QuinaryFallbackGeminiModelName, DefaultChatQuinaryFallbackModel, Array.Empty<string>());
        }

        /// <summary>
        /// Returns the trimmed value as the user typed it, keeping its casing. The default is
        /// returned only for blank input or a case-insensitive match with a legacy name. For
        /// example, " Gemini-2.5-Flash " on the chat primary becomes "gemini-3.1-flash-lite".
        /// </summary>
        private static string NormalizeModelName(string? modelName, string defaultValue, params string[] legacyValues)
        {
            var normalized = modelName?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return defaultValue;

            foreach (var legacyValue in legacyValues)
            {
                if (string.Equals(normalized, legacyValue, StringComparison.OrdinalIgnoreCase))
                    return defaultValue;
            }

            return normalized;
        }

        /// <summary>
        /// Lógica de throttling del cliente: con Auto-calibración activada, las cuotas que mantenemos
        /// por modelo se actualizan solas contra lo que reporta la API de Gemini.
        /// </summary>
        public bool GeminiAutoCalibrateThrottling { get; set; } = true;

        /// <summary>
        /// Cota manual de solicitudes por minuto. Si Auto-calibración está activada, se reemplaza
        /// por el valor reportado por la API la primera vez que se usa el modelo.
        /// </summary>
        public int MaxRequestsPerMinute { get; set; } = 15;

        /// <summary>
        /// Cota manual de solicitudes por día. Si Auto-calibración está activada, se reemplaza
        /// por el valor reportado por la API la primera vez que se usa el modelo.
        /// </summary>
        public int MaxRequestsPerDay { get; set; } = 500;

        /// <summary>
        /// Cota manual de tokens por minuto. Si Auto-calibración está activada, se reemplaza
        /// por el valor reportado por la API la primera vez que se usa el modelo.
        /// </summary>
        public int MaxTokensPerMinute { get; set; } = 250_000;

        /// <summary>
        /// Prompt de sistema que el Gemini Inventory Service prependea a cada request.
        /// Define el personaje y las reglas generales del modelo.
        /// </summary>
        public string SystemPrompt { get; set; }
            = "Sos un asistente de inventario y ventas. Utiliza el historial de la conversación para entender preguntas de seguimiento y responde de manera natural y clara.";

        /// <summary>
        /// Cantidad de reintentos automáticos que la app hace por DEFECTO cuando un request
        /// a Gemini falla por cuota/429. 0 = modo App puro: cualquier error se muestra
        /// al usuario en el primer intento. Default 1: un único reintento y fallo final.
        ///
        /// Todos los tipos de error (cuota/429, fallo de red, timeout) usan la misma cantidad
        /// de reintentos. Los reintentos siguen la lista de modelos de fallback.
        /// </summary>
        public int ReintentosAppMode { get; set; } = 1;

        /// <summary>
        /// Reintentos (intentos adicionales sobre el primero) ante errores transitorios por
        /// modelo: sobrecarga (503), red y timeout. La app hace hasta 1 + TransientErrorMaxRetries
        /// intentos por modelo antes de probar el siguiente y, al final, del fallback local.
        /// 0 = un solo intento por modelo (comportamiento previo).
        /// </summary>
        public int TransientErrorMaxRetries { get; set; } = 2;

        /// <summary>
        /// Espera inicial (en segundos) antes del PRIMER reintento sobre el MISMO modelo ante
        /// un error transitorio. Fallos seguidos esperan esta cantidad al cuadrado; asi, con el
        /// default (1.5 s) los reintentos esperan 1.5 s, 2.25 s y 3.375 s.
        /// </summary>
        public double TransientErrorInitialDelaySeconds { get; set; } = 1.5;

        /// <summary>
        /// Tope en segundos que puede superar la espera efectiva del reintento transitorio.
        /// La espera crece (1.5 s → 2.25 s → 3.375 s ...) y se acota a este límite.
        /// </summary>
        public double TransientErrorMaxDelaySeconds { get; set; } = 6.0;

        /// <summary>
        /// Determina el techo total de tiempo de espera del desglose de facturas / chat hacia Gemini,
        /// sumando espera efectiva de modelos y fallos de red o timeout.
        ///
        /// <para>Valor por defecto: 60 s. Se separa del cliente HTTP para poder ajustar la espera
        /// del usuario sin afectar la estabilidad de la conexión local.</para>
        /// </summary>
        public int AiPerCallTimeoutSeconds { get; set; } = 60;

        /// <summary>
        /// Tiempo límite para obtener la respuesta del chat antes de pasar al siguiente
        /// camino de actuación. Valor por defecto en segundos.
        /// </summary>
        public int ChatPerCallTimeoutSeconds { get; set; } = 20;

        /// <summary>
        /// Devuelve una copia del objeto. Útil para que la UI trate la config como
        /// un snapshot inmutable hasta que el usuario confirme cambios.
        /// </summary>
        public GeminiServiceSettings Clone()
        {
            // MemberwiseClone copies references. The strings and value types can be shared because
            // they can't be changed in place, but the array can.
            var copy = (GeminiServiceSettings)MemberwiseClone();
            // A new array is made, so editing the copy's table list doesn't touch the original. A
            // null list stays null.
            copy.AiSqlAllowedTables = AiSqlAllowedTables?.ToArray();
            return copy;
        }
        /// <summary>
        /// Acepta un cumplimiento de soporte si solo falta el concepto específico que el usuario
        /// pidió responder conceptualmente y la respuesta ya desarrolla el caso pedido.
        /// </summary>
        public bool SupportAnswerDirect { get; set; } = true;

        /// <summary>
        /// Límite de longitud en caracteres de la respuesta para considerarse "directa".
        /// Por encima de este tamaño se exige cumplimiento completo del prompt.
        /// </summary>
        public int SupportAnswerDirectMaxCharacters { get; set; } = 700;

        /// <summary>
        /// Tolerancia en centavos para validar una factura. Por defecto 0.02.
        /// Como la factura completa se procesa sin dividir, este umbral aplica a la factura
        /// entera, por lo que en una factura grande las diferencias de redondeo de cada ítem
        /// pueden disparar un falso error de validación. Si el error aparece muy seguido,
        /// subilo a 0.05.
        /// </summary>
        public double? ToleranceCentavos { get; set; } = 0.02;

        /// <summary>
        /// Cuántos slices (tajadas) de imagen se procesan a la vez en una llamada.
        /// </summary>
        public int SlicesPerCall { get; set; } = 4;

        /// <summary>
        /// Envía a los modelos en paralelo en la primera pasada, en lugar de esperar al
        /// fallback escalonado.
        /// </summary>
        public bool SingleShotStrongFirstPass { get; set; } = true;

        /// <summary>
        /// Modelo principal para lectura de facturas.
        /// </summary>
        public string InvoiceModelName { get; set; } = DefaultChatModel;

        /// <summary>
        /// Invoice fallbacks run in declaration order, from Fallback to Senary. Their defaults
        /// match what NormalizeConfiguredModelNames assigns to a blank slot.
        /// </summary>
        public string InvoiceFallbackModelName { get; set; } = DefaultChatFallbackModel;

        public string InvoiceSecondaryFallbackModelName { get; set; } = DefaultSecondaryFallbackModel;

        public string InvoiceTertiaryFallbackModelName { get; set; } = DefaultChatTertiaryFallbackModel;

        /// <summary>
        /// This default, "gemini-3.5-flash", comes from the chat secondary constant. It is also the
        /// value that replaces a stored "gemini-3.8-flash".
        /// </summary>
        public string InvoiceQuaternaryFallbackModelName { get; set; } = DefaultChatSecondaryFallbackModel;

        public string InvoiceQuinaryFallbackModelName { get; set; } = DefaultChatQuaternaryFallbackModel;

        /// <summary>
        /// Last invoice fallback. A blank value is reset to "gemini-3.8-flash"; any other name is
        /// kept.
        /// </summary>
        public string InvoiceSenaryFallbackModelName { get; set; } = DefaultChatQuinaryFallbackModel;

        /// <summary>
        /// Calidad de resolución óptica para la imagen/PDF de la factura.
        /// Valores típicos: "low", "medium", "high", "ultra_high".
        /// </summary>
        public string InvoiceMediaResolution { get; set; } = "high";

        /// <summary>
        /// Umbral de confianza (score) para salir del escalonado de modelos.
        /// </summary>
        public double InvoiceEarlyExitScore { get; set; } = 0.75;

        /// <summary>
        /// Mínimo de items para aceptar SumCheckMatch como flag de exit.
        /// </summary>
        public int InvoiceMinItemsEarlyExit { get; set; } = 2;

        /// <summary>
        /// Maximum rows the AI SQL executor returns to the model. Larger result sets are
        /// truncated server-side and the truncation flag is surfaced in the response.
        /// </summary>
        public int AiSqlMaxRows { get; set; } = 10_000;

        /// <summary>
        /// SQLite command timeout in seconds for AI-SQL execution. This is a defense-in-depth
        /// guard: even if the SQL passes validation, a runaway query cannot block the UI
        /// thread indefinitely.
        /// </summary>
        public int AiSqlTimeoutSeconds { get; set; } = 15;

        /// <summary>
        /// Whitelist of tables the AI-SQL path may query. Must be lowercase. Anything not
        /// in this list is rejected at validation time, regardless of how the SQL is shaped.
        /// </summary>
        public string[]? AiSqlAllowedTables { get; set; } = null;
    }
}
