// Stand-in for the app's back end (see Program.cs), the endpoints on g.Settings.HostURL:
//   GET  /ping                         {"now": server UTC time}
//   GET  /sys_setting                  Basic auth (seed: basic_auth) when sent → system settings
//   POST /login?mobile                 {"refresh_token"} (from the sign-in service) or {"username","password"}
//                                      → cookies authToken + access_token, header user_id, body = user metadata
//   POST /refresh_token?mobile         authToken cookie → new authToken + access_token cookies; 401 when expired
// and, with a live authToken cookie only (401 otherwise):
//   GET  /updates?filter=F&filter_asset=FA          {"sys_setting", "updates": {"assets", "contacts", "locations"}} (counts)
//   GET  /{entity}?filter=&sort=&page=&limit=       {"<plural>": [rows]} for carrier, status_rules (statuses),
//        decode_format, decode_field, custom_field, location, contact, asset (+ "decoded": []), package_alert, locker_bank
//   GET  /{entity}/count?filter=                    {"count": n}
//   GET  /asset/{id}, GET /contact/{id}             one row, 404 when unknown
//   POST /asset?reconcile, PUT /asset/{id}, PUT /asset/rear_load    stores the asset, its uploaded images and an event
//   POST /contact?reconcile, PUT /contact/{id}      stores the contact; 409 with the server's copy on a unique_id clash
//   GET  /app_setting[/{name}], GET|PUT /user_setting[/{name}]
//   PUT  /device/{id}                               stores the device info
//   GET|DELETE /image/{path}                        images uploaded with assets
//   locker_bank/locker_detail, locker_reservation   lockers and their reservations (Lockers.cs)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace FensaZo.Stubs.Server
{
    public static class BackEnd
    {
        const string AuthCookie = "authToken";
        const string AccessCookie = "access_token";

        public static void Map(IEndpointRouteBuilder app, Store store)
        {
            app.MapGet("/ping", () => Program.Json(new JsonObject { ["now"] = Store.Iso(DateTime.UtcNow) }));

            app.MapGet("/sys_setting", (HttpContext c) =>
            {
                // Basic auth is checked when sent: the app has credentials for its DEV, SANDBOX
                // and QA1-4 environments only, and sends none from the others (PROD, the default)
                var (user, password) = Program.BasicCredentials(c);
                if (c.Request.Headers.ContainsKey("Authorization") && !store.IsClient("basic_auth", user, password))
                    return Program.Error(401, "Unauthorized");
                lock (store.Sync)
                    return Program.Json(SysSetting(store));
            });

            app.MapPost("/login", async (HttpContext c) =>
            {
                var body = await Program.ReadObject(c);
                if (body == null)
                    return Program.Error(400, "Malformed login body");
                lock (store.Sync)
                {
                    JsonObject user = null;
                    var refreshToken = (string)body["refresh_token"];
                    if (refreshToken != null)
                    {
                        var userId = store.RefreshTokenUser(refreshToken);
                        if (userId != null)
                            user = store.FindUser(userId.Value);
                    }
                    else if (body["username"] != null)
                    {
                        user = store.CheckPassword((string)body["username"], (string)body["password"]);
                    }
                    if (user == null)
                        return Program.Error(401, "Invalid credentials");
                    if (body["device"] is JsonObject device)
                    {
                        device = (JsonObject)device.DeepClone();
                        device["user_id"] = Store.Id(user);
                        store.Devices[(string)device["serial_number"] ?? string.Empty] = device;
                    }
                    var session = store.NewSession(Store.Id(user));
                    SetSessionCookies(c, session);
                    c.Response.Headers["user_id"] = Store.Id(user).ToString();
                    return Program.Json(store.UserMetadata(user));
                }
            });

            app.MapPost("/refresh_token", (HttpContext c) =>
            {
                lock (store.Sync)
                {
                    var old = store.FindSession(c.Request.Cookies[AuthCookie]);
                    if (old == null)
                        return Program.Error(401, "Session expired");
                    // the old token stays good until it expires, so calls already on their way pass
                    var session = store.NewSession(old.UserId);
                    SetSessionCookies(c, session);
                    return Program.Json(new JsonObject());
                }
            });

            var api = app.MapGroup("/");
            api.AddEndpointFilter(async (context, next) =>
            {
                var c = context.HttpContext;
                Session session;
                lock (store.Sync)
                    session = store.FindSession(c.Request.Cookies[AuthCookie]);
                if (session == null)
                    return Program.Error(401, "Session expired or missing");
                c.Items[typeof(Session)] = session;
                return await next(context);
            });

            api.MapGet("updates", (HttpContext c) =>
            {
                Func<JsonObject, bool> filter, filterAsset;
                try
                {
                    filter = Filter.Parse(Program.Query(c, "filter"));
                    filterAsset = Filter.Parse(Program.Query(c, "filter_asset"));
                }
                catch (FormatException ex)
                {
                    return Program.Error(400, ex.Message);
                }
                lock (store.Sync)
                {
                    return Program.Json(new JsonObject
                    {
                        ["sys_setting"] = SysSetting(store),
                        ["updates"] = new JsonObject
                        {
                            ["assets"] = store.Table("asset").Count(filterAsset),
                            ["contacts"] = store.Table("contact").Count(filter),
                            ["locations"] = store.Table("location").Count(filter),
                        },
                    });
                }
            });

            foreach (var entity in Store.Collections.Keys)
            {
                var name = entity;
                api.MapGet(name, (HttpContext c) => List(store, c, name));
                api.MapGet(name + "/count", (HttpContext c) =>
                {
                    Func<JsonObject, bool> filter;
                    try { filter = Filter.Parse(Program.Query(c, "filter")); }
                    catch (FormatException ex) { return Program.Error(400, ex.Message); }
                    lock (store.Sync)
                        return Program.Json(new JsonObject { ["count"] = store.Table(name).Count(filter) });
                });
            }

            Lockers.Map(api, store);

            api.MapGet("asset/{id:int}", (HttpContext c, int id) => One(store, c, "asset", id));
            api.MapGet("contact/{id:int}", (HttpContext c, int id) => One(store, c, "contact", id));

            api.MapPost("asset", (Delegate)(Func<HttpContext, Task<IResult>>)(c => SaveAsset(store, c, null)));
            api.MapPut("asset/rear_load", (Delegate)(Func<HttpContext, Task<IResult>>)(c => SaveAsset(store, c, null, true)));
            api.MapPut("asset/{id:int}", (HttpContext c, int id) => SaveAsset(store, c, id));
            api.MapPost("contact", (Delegate)(Func<HttpContext, Task<IResult>>)(c => SaveContact(store, c, null)));
            api.MapPut("contact/{id:int}", (HttpContext c, int id) => SaveContact(store, c, id));

            api.MapGet("app_setting", () =>
            {
                lock (store.Sync)
                    return Program.Json(new JsonObject { ["app_settings"] = new JsonArray(store.AppSettings.Select(o => (JsonNode)o.DeepClone()).ToArray()) });
            });
            api.MapGet("app_setting/{name}", (HttpContext c, string name) =>
            {
                lock (store.Sync)
                    return Program.Json(Setting(store.AppSettings, name, Program.Query(c, "default"), 0));
            });
            api.MapGet("user_setting", (HttpContext c) =>
            {
                lock (store.Sync)
                    return Program.Json(new JsonObject { ["user_settings"] = new JsonArray(UserSettings(store, c).Select(o => (JsonNode)o.DeepClone()).ToArray()) });
            });
            api.MapGet("user_setting/{name}", (HttpContext c, string name) =>
            {
                lock (store.Sync)
                    return Program.Json(Setting(UserSettings(store, c), name, Program.Query(c, "default"), CurrentSession(c).UserId));
            });
            api.MapPut("user_setting/{name}", async (HttpContext c, string name) =>
            {
                var body = await Program.ReadObject(c);
                if (body == null)
                    return Program.Error(400, "Malformed setting");
                lock (store.Sync)
                {
                    var list = UserSettings(store, c);
                    var row = list.FirstOrDefault(o => (string)o["name"] == name);
                    if (row == null)
                    {
                        row = new JsonObject { ["name"] = name, ["user_id"] = CurrentSession(c).UserId };
                        list.Add(row);
                    }
                    row["value"] = body["value"]?.DeepClone();
                    return Program.Json(row.DeepClone());
                }
            });

            api.MapPut("device/{id}", async (HttpContext c, string id) =>
            {
                var body = await Program.ReadObject(c);
                if (body == null)
                    return Program.Error(400, "Malformed device");
                lock (store.Sync)
                {
                    body["user_id"] = CurrentSession(c).UserId;
                    body["modified_at"] = Store.Iso(DateTime.UtcNow);
                    store.Devices[id] = body;
                    return Program.Json(body.DeepClone());
                }
            });

            api.MapGet("image/{**path}", (string path) =>
            {
                lock (store.Sync)
                    return store.Images.TryGetValue(path, out var bytes) ? Results.Bytes(bytes, "image/jpeg") : Results.NotFound();
            });
            api.MapDelete("image/{**path}", (string path) =>
            {
                lock (store.Sync)
                {
                    if (!store.Images.Remove(path))
                        return Results.NotFound();
                    // a deleted photo is no longer one of its package's images
                    foreach (var row in store.Table("asset"))
                        (row["images"] as JsonArray)?.Where(o => (string)o == path).ToList().ForEach(o => ((JsonArray)row["images"]).Remove(o));
                    return Results.NoContent();
                }
            });
        }

        static void SetSessionCookies(HttpContext c, Session session)
        {
            var options = new CookieOptions { Path = "/", HttpOnly = true };
            c.Response.Cookies.Append(AuthCookie, session.AuthToken, options);
            c.Response.Cookies.Append(AccessCookie, session.AccessToken, options);
        }

        static Session CurrentSession(HttpContext c)
        {
            return (Session)c.Items[typeof(Session)];
        }

        public static JsonObject SysSetting(Store store)
        {
            var seed = store.Seed["sys_setting"] as JsonObject ?? new JsonObject();
            var sys = new JsonObject
            {
                ["server_time"] = Store.Iso(DateTime.UtcNow),
                ["min_version_code"] = seed["min_version_code"]?.DeepClone() ?? 0,
                // system data counts as changed when the server (re)started, unless the seed says when
                ["system_data_update_time"] = seed["system_data_update_time"]?.DeepClone() ?? Store.Iso(store.StartedAt),
                ["expire_session_flag_time"] = seed["expire_session_flag_time"]?.DeepClone() ?? "2000-01-01T00:00:00.000Z",
                ["account_types"] = seed["account_types"]?.DeepClone() ?? new JsonArray(),
                ["planned_maintenance"] = null,
            };
            // the maintenance window is given relative to the server's start, so it lies ahead
            if (seed["planned_maintenance"] is JsonObject m)
            {
                var start = store.StartedAt.AddHours((double?)m["starts_in_hours"] ?? 24);
                sys["planned_maintenance"] = new JsonObject
                {
                    ["start_date"] = Store.Iso(start),
                    ["end_date"] = Store.Iso(start.AddHours((double?)m["duration_hours"] ?? 2)),
                    ["message"] = m["message"]?.DeepClone(),
                };
            }
            return sys;
        }

        static List<JsonObject> UserSettings(Store store, HttpContext c)
        {
            var userId = CurrentSession(c).UserId;
            if (!store.UserSettings.TryGetValue(userId, out var list))
                store.UserSettings[userId] = list = new List<JsonObject>();
            return list;
        }

        static JsonObject Setting(List<JsonObject> list, string name, string defaultValue, int userId)
        {
            var row = list.FirstOrDefault(o => (string)o["name"] == name);
            if (row != null)
                return (JsonObject)row.DeepClone();
            return new JsonObject { ["name"] = name, ["value"] = defaultValue, ["user_id"] = userId };
        }

        static IResult List(Store store, HttpContext c, string entity)
        {
            Func<JsonObject, bool> filter;
            try
            {
                filter = Filter.Parse(Program.Query(c, "filter"));
            }
            catch (FormatException ex)
            {
                return Program.Error(400, ex.Message);
            }
            var delimiter = Program.Query(c, "delimiter") ?? Program.Query(c, "location_delimiter");
            lock (store.Sync)
            {
                var rows = store.Table(entity).Where(filter);
                rows = Filter.Sort(rows, Program.Query(c, "sort"));
                rows = Filter.Page(rows, Program.QueryInt(c, "page"), Program.QueryInt(c, "limit"));
                var result = new JsonObject
                {
                    [Store.Collections[entity]] = new JsonArray(rows.Select(r => (JsonNode)Out(store, entity, r, delimiter)).ToArray()),
                };
                if (entity == "asset")
                    result["decoded"] = new JsonArray();
                return Program.Json(result);
            }
        }

        static IResult One(Store store, HttpContext c, string entity, int id)
        {
            lock (store.Sync)
            {
                var row = store.Find(entity, id);
                return row == null ? Program.Error(404, entity + " not found") : Program.Json(Out(store, entity, row, Program.Query(c, "delimiter")));
            }
        }

        /// <summary>
        /// A copy of a stored row as answered: locations with their full name and hierarchy
        /// (root first), contacts with their location's full name, joined with the delimiter the
        /// app asked for.
        /// </summary>
        static JsonObject Out(Store store, string entity, JsonObject row, string delimiter)
        {
            var copy = (JsonObject)row.DeepClone();
            if (entity == "location")
            {
                copy["full_name"] = store.LocationFullName(row, delimiter);
                copy["hierarchy"] = new JsonArray(store.LocationPath(row).Select(i => (JsonNode)i).ToArray());
            }
            else if (entity == "contact" && row["location_id"] != null)
            {
                copy["location_full_name"] = store.LocationFullName((int?)row["location_id"], delimiter);
            }
            else if (entity == "asset")
            {
                // names of the rows the asset refers to, as they stand now
                var status = row["status_id"] == null ? null : store.Find("status_rules", (int)row["status_id"]);
                if (status != null) copy["status_name"] = status["caption"]?.DeepClone();
                if (row["location_id"] != null) copy["location_name"] = store.LocationFullName((int?)row["location_id"], delimiter);
                if (row["recipient_location_id"] != null) copy["recipient_location_name"] = store.LocationFullName((int?)row["recipient_location_id"], delimiter);
            }
            else if (entity == "locker_bank" && Lockers.Counts(store, row) is JsonObject counts)
            {
                // counts as the bank's lockers stand now
                copy["available_locker_counts"] = counts["available_locker_counts"].DeepClone();
                copy["total_available_locker_counts"] = counts["total_available_locker_counts"].DeepClone();
                copy["locker_counts"] = counts["locker_counts"].DeepClone();
            }
            return copy;
        }

        static bool SameText(JsonNode a, JsonNode b)
        {
            return a != null && b != null && string.Equals(Filter.Text(a), Filter.Text(b), StringComparison.OrdinalIgnoreCase);
        }

        static bool IsDeleted(JsonObject row)
        {
            return Filter.Compare(row["is_deleted"], "1") == 0;
        }

        /// <summary>
        /// Stores an asset. A new one (POST ?reconcile, PUT rear_load) joins the stored asset of
        /// the same tracking number and type when there is one. Uploaded images (objects with
        /// "image" base64 and "ref_id") are kept under /image/{path} and answered in "image_refs";
        /// every save adds an event to "events".
        /// </summary>
        static async Task<IResult> SaveAsset(Store store, HttpContext c, int? id, bool rearLoad = false)
        {
            var incoming = await Program.ReadObject(c);
            if (incoming == null)
                return Program.Error(400, "Malformed asset");
            var session = CurrentSession(c);
            lock (store.Sync)
            {
                var table = store.Table("asset");
                JsonObject row;
                if (id != null)
                {
                    row = store.Find("asset", id.Value);
                    if (row == null)
                        return Program.Error(404, "asset not found");
                }
                else
                {
                    if (incoming["tracking_number"] == null)
                        return Program.Error(400, "tracking_number is required");
                    row = table.FirstOrDefault(o => !IsDeleted(o) && SameText(o["tracking_number"], incoming["tracking_number"]) && (incoming["type"] == null || SameText(o["type"], incoming["type"])));
                }
                var now = Store.Iso(DateTime.UtcNow);
                var isNew = row == null;
                if (isNew)
                    row = new JsonObject { ["id"] = store.NextId("asset"), ["created_at"] = now, ["created_by"] = session.UserId, ["is_deleted"] = false };
                var assetId = Store.Id(row);
                var previousStatus = isNew ? null : row["status_id"]?.DeepClone();

                var imageRefs = new JsonArray();
                var evt = new JsonObject();
                var images = row["images"] as JsonArray ?? new JsonArray();
                foreach (var p in incoming.ToList())
                {
                    var uploads = Uploads(p.Value);
                    if (uploads == null)
                        continue;
                    incoming.Remove(p.Key);
                    foreach (var u in uploads)
                    {
                        byte[] bytes;
                        try { bytes = Convert.FromBase64String((string)u["image"] ?? string.Empty); }
                        catch (FormatException) { return Program.Error(400, "image is not base64"); }
                        var path = "asset/" + assetId + "/" + Guid.NewGuid().ToString("N") + ".jpg";
                        store.Images[path] = bytes;
                        imageRefs.Add(new JsonObject { ["ref_id"] = u["ref_id"]?.DeepClone(), ["path"] = path });
                        if (p.Key.IndexOf("signature", StringComparison.OrdinalIgnoreCase) >= 0)
                            evt["signature_path"] = path;
                        else if (p.Key.IndexOf("proof", StringComparison.OrdinalIgnoreCase) >= 0)
                            evt["proof_of_delivery_image"] = path;
                        else
                            images.Add(path);
                    }
                }
                foreach (var p in incoming)
                {
                    if (p.Key == "id" || p.Key == "events" || p.Key == "image_refs" || p.Key == "images" || p.Key == "created_at" || p.Key == "created_by")
                        continue;
                    row[p.Key] = p.Value?.DeepClone();
                }
                var user = store.FindUser(session.UserId);
                row["images"] = images;
                row["modified_at"] = now;
                row["modified_by"] = session.UserId;
                row["modified_by_name"] = store.FullName(user);

                var events = row["events"] as JsonArray ?? new JsonArray();
                evt["id"] = events.Count == 0 ? 1 : events.Max(o => (int?)o?["id"] ?? 0) + 1;
                evt["status_id"] = row["status_id"]?.DeepClone();
                evt["old_status_id"] = incoming["old_status_id"]?.DeepClone() ?? previousStatus;
                evt["location_id"] = row["location_id"]?.DeepClone();
                evt["recipient_id"] = row["recipient_id"]?.DeepClone();
                evt["assigned_id"] = row["assigned_id"]?.DeepClone();
                evt["comments"] = incoming["event_comments"]?.DeepClone();
                evt["proof_of_delivery_scan_id"] = incoming["scan_id"]?.DeepClone();
                evt["timestamp"] = now;
                evt["created_at"] = now;
                evt["modified_by"] = session.UserId;
                evt["modified_by_name"] = store.FullName(user);
                // the app reads the newest event first
                events.Insert(0, evt);
                row["events"] = events;
                if (isNew)
                    table.Add(row);
                Lockers.Fill(store, c, row, rearLoad);

                var answer = Out(store, "asset", row, null);
                answer["image_refs"] = imageRefs;
                return Program.Json(answer);
            }
        }

        /// <summary>The image uploads a property holds (one object or an array of them), else null.</summary>
        static List<JsonObject> Uploads(JsonNode value)
        {
            if (value is JsonObject o && o.ContainsKey("image"))
                return new List<JsonObject> { o };
            if (value is JsonArray a && a.Count > 0 && a.All(x => x is JsonObject xo && xo.ContainsKey("image")))
                return a.Cast<JsonObject>().ToList();
            return null;
        }

        /// <summary>
        /// Stores a contact. A new one whose unique_id is already taken answers 409 with the
        /// stored contact in "data", as the app's ContactConflict reads it.
        /// </summary>
        static async Task<IResult> SaveContact(Store store, HttpContext c, int? id)
        {
            var incoming = await Program.ReadObject(c);
            if (incoming == null)
                return Program.Error(400, "Malformed contact");
            var session = CurrentSession(c);
            var delimiter = Program.Query(c, "location_delimiter");
            lock (store.Sync)
            {
                var table = store.Table("contact");
                JsonObject row;
                var now = Store.Iso(DateTime.UtcNow);
                if (id != null)
                {
                    row = store.Find("contact", id.Value);
                    if (row == null)
                        return Program.Error(404, "contact not found");
                }
                else
                {
                    if (incoming["name"] == null && incoming["first_name"] == null)
                        return Program.Error(400, "name is required");
                    var uniqueId = incoming["unique_id"];
                    var clash = string.IsNullOrWhiteSpace(Filter.Text(uniqueId)) ? null : table.FirstOrDefault(o => SameText(o["unique_id"], uniqueId));
                    if (clash != null)
                    {
                        return Program.Json(new JsonObject
                        {
                            ["category"] = "duplicate_unique_id",
                            ["data"] = Out(store, "contact", clash, delimiter),
                            ["message"] = "A contact with this unique id already exists",
                            ["status"] = 409,
                            ["timestamp"] = now,
                        }, 409);
                    }
                    row = new JsonObject { ["id"] = store.NextId("contact"), ["created_at"] = now, ["is_deleted"] = false };
                    table.Add(row);
                }
                foreach (var p in incoming)
                {
                    if (p.Key == "id" || p.Key == "created_at" || p.Key == "location_full_name")
                        continue;
                    row[p.Key] = p.Value?.DeepClone();
                }
                row["modified_at"] = now;
                row["modified_by"] = session.UserId;
                return Program.Json(Out(store, "contact", row, delimiter));
            }
        }
    }
}
