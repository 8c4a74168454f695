// Stand-in for the app's back end (see Program.cs): its locker banks and their lockers, with real
// state. The seed's "lockers" rows belong to the banks (locker_bank_id); a locker is free when it
// is enabled, not occupied and not held by a live reservation. With a live authToken cookie:
//   GET    /locker_bank[?filter=]                     banks whose counts are made from their lockers
//   GET    /locker_bank/locker_detail?locker_number=N&locker_bank=B
//          one locker {accessible, enabled, refrigerated, reserved, occupied}; 404 when unknown
//   GET    /locker_bank/locker_detail?locker_bank=B[&recipient_id=C]   the bank's free lockers (array)
//   GET    /locker_reservation?tracking_number=&locker_bank_ids=1,2&size=n&accessibility_required=
//          &address_book_id=&refrigerated=&locker_type=    holds the first free locker that fits
//          until freed or expired; the `session` cookie names the hold; 404 when none fits
//   POST   /locker_reservation    (session cookie) holds it longer → 200; 404 when unknown or expired
//   DELETE /locker_reservation    (session cookie) frees it → 204; 404 when unknown or expired
// An asset saved with a live session cookie, or a rear load naming a locker, fills that locker.
// B is a bank's locker_bank_number or its id. Sizes are numbered XXS=0 .. XXL=6 ("size"), and
// counted by name ({"S": 4}); the available counts are keyed by locker type first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Builder;

namespace FensaZo.Stubs.Server
{
    public class Reservation
    {
        public JsonObject Locker;
        public string TrackingNumber;
        public int UserId;
        public DateTime ReservedAt;
        public DateTime ExpiresAt;
    }

    public static class Lockers
    {
        public const string SessionCookie = "session";
        static readonly string[] SizeNames = { "XXS", "XS", "S", "M", "L", "XL", "XXL" };

        public static void Map(RouteGroupBuilder api, Store store)
        {
            api.MapGet("locker_bank/locker_detail", (HttpContext c) =>
            {
                lock (store.Sync)
                {
                    var bank = FindBank(store, Program.Query(c, "locker_bank"));
                    if (bank == null)
                        return Program.Error(404, "locker bank not found");
                    var number = Program.QueryInt(c, "locker_number");
                    if (number == null)
                        return Program.Json(new JsonArray(BankLockers(store, bank).Where(l => IsFree(store, l)).Select(l => (JsonNode)Out(store, bank, l)).ToArray()));
                    var locker = BankLockers(store, bank).FirstOrDefault(l => (int?)l["locker_number"] == number);
                    if (locker == null)
                        return Program.Error(404, "locker not found");
                    return Program.Json(new JsonObject
                    {
                        ["accessible"] = Flag(locker, "is_accessible"),
                        ["enabled"] = Flag(locker, "is_enabled"),
                        ["refrigerated"] = Flag(locker, "is_refrigerated"),
                        ["reserved"] = HoldOf(store, locker) != null,
                        ["occupied"] = Flag(locker, "is_occupied"),
                    });
                }
            });

            api.MapGet("locker_reservation", (HttpContext c) =>
            {
                var bankIds = (Program.Query(c, "locker_bank_ids") ?? string.Empty).Split(',').Select(s => int.TryParse(s.Trim(), out var id) ? id : (int?)null).Where(id => id != null).ToList();
                var size = Program.QueryInt(c, "size");
                var type = Program.Query(c, "locker_type");
                var accessible = IsTrue(Program.Query(c, "accessibility_required"));
                var refrigerated = Program.Query(c, "refrigerated");
                lock (store.Sync)
                {
                    JsonObject locker = null;
                    foreach (var id in bankIds)
                    {
                        var bank = store.Find("locker_bank", id.Value);
                        if (bank == null) continue;
                        locker = BankLockers(store, bank).Where(l => IsFree(store, l)
                                && (size == null || (int?)l["size"] == size)
                                && (string.IsNullOrEmpty(type) || string.Equals((string)l["locker_type"], type, StringComparison.OrdinalIgnoreCase))
                                && (refrigerated == null || Flag(l, "is_refrigerated") == IsTrue(refrigerated))
                                && (!accessible || Flag(l, "is_accessible")))
                            .OrderBy(l => (int?)l["locker_number"] ?? 0).FirstOrDefault();
                        if (locker != null) break;
                    }
                    if (locker == null)
                        return Program.Error(404, "No locker of that size is free");
                    var now = DateTime.UtcNow;
                    var token = Store.NewToken();
                    store.Reservations[token] = new Reservation
                    {
                        Locker = locker,
                        TrackingNumber = Program.Query(c, "tracking_number"),
                        UserId = ((Session)c.Items[typeof(Session)]).UserId,
                        ReservedAt = now,
                        ExpiresAt = now + store.ReservationLifetime,
                    };
                    c.Response.Cookies.Append(SessionCookie, token, new CookieOptions { Path = "/", HttpOnly = true });
                    var lockerBank = store.Find("locker_bank", (int)locker["locker_bank_id"]);
                    var counts = Counts(store, lockerBank);
                    return Program.Json(new JsonObject
                    {
                        ["available_locker_counts"] = new JsonObject
                        {
                            ["accessible_locker_counts"] = counts["accessible_locker_counts"].DeepClone(),
                            ["available_locker_counts"] = counts["available_locker_counts"].DeepClone(),
                            ["locker_counts"] = counts["locker_counts"].DeepClone(),
                            ["available_locker_level"] = lockerBank["available_locker_level"]?.DeepClone(),
                        },
                        ["locker_reservation"] = Out(store, lockerBank, locker),
                    });
                }
            });

            api.MapPost("locker_reservation", (HttpContext c) =>
            {
                lock (store.Sync)
                {
                    var token = c.Request.Cookies[SessionCookie];
                    var hold = Live(store, token);
                    if (hold == null)
                        return Program.Error(404, "No such reservation");
                    hold.ExpiresAt = DateTime.UtcNow + store.ReservationLifetime;
                    c.Response.Cookies.Append(SessionCookie, token, new CookieOptions { Path = "/", HttpOnly = true });
                    return Program.Json(Out(store, store.Find("locker_bank", (int)hold.Locker["locker_bank_id"]), hold.Locker));
                }
            });

            api.MapDelete("locker_reservation", (HttpContext c) =>
            {
                lock (store.Sync)
                {
                    var token = c.Request.Cookies[SessionCookie];
                    if (Live(store, token) == null)
                        return Program.Error(404, "No such reservation");
                    store.Reservations.Remove(token);
                    return Results.NoContent();
                }
            });
        }

        /// <summary>
        /// A saved asset goes into the locker its live reservation (session cookie) holds, else,
        /// for a rear load, into the locker it names (locker_bank_id + locker_number or
        /// rear_locker_number). The locker becomes occupied and the reservation ends.
        /// </summary>
        public static void Fill(Store store, HttpContext c, JsonObject asset, bool rearLoad)
        {
            var token = c.Request.Cookies[SessionCookie];
            var hold = Live(store, token);
            // a reservation made for another tracking number stays for that package
            if (hold != null && !string.IsNullOrEmpty(hold.TrackingNumber) && !string.Equals(hold.TrackingNumber, Filter.Text(asset["tracking_number"]), StringComparison.OrdinalIgnoreCase))
                hold = null;
            JsonObject locker = hold?.Locker;
            if (locker == null && rearLoad && asset["locker_bank_id"] != null)
            {
                var bank = store.Find("locker_bank", (int)asset["locker_bank_id"]);
                var number = asset["locker_number"] != null ? Filter.Text(asset["locker_number"]) : Filter.Text(asset["rear_locker_number"]);
                locker = bank == null ? null : BankLockers(store, bank).FirstOrDefault(l => Filter.Text(l["locker_number"]) == number);
            }
            if (locker == null)
                return;
            if (hold != null)
                store.Reservations.Remove(token);
            else if (Flag(locker, "is_occupied") || HoldOf(store, locker) != null)
                return;
            locker["is_occupied"] = true;
            locker["asset_id"] = Store.Id(asset);
            locker["occupiedDate"] = Store.Iso(DateTime.UtcNow);
            asset["locker_bank_id"] = locker["locker_bank_id"]?.DeepClone();
            asset["locker_number"] = locker["locker_number"]?.DeepClone();
        }

        /// <summary>A bank's counts made from its lockers, as the app reads them; null when it has none.</summary>
        public static JsonObject Counts(Store store, JsonObject bank)
        {
            var lockers = BankLockers(store, bank).ToList();
            if (lockers.Count == 0)
                return null;
            var sizes = lockers.Select(l => (int?)l["size"] ?? 0).Distinct().OrderBy(s => s).ToList();
            Func<IEnumerable<JsonObject>, JsonObject> bySize = rows =>
            {
                var o = new JsonObject();
                foreach (var s in sizes)
                    o[Name(s)] = rows.Count(l => ((int?)l["size"] ?? 0) == s);
                return o;
            };
            Func<IEnumerable<JsonObject>, JsonObject> byType = rows =>
            {
                var o = new JsonObject();
                foreach (var t in lockers.Select(l => (string)l["locker_type"] ?? "std").Distinct())
                    o[t] = bySize(rows.Where(l => ((string)l["locker_type"] ?? "std") == t));
                return o;
            };
            var free = lockers.Where(l => IsFree(store, l)).ToList();
            return new JsonObject
            {
                ["available_locker_counts"] = byType(free),
                ["accessible_locker_counts"] = byType(free.Where(l => Flag(l, "is_accessible"))),
                ["total_available_locker_counts"] = bySize(free),
                ["locker_counts"] = bySize(lockers),
            };
        }

        static string Name(int size)
        {
            return size >= 0 && size < SizeNames.Length ? SizeNames[size] : size.ToString();
        }

        static JsonObject FindBank(Store store, string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return store.Table("locker_bank").FirstOrDefault(b => string.Equals((string)b["locker_bank_number"], key, StringComparison.OrdinalIgnoreCase))
                ?? (int.TryParse(key, out var id) ? store.Find("locker_bank", id) : null);
        }

        static IEnumerable<JsonObject> BankLockers(Store store, JsonObject bank)
        {
            var id = Store.Id(bank);
            return store.Lockers.Where(l => (int?)l["locker_bank_id"] == id);
        }

        static bool Flag(JsonObject row, string name)
        {
            return Filter.Compare(row[name], "1") == 0;
        }

        static bool IsTrue(string text)
        {
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1";
        }

        static bool IsFree(Store store, JsonObject locker)
        {
            return Flag(locker, "is_enabled") && !Flag(locker, "is_occupied") && HoldOf(store, locker) == null;
        }

        /// <summary>The live reservation of a session token; expired ones are dropped.</summary>
        static Reservation Live(Store store, string token)
        {
            DropExpired(store);
            return token != null && store.Reservations.TryGetValue(token, out var r) ? r : null;
        }

        static Reservation HoldOf(Store store, JsonObject locker)
        {
            DropExpired(store);
            return store.Reservations.Values.FirstOrDefault(r => r.Locker == locker);
        }

        static void DropExpired(Store store)
        {
            var now = DateTime.UtcNow;
            foreach (var key in store.Reservations.Where(p => p.Value.ExpiresAt <= now).Select(p => p.Key).ToList())
                store.Reservations.Remove(key);
        }

        /// <summary>A locker as the app's ReserveLocker reads it.</summary>
        static JsonObject Out(Store store, JsonObject bank, JsonObject locker)
        {
            var hold = HoldOf(store, locker);
            return new JsonObject
            {
                ["locker_bank_id"] = locker["locker_bank_id"]?.DeepClone(),
                ["locker_bank_number"] = bank?["locker_bank_number"]?.DeepClone(),
                ["locker_number"] = locker["locker_number"]?.DeepClone(),
                ["locker_type"] = (string)locker["locker_type"] ?? "std",
                ["size"] = locker["size"]?.DeepClone(),
                ["row"] = locker["row"]?.DeepClone(),
                ["column"] = locker["column"]?.DeepClone(),
                ["is_accessible"] = Flag(locker, "is_accessible"),
                ["is_enabled"] = Flag(locker, "is_enabled"),
                ["is_refrigerated"] = Flag(locker, "is_refrigerated"),
                ["is_occupied"] = Flag(locker, "is_occupied"),
                ["is_reserved"] = hold != null,
                ["reservedDate"] = hold == null ? null : Store.Iso(hold.ReservedAt),
                ["reservation_expiry"] = hold == null ? null : Store.Iso(hold.ExpiresAt),
                ["expireDate"] = hold == null ? null : Store.Iso(hold.ExpiresAt),
                ["occupiedDate"] = locker["occupiedDate"]?.DeepClone(),
            };
        }
    }
}
