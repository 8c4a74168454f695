// Stand-in for the app's web host and device-management service (see Program.cs):
//   GET {WebURL}/assets/img/barcodeHelp/{market}/         a directory listing naming the market's
//                                                           scan-help images (seed: help_images)
//   GET {WebURL}/assets/img/barcodeHelp/{market}/{file}   a blank placeholder PNG
//   PUT https://mdm-tenant.example/api/mdm/devices/serialnumber/{serial}/editdevice
//                                                           {"DeviceFriendlyName": ...} stored per serial
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FensaZo.Stubs.Server
{
    public static class WebHost
    {
        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/assets/img/barcodeHelp/{market}", (string market) =>
            {
                var files = HelpImages(store, market);
                if (files == null)
                    return Results.NotFound();
                var html = new StringBuilder();
                html.Append("<html><head><title>Index of /assets/img/barcodeHelp/").Append(WebUtility.HtmlEncode(market)).Append("/</title></head><body><ul>\n");
                foreach (var f in files)
                    html.Append("<li><a href=\"").Append(WebUtility.HtmlEncode(f)).Append("\">").Append(WebUtility.HtmlEncode(f)).Append("</a></li>\n");
                html.Append("</ul></body></html>\n");
                return Results.Text(html.ToString(), "text/html", Encoding.UTF8);
            });

            app.MapGet("/assets/img/barcodeHelp/{market}/{file}", (string market, string file) =>
            {
                var files = HelpImages(store, market);
                if (files == null || !files.Contains(file))
                    return Results.NotFound();
                return Results.Bytes(BlankPng(320, 200), "image/png");
            });

            app.MapPut("/mdm/devices/serialnumber/{serial}/editdevice", async (HttpContext c, string serial) =>
            {
                // Only the tenant header is checked, and only when the seed names a tenant code;
                // no Authorization header is required, whereas the real device-management API
                // refuses a request without credentials.
                var tenant = (string)store.Seed["mdm"]?["tenant_code"];
                if (tenant != null && c.Request.Headers["aw-tenant-code"].FirstOrDefault() != tenant)
                    return Program.Error(401, "Unknown tenant");
                var body = await Program.ReadObject(c);
                if (body == null || body["DeviceFriendlyName"] == null)
                    return Program.Error(400, "DeviceFriendlyName is required");
                lock (store.Sync)
                {
                    store.ManagedDevices[serial] = body;
                }
                return Results.Ok();
            });
        }

        static string[] HelpImages(Store store, string market)
        {
            var list = store.Seed["help_images"]?[market.ToLowerInvariant()] as JsonArray;
            return list?.Select(o => (string)o).ToArray();
        }

        /// <summary>A white RGB image of the given size, PNG-encoded.</summary>
        public static byte[] BlankPng(int width, int height)
        {
            var raw = new byte[height * (1 + width * 3)];
            for (int y = 0; y < height; y++)
            {
                int row = y * (1 + width * 3);
                raw[row] = 0; // filter: none
                for (int i = 1; i <= width * 3; i++) raw[row + i] = 0xFF;
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                    z.Write(raw, 0, raw.Length);
                compressed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var header = new byte[13];
                WriteInt(header, 0, width);
                WriteInt(header, 4, height);
                header[8] = 8;  // bit depth
                header[9] = 2;  // colour type: RGB
                Chunk(png, "IHDR", header);
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void WriteInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[4];
            WriteInt(head, 0, data.Length);
            s.Write(head, 0, 4);
            var typed = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            Buffer.BlockCopy(data, 0, typed, 4, data.Length);
            s.Write(typed, 0, typed.Length);
            WriteInt(head, 0, (int)Crc32(typed));
            s.Write(head, 0, 4);
        }

        static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
