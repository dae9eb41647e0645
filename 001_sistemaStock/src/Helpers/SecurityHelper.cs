/*
 * Static helpers for passwords and secrets: BCrypt hashing and checking, random recovery codes and
 * numeric one-time codes from the platform's cryptographic generator, and AES string encryption.
 * The methods share no state. EncryptString and DecryptString only round-trip when both get the
 * same key and IV strings, because both derive the bytes the same way.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Extensions.Configuration;

namespace sistemaStock.Helpers
{
    public static class SecurityHelper
    {
        // Hashea una contraseña usando Bcrypt de forma segura
        public static string HashPassword(string password)
        {
            // BCrypt puts a fresh random salt into each hash, so hashing the same password twice
            // gives different strings. Compare with VerifyPassword, not with string equality.
            return BCrypt.Net.BCrypt.HashPassword(password);
        }

        // Verifica si la contraseña ingresada coincide con el hash guardado
        public static bool VerifyPassword(string password, string storedHash)
        {
            try
            {
                return BCrypt.Net.BCrypt.Verify(password, storedHash);
            }
            catch (BCrypt.Net.SaltParseException)
            {
                // El hash almacenado tiene un formato incorrecto (usuario insertado a mano, por ej).
                return false;
            }
            catch (Exception)
            {
                // Any other failure from Verify is also reported as a mismatch, so this method
                // never throws.
                return false;
            }
        }

        /// <summary>
        /// Builds count codes of six symbols, each picked with GetInt32(36) from a 36-symbol
        /// alphabet and split into two groups of three, e.g. K7Q2ZD becomes K7Q-2ZD. A count of
        /// zero or less returns an empty list, and codes are not checked against each other for
        /// duplicates.
        /// </summary>
        public static List<string> GenerarCodigosRecuperacion(int count = 8)
        {
            var codigos = new List<string>();
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            
            for (int i = 0; i < count; i++)
            {
                var sb = new StringBuilder();
                for (int j = 0; j < 6; j++)
                {
                    sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
                }
                codigos.Add(sb.ToString().Substring(0, 3) + "-" + sb.ToString().Substring(3, 3));
            }
            return codigos;
        }

        public static string GenerarOtpNumerico(int digits = 6)
        {
            // A request for fewer than four digits is raised to four; larger values are used as
            // given.
            if (digits < 4)
                digits = 4;

            const string chars = "0123456789";
            byte[] bytes = new byte[digits];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            var sb = new StringBuilder(digits);
            // Each random byte picks one digit by its remainder mod 10, e.g. byte 237 gives 7. The
            // result stays a string so leading zeros survive.
            foreach (var b in bytes)
            {
                // Reducción simple del módulo; suficiente para OTP aleatorio de usuario.
                sb.Append(chars[b % chars.Length]);
            }
            return sb.ToString();
        }

        // Encriptación simétrica usando AES
        public static string EncryptString(string plainText, string keyString, string ivString)
        {
            // Key and IV strings are padded with spaces or cut to 32 and 16 characters, e.g. key
            // "clave" gets 27 trailing spaces. A non-ASCII character pushes the UTF-8 byte count
            // past that size, and Aes then throws.
            byte[] key = Encoding.UTF8.GetBytes(keyString.PadRight(32).Substring(0, 32));
            byte[] iv = Encoding.UTF8.GetBytes(ivString.PadRight(16).Substring(0, 16));

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                        // Disposing the writer above closed the CryptoStream, which wrote the
                        // final padded block; reading msEncrypt before that would lose it.
                        return Convert.ToBase64String(msEncrypt.ToArray());
                    }
                }
            }
        }

        // Desencriptación simétrica usando AES
        public static string DecryptString(string cipherText, string keyString, string ivString)
        {
            byte[] key = Encoding.UTF8.GetBytes(keyString.PadRight(32).Substring(0, 32));
            byte[] iv = Encoding.UTF8.GetBytes(ivString.PadRight(16).Substring(0, 16));
            // cipherText must be Base64 text as produced by EncryptString; anything else throws
            // FormatException here.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            return srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
