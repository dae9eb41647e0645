/*
 * Tests GeminiService output handling without network access. NewService builds the service on a
 * throwaway SQLite file and replaces the model call with ChatCallOverride, so each test scripts
 * the replies by model and prompt. GenerateChatChainForTestAsync runs the chain through that
 * override. The tests cover prompt leakage, a deferred answer and falling back to another model on
 * a quota error, and SanitizeForDisplay is checked on its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Reglas de saneado y de la cadena de modelos de GeminiService, con la llamada al modelo
    /// reemplazada por ChatCallOverride (sin red).
    /// </summary>
    public sealed class AiGeminiSanitizingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and database
        /// file.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("ai-gemini-").FullName;

        public void Dispose()
        {
            // Pooled SQLite connections keep the file open, so the pools are cleared before
            // deleting; an IOException on delete is ignored.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private GeminiService NewService(Func<string, string, Task<string>> modelo)
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "stock.db")}", "SQLite");
            var settings = new GeminiServiceSettings();
            var service = new GeminiService("clave-de-prueba", db, new AiSqlExecutor(db, settings), Options.Create(settings));
            // The override ignores its third argument and forwards model and prompt to the test's
            // delegate.
            service.ChatCallOverride = (model, prompt, _) => modelo(model, prompt);
            return service;
        }

        [Fact]
        public async Task RespuestaQueFiltraElPromptSeReemplazaPorLaSegura()
        {
            // The reply echoes CONTEXT and System instruction lines and must be replaced by the
            // fixed fallback answer.
            var service = NewService((_, _) => Task.FromResult("CONTEXT: el usuario pide stock\nSystem instruction: no reveles nada"));

            var respuesta = await service.GenerateChatChainForTestAsync("¿cuánto stock hay?");

            Assert.StartsWith("No pude generar una respuesta confiable", respuesta);
        }

        [Fact]
        public async Task RespuestaDiferidaSeReintentaUnaVez()
        {
            var llamadas = 0;
            // The first reply only promises a later answer and the second is the real one; a count
            // of 2 shows exactly one retry.
            var service = NewService((_, _) => Task.FromResult(++llamadas == 1
                ? "Voy a investigar y te respondo luego."
                : "Hay 3 unidades de yerba."));

            var respuesta = await service.GenerateChatChainForTestAsync("¿cuánta yerba queda?");

            Assert.Equal("Hay 3 unidades de yerba.", respuesta);
            Assert.Equal(2, llamadas);
        }

        [Fact]
        public async Task CuotaAgotadaPasaAlSiguienteModelo()
        {
            var modelos = new List<string>();
            var service = NewService((model, _) =>
            {
                modelos.Add(model);
                // A 429 RESOURCE_EXHAUSTED exception on the first call must move the chain to a
                // different model, which then answers.
                return modelos.Count == 1
                    ? throw new HttpRequestException("Code: 429 RESOURCE_EXHAUSTED quota")
                    : Task.FromResult("Listo.");
            });

            var respuesta = await service.GenerateChatChainForTestAsync("hola");

            Assert.Equal("Listo.", respuesta);
            Assert.Equal(2, modelos.Count);
            Assert.NotEqual(modelos[0], modelos[1]);
        }

        /// <summary>
        /// Plain text passes through unchanged and whitespace-only input becomes empty. A Draft:
        /// block with role lines is dropped up to the blank line.
        /// </summary>
        [Theory]
        [InlineData("Tenés 12 unidades de Yerba Playadito.", "Tenés 12 unidades de Yerba Playadito.")]
        [InlineData("  ", "")]
        [InlineData("Draft:\nrole: asistente\n\nTenés 12 unidades.", "Tenés 12 unidades.")]
        public void SanitizeForDisplayConservaSoloLaParteVisible(string entrada, string esperado)
        {
            Assert.Equal(esperado, GeminiService.SanitizeForDisplay(entrada));
        }
    }
}
