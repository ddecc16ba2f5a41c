/*
 * Builds the fenralix connect link from a fixed schema version, the PC id, Base64Url secret,
 * escaped PC name, port and comma-joined address candidates. The pairing code itself never enters
 * the link; only a short hash of it does.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gallaren.Ets.Telemetry.Server.Helpers;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Schlüsselübergabe per QR-Kode.
    // Inhalt: Schema (v), PC-Kennung (pc), Geheimnis (s), Name (n),
    // Port (p), Adress-Kandidaten (i) sowie der Code-Hash (h).
    public static class ConnectPayload
    {
        public const int SchemaVersion = 2;

        public static string BuildUri(
            string pcId, byte[] secret, string pcName, int port,
            IReadOnlyList<string> candidates, string code)
        {
            // The hash is the first 12 of SHA-256's 32 bytes, which Base64Url-encodes to exactly
            // 16 characters with no padding.
            var codeHash = new byte[12];
            Buffer.BlockCopy(Crypto.Sha256(Encoding.UTF8.GetBytes(code)), 0, codeHash, 0, 12);

            return "fenralix://connect" +
                $"?v={SchemaVersion}" +
                "&pc=" + pcId +
                "&s=" + Crypto.Base64Url(secret) +
                "&n=" + Uri.EscapeDataString(pcName) +
                $"&p={port}" +
                "&i=" + string.Join(",", candidates) +
                "&h=" + Crypto.Base64Url(codeHash);
        }
    }
}
