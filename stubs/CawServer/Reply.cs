// Stand-in for the CAW server: the reply formats the client parses (the binary sync/update body,
// 526 JSON errors) and the access-code encryption that Util.decryptCode reverses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace CawServer
{
    public static class Reply
    {
        /// <summary>
        /// 2-byte LE JSON length, the UTF-8 JSON, then per file: type byte, 4-byte LE length, bytes.
        /// </summary>
        public static IResult Body(JsonObject json, IEnumerable<SeedFile> files = null)
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            MemoryStream body = new MemoryStream();
            body.Write(BitConverter.GetBytes((ushort)jsonBytes.Length));
            body.Write(jsonBytes);
            foreach (SeedFile file in files ?? Enumerable.Empty<SeedFile>())
            {
                byte[] content = file.Bytes();
                body.WriteByte(file.Type);
                body.Write(BitConverter.GetBytes((uint)content.Length));
                body.Write(content);
            }
            return Results.Bytes(body.ToArray(), "application/octet-stream");
        }

        public static IResult Error(string code, string message)
        {
            return Results.Json(new { code, message }, statusCode: 526);
        }

        /// <summary>
        /// AES-256-CBC (PKCS7) with key SHA-256(token) and IV the first 16 bytes of SHA-256(session), as hex.
        /// </summary>
        public static string Encrypt(byte[] plain, string session, string token)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""));
                byte[] iv = SHA256.HashData(Encoding.UTF8.GetBytes(session ?? "")).Take(16).ToArray();
                return Convert.ToHexString(aes.EncryptCbc(plain, iv));
            }
        }

        /// <summary>
        /// Upper-case hex of HMAC-SHA256(key = token, message), the proof the communicator sends.
        /// </summary>
        public static string Proof(string token, string message)
        {
            return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""), Encoding.UTF8.GetBytes(message ?? "")));
        }

        public static string RandomHex(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
        }

        public static JsonObject ServerTime(DateTime utc)
        {
            return new JsonObject
            {
                ["Year"] = utc.Year, ["Month"] = utc.Month, ["Day"] = utc.Day,
                ["Hour"] = utc.Hour, ["Minute"] = utc.Minute, ["Second"] = utc.Second,
                ["DayOfWeek"] = (int)utc.DayOfWeek
            };
        }

        public static string Date(long unixSeconds)
        {
            return unixSeconds == 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("yyyy-MM-dd");
        }
    }
}
