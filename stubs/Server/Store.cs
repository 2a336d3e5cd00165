// Stand-in for the backend web API's database: an in-memory store seeded from seed.json at start
// (nothing is written back). One clock stamps every change, so the app's incremental calls
// ("everything with last_mod_on_ms > ms") see each change exactly once.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace RalsaVel.Server
{
    public class Store
    {
        private readonly object gate = new object();
        private readonly JsonSerializerOptions json;
        private long clock;

        private readonly List<user> users;
        private readonly List<survey> surveys;
        private readonly List<survey_po> pos;
        private readonly List<projects_for_asset_survey_map> assetSurveyMap;
        private readonly List<customer_group_asset_property> groupProps;
        private readonly List<location_asset_property> locationProps;
        private readonly List<project_asset_property_value_survey> valueSurveys;

        /// <summary>Bearer token → email; tokens live as long as the server.</summary>
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

        private readonly Dictionary<string, serialized_survey> visits = new Dictionary<string, serialized_survey>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Answer photos by answer uuid (original, then the adjusted one if any).</summary>
        private readonly Dictionary<string, byte[]> photos = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> adjustedPhotos = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>New asset uuid → (location_id, location_asset_line_no) it became.</summary>
        private readonly Dictionary<string, (int location_id, int line_no)> newAssets = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        private readonly List<JsonElement> supportEmails = new List<JsonElement>();

        private ralsavel_initial_data_load snapshot;

        public Store(string seedPath, JsonSerializerOptions json)
        {
            this.json = json;
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), json);
            users = seed.users;
            surveys = seed.surveys;
            pos = seed.survey_po;
            assetSurveyMap = seed.projects_for_asset_survey_map;
            groupProps = seed.customer_group_asset_property;
            locationProps = seed.location_asset_property;
            valueSurveys = seed.project_asset_property_value_survey;

            // Seeded rows get their stamps from the clock, as if each had just been written.
            foreach (var s in surveys)
            {
                s.last_mod_on_ms = Tick();
                s.question_count = s.survey_question.Count;
                foreach (var q in s.survey_question)
                {
                    q.survey_id = s.id;
                    foreach (var c in q.survey_question_choice)
                    {
                        c.survey_question_id = q.id;
                    }
                }
            }
            foreach (var p in pos)
            {
                (p.last_mod_on_ms, p.modified_time) = Stamp();
            }
            foreach (var p in groupProps)
            {
                (p.last_mod_on_ms, p.modified_time) = Stamp();
            }
            foreach (var p in locationProps)
            {
                (p.last_mod_on_ms, p.modified_time) = Stamp();
            }
            foreach (var p in valueSurveys)
            {
                (p.last_mod_on_ms, p.modified_time) = Stamp();
            }
        }

        /// <summary>The clock: Unix milliseconds, but always at least one more than the last stamp.</summary>
        private long Tick()
        {
            clock = Math.Max(clock + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return clock;
        }

        /// <summary>A new stamp from the clock, as last_mod_on_ms and as modified_time.</summary>
        private (long ms, DateTime time) Stamp()
        {
            var ms = Tick();
            return (ms, ToDate(ms));
        }

        private static DateTime ToDate(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime;

        private static DateTime? ToDate(long? ms) => ms == null ? null : ToDate(ms.Value);

        private static List<T> Ids<T>(string commaDelimited, Func<string, T> parse)
        {
            var ids = new List<T>();
            foreach (var part in (commaDelimited ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                try
                {
                    ids.Add(parse(part));
                }
                catch (FormatException)
                {
                }
            }
            return ids;
        }

        // ---------------- accounts ----------------

        public (bool success, string token, string message) Login(string email, string password)
        {
            lock (gate)
            {
                var u = FindUser(email);
                if (u == null || string.IsNullOrEmpty(password) || u.password != password)
                {
                    return (false, null, "The email or password you entered is incorrect.");
                }
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
                tokens[token] = u.email;
                return (true, token, "");
            }
        }

        /// <summary>The user's email for a token A1 issued, or null.</summary>
        public string EmailForToken(string token)
        {
            lock (gate)
            {
                return token != null && tokens.TryGetValue(token, out var email) ? email : null;
            }
        }

        public user FindUser(string email)
        {
            lock (gate)
            {
                return users.FirstOrDefault(c => string.Equals(c.email, email?.Trim(), StringComparison.OrdinalIgnoreCase));
            }
        }

        // ---------------- surveys ----------------

        public List<long> SurveyIds()
        {
            lock (gate)
            {
                return surveys.Select(c => c.id).ToList();
            }
        }

        public List<survey> SurveysSince(long ms)
        {
            lock (gate)
            {
                return surveys.Where(c => c.last_mod_on_ms > ms).ToList();
            }
        }

        public List<survey> SurveysByIds(string commaDelimited)
        {
            var ids = Ids(commaDelimited, long.Parse);
            lock (gate)
            {
                return surveys.Where(c => ids.Contains(c.id)).ToList();
            }
        }

        public object Question(long id)
        {
            lock (gate)
            {
                var q = surveys.SelectMany(c => c.survey_question).FirstOrDefault(c => c.id == id);
                if (q == null)
                {
                    return null;
                }
                return new
                {
                    q.id, survey_id = (long?)q.survey_id, seq_num = (int?)q.seq_num, q.text, q.type, q.required,
                    q.format, q.take_picture_question, q.decimals, q.default_answer, q.high_res_photo,
                    survey_question_choice = q.survey_question_choice.Select(c => new { c.id, c.text }).ToList()
                };
            }
        }

        // ---------------- sites (survey_po) ----------------

        /// <summary>Every PO changed after ms, closed ones included (flagged is_closed).</summary>
        public List<survey_po> POsSince(long ms)
        {
            lock (gate)
            {
                return pos.Where(c => c.last_mod_on_ms > ms).OrderBy(c => c.last_mod_on_ms).ToList();
            }
        }

        public List<int> OpenPOIds()
        {
            lock (gate)
            {
                return pos.Where(c => !c.is_closed).Select(c => c.id).ToList();
            }
        }

        public List<survey_po> POsByIds(string commaDelimited)
        {
            var ids = Ids(commaDelimited, int.Parse);
            lock (gate)
            {
                return pos.Where(c => ids.Contains(c.id)).ToList();
            }
        }

        /// <summary>
        /// Writes the open POs as a JSON survey_po[] file into the FTP folder on the first call (the
        /// POs do not change after that) and returns where to fetch it.
        /// </summary>
        public ralsavel_initial_data_load Snapshot(string ftpFolder, string ftpUrl)
        {
            lock (gate)
            {
                if (snapshot == null)
                {
                    const string filename = "survey_po_snapshot_1.json";
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(pos.Where(c => !c.is_closed).ToList(), json);
                    File.WriteAllBytes(Path.Combine(ftpFolder, filename), bytes);
                    snapshot = new ralsavel_initial_data_load
                    {
                        id = 1,
                        dt = ToDate(Tick()),
                        json_data_path = ftpUrl,
                        data_size = bytes.Length,
                        filename = filename
                    };
                }
                return snapshot;
            }
        }

        // ---------------- assets ----------------

        public object AssetRelationships(long ms, bool withLocationAssets)
        {
            lock (gate)
            {
                var map = assetSurveyMap.ToList();
                var props = groupProps.Where(c => c.last_mod_on_ms > ms).ToList();
                var values = valueSurveys.Where(c => c.last_mod_on_ms > ms).ToList();
                if (!withLocationAssets)
                {
                    return new { ProjectsForAssetSurveyMap = map, CustomerGroupAssetProperties = props, ProjectAssetProjectValueSurveyMappings = values };
                }
                var locations = locationProps.Where(c => c.last_mod_on_ms > ms).ToList();
                return new { ProjectsForAssetSurveyMap = map, CustomerGroupAssetProperties = props, LocationAssetProperties = locations, ProjectAssetProjectValueSurveyMappings = values };
            }
        }

        public List<location_asset_property> AssetPropertiesForLocation(int location_id)
        {
            lock (gate)
            {
                return locationProps.Where(c => c.location_id == location_id && !c.is_deleted)
                                    .OrderBy(c => c.seq_num).ThenBy(c => c.location_asset_line_no).ThenBy(c => c.customer_group_asset_property_line_no)
                                    .ToList();
            }
        }

        /// <summary>When each asset of the location was last surveyed (only assets surveyed at least once).</summary>
        public object AssetSurveyTimes(int location_id)
        {
            lock (gate)
            {
                return visits.Values.Select(v => new { v, line = AssetLineOf(v) })
                             .Where(c => c.line.location_id == location_id && c.line.line_no != null)
                             .GroupBy(c => c.line.line_no.Value)
                             .Select(g => new
                             {
                                 location_id,
                                 location_asset_line_no = g.Key,
                                 last_surveyed_on = g.Max(c => (DateTime?)ToDate(c.v.end_datetime ?? c.v.start_datetime))
                             })
                             .OrderBy(c => c.location_asset_line_no)
                             .ToList();
            }
        }

        /// <summary>The asset a visit surveyed: asset_line_no, or the asset its new_asset_uuid became.</summary>
        private (int? location_id, int? line_no) AssetLineOf(serialized_survey s)
        {
            if (s.asset_line_no != null)
            {
                return (s.location_id, s.asset_line_no);
            }
            if (!string.IsNullOrEmpty(s.new_asset_uuid) && newAssets.TryGetValue(s.new_asset_uuid, out var a))
            {
                return (a.location_id, a.line_no);
            }
            return (s.location_id, null);
        }

        // ---------------- uploads ----------------

        /// <summary>Reads the zip's uuid/uuid.json as T; InvalidDataException when the zip holds none.</summary>
        private T ReadJson<T>(ZipArchive zip, string uuid)
        {
            var entry = zip.Entries.FirstOrDefault(c => c.FullName.Equals(uuid + "/" + uuid + ".json", StringComparison.OrdinalIgnoreCase))
                ?? zip.Entries.FirstOrDefault(c => c.Name.Equals(uuid + ".json", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"the zip holds no {uuid}/{uuid}.json");
            return JsonSerializer.Deserialize<T>(Read(entry), json);
        }

        private static byte[] Read(ZipArchiveEntry entry)
        {
            using var s = entry.Open();
            using var m = new MemoryStream();
            s.CopyTo(m);
            return m.ToArray();
        }

        private static ZipArchiveEntry PhotoEntry(ZipArchive zip, string photoPath, string answerUuid)
        {
            var name = string.IsNullOrEmpty(photoPath) ? null : Path.GetFileName(photoPath.Replace('\\', '/'));
            return (name == null ? null : zip.Entries.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                ?? zip.Entries.FirstOrDefault(c => c.Name.Equals(answerUuid + ".jpg", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A finished visit: keeps the survey, its answers and their photos. Null when fine, else the problem.</summary>
        public string AddVisit(string uuid, string email, ZipArchive zip)
        {
            var data = ReadJson<serialized_survey>(zip, uuid);
            data.uuid ??= uuid;
            data.email ??= email;
            data.answers ??= new List<visit_answer>();
            lock (gate)
            {
                foreach (var a in data.answers)
                {
                    var photo = PhotoEntry(zip, a.photo_path, a.uuid);
                    if (photo != null)
                    {
                        photos[a.uuid] = Read(photo);
                    }
                }
                visits[uuid] = data;
            }
            return null;
        }

        /// <summary>A new asset: its answers become location_asset_property rows of a new asset line at the PO's location.</summary>
        public string AddNewAsset(string uuid, ZipArchive zip)
        {
            var data = ReadJson<serialized_new_asset>(zip, uuid);
            lock (gate)
            {
                if (newAssets.ContainsKey(uuid))
                {
                    return null; // sent again after a lost reply
                }
                var po = pos.FirstOrDefault(c => c.id == data.survey_po_id);
                if (po?.location_id == null)
                {
                    return $"survey_po {data.survey_po_id} has no location";
                }
                var location_id = po.location_id.Value;
                var line_no = locationProps.Where(c => c.location_id == location_id).Select(c => c.location_asset_line_no).DefaultIfEmpty(0).Max() + 1;
                var customer_group_id = data.customer_group_id != 0 ? data.customer_group_id : po.customer_group_id;
                var next_id = locationProps.Select(c => c.id).DefaultIfEmpty(0).Max();
                foreach (var a in data.answers ?? new List<serialized_new_asset_answer>())
                {
                    var photo = string.IsNullOrEmpty(a.photo_path) ? null : PhotoEntry(zip, a.photo_path, a.uuid);
                    if (photo != null)
                    {
                        photos[a.uuid] = Read(photo);
                    }
                    var stamp = Stamp();
                    locationProps.Add(new location_asset_property
                    {
                        id = ++next_id,
                        location_id = location_id,
                        location_asset_line_no = line_no,
                        customer_group_asset_property_line_no = a.line_no,
                        value = photo != null ? a.uuid + ".jpg" : a.answer_string,
                        modified_time = stamp.time,
                        last_mod_on_ms = stamp.ms,
                        seq_num = line_no,
                        customer_group_id = customer_group_id
                    });
                }
                newAssets[uuid] = (location_id, line_no);
                Console.WriteLine($"[server] new asset {uuid}: location {location_id} asset {line_no}, {data.answers?.Count ?? 0} properties");
            }
            return null;
        }

        public string AddSupportEmail(string uuid, ZipArchive zip)
        {
            var email = ReadJson<JsonElement>(zip, uuid);
            lock (gate)
            {
                supportEmails.Add(email);
            }
            string Field(string name) => email.ValueKind == JsonValueKind.Object && email.TryGetProperty(name, out var v) ? v.ToString() : "";
            Console.WriteLine($"[server] support email {uuid} from {Field("email")} (phone {Field("phone_number")}, {Field("contact_preference")}) about site {Field("survey_po_id")}: {Field("issue")} ({Field("urgency")}) {Field("question")}; {zip.Entries.Count(c => c.Length > 0) - 1} attachment(s)");
            return null;
        }

        // ---------------- history (past visits) ----------------

        public List<object> PastSurveys(string email)
        {
            lock (gate)
            {
                return visits.Values.Where(s => string.Equals(s.email, email, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => s.end_datetime)
                    .Select(s =>
                    {
                        var po = pos.FirstOrDefault(c => c.id == s.survey_po_id) ?? new survey_po();
                        return (object)new
                        {
                            ralsavel_visit_survey_uuid = Guid.Parse(s.uuid),
                            s.survey_id,
                            s.survey_name,
                            end_datetime = ToDate(s.end_datetime),
                            po.formatted_address,
                            po.program_name,
                            po.project_manager_name,
                            po.project_manager_email,
                            po.project_manager_phone,
                            po.po_id,
                            po.order_number,
                            po.location_no,
                            po.lat,
                            po.lon,
                            po.customer_group_name,
                            po.familiar_name
                        };
                    }).ToList();
            }
        }

        public object MiniSurvey(string uuid)
        {
            lock (gate)
            {
                if (uuid == null || !visits.TryGetValue(uuid, out var s))
                {
                    return null;
                }
                var sv = surveys.FirstOrDefault(c => c.id == s.survey_id);
                return new
                {
                    ralsavel_visit_survey_uuid = Guid.Parse(s.uuid),
                    allow_location_modifications = sv?.allow_location_modifications ?? false,
                    answers = s.answers.OrderBy(c => c.seq_num).Select(a =>
                    {
                        var q = sv?.survey_question.FirstOrDefault(c => c.id == a.survey_question_id);
                        var photo = Photo(a.uuid);
                        return new
                        {
                            uuid = Guid.Parse(a.uuid),
                            a.survey_question_id,
                            a.seq_num,
                            question_text = a.question_text ?? q?.text,
                            answer_string = a.adjusted_answer ?? a.answer_string,
                            is_choice = q != null && q.survey_question_choice.Count > 0,
                            is_photo_question = photo != null || q?.take_picture_question == true,
                            base_64_image = photo == null ? null : Convert.ToBase64String(photo),
                            a.lat,
                            a.lon,
                            a.adjusted_lat,
                            a.adjusted_lon
                        };
                    }).ToList()
                };
            }
        }

        /// <summary>An answer's photo: the adjusted one if any, else the uploaded one, else null.</summary>
        public byte[] Photo(string answerUuid)
        {
            lock (gate)
            {
                if (answerUuid == null)
                {
                    return null;
                }
                return adjustedPhotos.TryGetValue(answerUuid, out var b) || photos.TryGetValue(answerUuid, out b) ? b : null;
            }
        }

        /// <summary>Applies an AdjustVisitSurveyAnswer* call; false when no uploaded answer has the uuid.</summary>
        public bool Adjust(AdjustParams p, bool answer, bool coordinates)
        {
            lock (gate)
            {
                var key = p.uuid.ToString();
                var a = visits.Values.SelectMany(c => c.answers).FirstOrDefault(c => string.Equals(c.uuid, key, StringComparison.OrdinalIgnoreCase));
                if (a == null)
                {
                    return false;
                }
                if (answer)
                {
                    if (p.answerString != null)
                    {
                        a.adjusted_answer = p.answerString;
                    }
                    if (!string.IsNullOrEmpty(p.base64Image))
                    {
                        adjustedPhotos[a.uuid] = Convert.FromBase64String(p.base64Image);
                    }
                }
                if (coordinates)
                {
                    a.adjusted_lat = p.adjustedLat;
                    a.adjusted_lon = p.adjustedLon;
                }
                return true;
            }
        }

        /// <summary>One dot per uploaded photo answer with coordinates, filtered as GetAllMapPoints asks.</summary>
        public List<object> MapPoints(int? project_id, int? order_number, int? customer_group_id, long? location_no, string technician, DateTime? range_start, DateTime? range_end, string photoUrl)
        {
            lock (gate)
            {
                var dots = new List<object>();
                foreach (var s in visits.Values)
                {
                    var po = pos.FirstOrDefault(c => c.id == s.survey_po_id) ?? new survey_po();
                    var u = FindUser(s.email);
                    var tech = u == null ? s.email : (u.first_name + " " + u.last_name).Trim();
                    var end = ToDate(s.end_datetime);
                    if ((project_id != null && po.project_id != project_id) ||
                        (order_number != null && po.order_number != order_number) ||
                        (customer_group_id != null && po.customer_group_id != customer_group_id) ||
                        (location_no != null && po.location_no != location_no) ||
                        (!string.IsNullOrEmpty(technician) && !string.Equals(tech, technician.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                        (range_start != null && (end == null || end < range_start.Value.ToUniversalTime())) ||
                        (range_end != null && (end == null || end > range_end.Value.ToUniversalTime())))
                    {
                        continue;
                    }
                    foreach (var a in s.answers.Where(c => photos.ContainsKey(c.uuid) && (c.lat ?? c.adjusted_lat) != null && (c.lon ?? c.adjusted_lon) != null))
                    {
                        dots.Add(new
                        {
                            s.survey_name,
                            orig_lat = a.lat,
                            orig_lon = a.lon,
                            lat = a.adjusted_lat ?? a.lat,
                            lon = a.adjusted_lon ?? a.lon,
                            compass_heading = a.heading_magnetic_north,
                            image_url = photoUrl + Uri.EscapeDataString(a.uuid),
                            uuid = Guid.Parse(a.uuid),
                            po.order_number
                        });
                    }
                }
                return dots;
            }
        }
    }
}
