/*
 * Finds the nearest living creatures with given prefab names to a position, either by scanning the
 * world's sector lists on this machine or by asking the server over a pair of custom RPCs. Request
 * cleans up the names and then either queues a local scan job or sends a request to the server
 * peer and keeps a Waiting record. Tick must run every frame: it refreshes the per-peer RPC
 * handlers, falls back to a nearby-only local scan when the server stays silent, and advances
 * queued jobs within about one millisecond. On the server, ReceiveRequest checks incoming packets
 * and queues remote jobs whose results go back through Send, while ReceiveResponse parses those
 * results on the client. All state is static and shared, and a generation counter bumped by Reset
 * makes work started against an earlier world be ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace SoltaTor {
    public static class LocationQueries {
        /// <summary>
        /// Both sides must use the same strings, because handlers are registered and looked up by
        /// each name's stable hash.
        /// </summary>
        private const string RequestRpc = "AchievementHints.TalmeVik.Locations.Request.1";
        private const string ResponseRpc = "AchievementHints.TalmeVik.Locations.Response.1";
        /// <summary>
        /// MaxPacket bounds the size of incoming packets in both receive paths, and MaxJobs caps
        /// local and remote jobs together.
        /// </summary>
        private const int Protocol = 1, MaxNames = 16, MaxHits = 3, MaxJobs = 4, MaxPacket = 4096;
        private const int MaxNameBytes = 192, MaxNameChars = 96;
        private const double FrameBudgetMilliseconds = 1;
        private const float RequestInterval = 10, NoServerTimeout = 3, SearchTimeout = 60;
        /// <summary>
        /// The second argument makes encoding and decoding throw on invalid text, so broken names
        /// are rejected instead of being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Both fields are private and read by reflection; Configure refuses to run if either is
        /// missing or has an unexpected type.
        /// </summary>
        private static readonly FieldInfo SectorsField = typeof(ZDOMan).GetField("m_objectsBySector", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RpcFunctionsField = typeof(ZRpc).GetField("m_functions", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly List<Job> jobs = new List<Job>();
        private static readonly List<PeerBinding> peers = new List<PeerBinding>();
        /// <summary>
        /// Handler keeps the delegate this binding registered, so Unbind can tell its own
        /// registration apart from anyone else's. NextRequest throttles each peer to one request
        /// per RequestInterval seconds.
        /// </summary>
        private sealed class PeerBinding { internal ZNetPeer Peer; internal float NextRequest; internal bool Server; internal object Handler; }
        /// <summary>
        /// A client request sent to the server and waiting for an answer. Deadline starts
        /// NoServerTimeout (3 s) after sending, and an acknowledgment moves it to MaximumDeadline
        /// (65 s).
        /// </summary>
        private sealed class Waiting {
            internal int Id, Generation, Limit;
            internal float Deadline, MaximumDeadline;
            internal string Key;
            internal string[] Names;
            internal Vector3 Origin;
            internal Action<LocationQueryResult> Callback;
            internal ZRpc Rpc;
        }
        /// <summary>
        /// A scan that can resume across frames, with Sector and Item as its position. Names maps
        /// each stable prefab hash to its name, and Hits stays sorted by distance with at most
        /// Limit entries.
        /// </summary>
        private sealed class Job {
            internal int Generation, Sector, Item, Limit, RequestId;
            internal float Deadline;
            internal List<ZDO>[] Sectors;
            internal Vector3 Origin;
            internal string Key;
            internal PeerBinding Remote;
            internal Action<LocationQueryResult> Callback;
            internal LocationQueryScope Scope;
            internal readonly Dictionary<int, string> Names = new Dictionary<int, string>();
            internal readonly List<Candidate> Hits = new List<Candidate>();
        }
        /// <summary>
        /// Distance holds the squared horizontal distance, not the true distance.
        /// </summary>
        private sealed class Candidate { internal ZDO Zdo; internal string Prefab; internal float Distance; }

        private static Func<bool> serverEnabled;
        private static Action<string> warning;
        private static ZNet net;
        private static ZDOMan manager;
        private static Waiting waiting;
        private static Job localJob;
        /// <summary>
        /// cursor is the round-robin index into jobs, and generation is the world epoch that each
        /// Waiting and Job captures.
        /// </summary>
        private static int generation, nextId, cursor;
        /// <summary>
        /// After a server timeout, refusal or send error, the client skips the server until
        /// serverRetryAfter passes.
        /// </summary>
        private static float nextPeerRefresh, serverRetryAfter;
        private static bool warned;

        public static bool IsBusy { get { return waiting != null || localJob != null; } }

        /// <summary>
        /// Shutdown runs first, so reconfiguring drops all pending work and handlers. A null switch
        /// means this machine never serves other players' requests.
        /// </summary>
        public static void Configure(Func<bool> enableServerLocations, Action<string> logWarning) {
            Shutdown();
            if (SectorsField == null || SectorsField.FieldType != typeof(List<ZDO>[]))
                throw new NotSupportedException("Location sector storage contract changed.");
            if (RpcFunctionsField == null || !typeof(System.Collections.IDictionary).IsAssignableFrom(RpcFunctionsField.FieldType))
                throw new NotSupportedException("Location RPC registration contract changed.");
            serverEnabled = enableServerLocations ?? (() => false);
            warning = logWarning;
        }

        public static void Tick() {
            try {
                // A new or vanished world instance makes Reset discard the old bindings and work,
                // failing any pending callback, before the new instances are adopted.
                if (net != ZNet.instance || manager != ZDOMan.instance) {
                    Reset();
                    net = ZNet.instance;
                    manager = ZDOMan.instance;
                }
                if (net == null || manager == null) return;
                float now = Time.unscaledTime;
                // Peer bindings are refreshed at most once per second.
                if (now >= nextPeerRefresh) {
                    nextPeerRefresh = now + 1;
                    RefreshPeers();
                }
                // The server did not acknowledge within 3 s, or its extended deadline ran out. The
                // query falls back to a nearby-only local scan, and server requests are suppressed
                // for SearchTimeout seconds.
                if (waiting != null && now >= waiting.Deadline) {
                    Waiting expired = waiting;
                    waiting = null;
                    serverRetryAfter = now + SearchTimeout;
                    BeginLocal(expired.Names, expired.Key, expired.Origin, expired.Limit, expired.Callback, LocationQueryScope.NearbyOnly);
                }
                Stopwatch watch = Stopwatch.StartNew();
                // Each frame runs at most 64 iterations and stops after about 1 ms. Removing a job
                // leaves cursor where it is, so the next job slides into that index; cursor only
                // advances past a job that is still unfinished.
                for (int visited = 0; jobs.Count > 0 && visited++ < 64 && watch.Elapsed.TotalMilliseconds < FrameBudgetMilliseconds;) {
                    if (cursor >= jobs.Count) cursor = 0;
                    Job job = jobs[cursor];
                    if (job.Generation != generation) { Remove(job); continue; }
                    // A remote job whose peer left, or whose serving was switched off, is answered
                    // with status 0 (refused). Send does nothing if the peer is already gone.
                    if (job.Remote != null && (!ServerAllowed() || !CurrentPeer(job.Remote))) { Send(job.Remote, job.RequestId, 0, null); Remove(job); continue; }
                    bool complete = Step(job);
                    // When the 60 s deadline passes, the hits found so far are delivered with
                    // SearchComplete false.
                    if (complete || now >= job.Deadline) Finish(job, complete);
                    else cursor++;
                }
            } catch (Exception error) {
                // Only the first error is logged until Reset clears warned. All work is then
                // dropped, remote requesters are refused, and the single local callback gets a
                // failure.
                if (!warned) { warned = true; warning?.Invoke("Location queries paused: " + error.GetType().Name + ": " + error.Message); }
                Action<LocationQueryResult> callback = waiting?.Callback ?? localJob?.Callback;
                foreach (Job job in jobs) if (job.Remote != null) Send(job.Remote, job.RequestId, 0, null);
                ClearWork();
                Deliver(callback, Failed("Location query interrupted."));
            }
        }

        /// <summary>
        /// Results arrive only through the callback, and sometimes synchronously inside this call.
        /// Tick runs first so the world instances and peer bindings are current.
        /// </summary>
        public static void Request(string[] prefabNames, Vector3 origin, int limit, Action<LocationQueryResult> callback) {
            if (callback == null) return;
            Tick();
            string[] names = Normalize(prefabNames);
            if (net == null || manager == null || names.Length == 0 || !Finite(origin)) {
                Deliver(callback, Failed("No active world or eligible creature targets."));
                return;
            }
            // Names are already sorted and de-duplicated, so the same set in any order produces
            // the same key.
            string key = string.Join("\n", names);
            // The limit is clamped to 1..MaxHits; for example 0 becomes 1 and 10 becomes 3.
            limit = Math.Max(1, Math.Min(MaxHits, limit));
            // A repeat of the in-flight query only swaps the callback, keeping the old origin and
            // progress; the earlier callback is never invoked.
            if (waiting != null && waiting.Key == key && waiting.Limit == limit) { waiting.Callback = callback; return; }
            if (localJob != null && localJob.Key == key && localJob.Limit == limit) { localJob.Callback = callback; return; }
            // A different query replaces the current one without notifying the previous callback.
            CancelLocal();
            // A server or host scans its own full world data.
            if (net.IsServer()) BeginLocal(names, key, origin, limit, callback, LocationQueryScope.LocalWorldFile);
            else {
                ZNetPeer peer = net.GetServerPeer();
                if (peer != null && peer.IsReady() && peer.m_rpc != null && Time.unscaledTime >= serverRetryAfter) {
                    // Binding runs before sending so the response handler exists when the reply
                    // arrives.
                    RefreshPeers();
                    // Ids wrap from int.MaxValue back to 1 and stay positive, as ReceiveRequest
                    // rejects ids below 1.
                    nextId = nextId == int.MaxValue ? 1 : nextId + 1;
                    waiting = new Waiting { Id = nextId, Generation = generation, Limit = limit, Deadline = Time.unscaledTime + NoServerTimeout, MaximumDeadline = Time.unscaledTime + SearchTimeout + 5, Names = names, Key = key, Origin = origin, Callback = callback, Rpc = peer.m_rpc };
                    // The layout is protocol, id, limit and count, then each name as bytes, which
                    // ReadName reads back as a length followed by that many bytes. The origin is
                    // not sent.
                    ZPackage packet = new ZPackage(); packet.Write(Protocol); packet.Write(nextId); packet.Write(limit); packet.Write(names.Length);
                    foreach (string name in names) packet.Write(Utf8.GetBytes(name));
                    // If the send throws, the server is suppressed for SearchTimeout and the local
                    // nearby scan below runs instead.
                    try { peer.m_rpc.Invoke(RequestRpc, new object[] { packet }); return; } catch { waiting = null; serverRetryAfter = Time.unscaledTime + SearchTimeout; }
                }
                BeginLocal(names, key, origin, limit, callback, LocationQueryScope.NearbyOnly);
            }
        }

        /// <summary>
        /// An ordinal sorted set removes duplicates and fixes the order, skips invalid names, and
        /// stops at 16 distinct names. For example { "b", "a", "a", "" } becomes ["a", "b"].
        /// </summary>
        private static string[] Normalize(string[] input) {
            SortedSet<string> valid = new SortedSet<string>(StringComparer.Ordinal);
            if (input != null) foreach (string name in input) {
                if (ValidName(name)) valid.Add(name);
                if (valid.Count == MaxNames) break;
            }
            string[] result = new string[valid.Count];
            valid.CopyTo(result);
            return result;
        }
        private static bool ValidName(string name) {
            // A valid name has 1..96 chars, at most 192 UTF-8 bytes and no control characters. An
            // unpaired surrogate makes GetByteCount throw, which counts as invalid.
            if (string.IsNullOrEmpty(name) || name.Length > MaxNameChars) return false;
            try { if (Utf8.GetByteCount(name) > MaxNameBytes) return false; } catch (ArgumentException) { return false; }
            foreach (char value in name) if (char.IsControl(value)) return false;
            return true;
        }
        /// <summary>
        /// The length is checked against the bytes actually remaining before any read. Decoding
        /// errors throw, and the receive handlers' catch blocks swallow them.
        /// </summary>
        private static string ReadName(ZPackage packet) {
            int length = packet.ReadInt();
            if (length < 1 || length > MaxNameBytes || length > packet.Size() - packet.GetPos()) throw new FormatException("Invalid prefab name length.");
            string name = Utf8.GetString(packet.ReadByteArray(length));
            if (!ValidName(name)) throw new FormatException("Invalid prefab name.");
            return name;
        }
        /// <summary>
        /// Each coordinate must also lie within ±1,000,000, not just be a number.
        /// </summary>
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Math.Abs(value.x) <= 1000000 && Math.Abs(value.y) <= 1000000 && Math.Abs(value.z) <= 1000000; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// A creature is a prefab with a Character component that is not a Player.
        /// </summary>
        private static bool Creature(string name) { GameObject prefab = ZNetScene.instance?.GetPrefab(name); return prefab != null && prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null; }

        /// <summary>
        /// The job holds the manager's live sector array, so the lists it walks may change between
        /// frames. Names that are not creature prefabs are dropped, and two different names sharing
        /// a stable hash throw. It returns null when there is no sector array or no creature name
        /// is left.
        /// </summary>
        private static Job CreateJob(string[] names, string key, Vector3 origin, int limit, LocationQueryScope scope) {
            Job job = new Job { Generation = generation, Deadline = Time.unscaledTime + SearchTimeout, Sectors = (List<ZDO>[])SectorsField.GetValue(manager), Origin = origin, Limit = limit, Key = key, Scope = scope };
            foreach (string name in names) if (Creature(name)) {
                int hash = name.GetStableHashCode();
                if (job.Names.TryGetValue(hash, out string existing) && existing != name) throw new FormatException("Ambiguous prefab hash.");
                job.Names[hash] = name;
            }
            return job.Sectors == null || job.Names.Count == 0 ? null : job;
        }

        /// <summary>
        /// The query fails at once if no name is a creature or four jobs, local and remote
        /// together, are already queued.
        /// </summary>
        private static void BeginLocal(string[] names, string key, Vector3 origin, int limit, Action<LocationQueryResult> callback, LocationQueryScope scope) {
            Job job = CreateJob(names, key, origin, limit, scope);
            if (job == null || jobs.Count >= MaxJobs) { Deliver(callback, Failed("Creature location data unavailable.")); return; }
            job.Callback = callback; localJob = job; jobs.Add(job);
        }

        private static bool Alive(ZDO zdo) {
            // The ZDO must still be the object the manager holds under its id, so removed or
            // replaced entries count as dead.
            if (zdo == null || !zdo.IsValid() || manager?.GetZDO(zdo.m_uid) != zdo) return false;
            float health = zdo.GetFloat("health", -1);
            // Health -1 is the default for a missing value and counts as alive; any stored health
            // must be finite and positive.
            return Finite(health) && (health > 0 || health == -1) && Finite(zdo.GetPosition());
        }
        private static float Distance(Vector3 left, Vector3 right) { float dx = left.x - right.x, dz = left.z - right.z; return dx * dx + dz * dz; }
        /// <summary>
        /// Each call inspects at most 64 objects and passes at most 256 empty or finished sectors,
        /// so one frame's work stays small. It returns true once every sector has been walked.
        /// </summary>
        private static bool Step(Job job) {
            int inspected = 0, skipped = 0;
            while (job.Sector < job.Sectors.Length && inspected < 64 && skipped < 256) {
                List<ZDO> sector = job.Sectors[job.Sector];
                if (sector == null || job.Item >= sector.Count) { job.Sector++; job.Item = 0; skipped++; continue; }
                ZDO zdo = sector[job.Item++];
                inspected++;
                if (zdo == null || !job.Names.TryGetValue(zdo.GetPrefab(), out string prefab) || !Alive(zdo)) continue;
                bool duplicate = false;
                foreach (Candidate existing in job.Hits) if (existing.Zdo == zdo) { duplicate = true; break; }
                if (duplicate) continue;
                float value = Distance(zdo.GetPosition(), job.Origin);
                // The new hit goes after every hit at an equal or smaller distance. Example: limit
                // 2 with distances [4, 9]; a value of 9 gives offset 2 and is skipped, while 5
                // gives offset 1, making [4, 5, 9] and then trimming to [4, 5].
                int offset = 0;
                while (offset < job.Hits.Count && job.Hits[offset].Distance <= value) offset++;
                if (offset >= job.Limit) continue;
                job.Hits.Insert(offset, new Candidate { Zdo = zdo, Prefab = prefab, Distance = value });
                if (job.Hits.Count > job.Limit) job.Hits.RemoveAt(job.Hits.Count - 1);
            }
            return job.Sector >= job.Sectors.Length;
        }

        /// <summary>
        /// Each hit is checked again for being alive and for having the same prefab hash, since the
        /// scan spans many frames. Positions are read at finish time.
        /// </summary>
        private static void Finish(Job job, bool complete) {
            LocationQueryResult result = new LocationQueryResult { Scope = job.Scope, Succeeded = true, SearchComplete = complete };
            foreach (Candidate candidate in job.Hits) if (Alive(candidate.Zdo) && candidate.Zdo.GetPrefab() == candidate.Prefab.GetStableHashCode())
                result.Hits.Add(new LocationHit { Prefab = candidate.Prefab, Position = candidate.Zdo.GetPosition(), Kind = job.Scope == LocationQueryScope.NearbyOnly ? LocationHitKind.NearbyCreature : LocationHitKind.StoredCreature });
            // The job is removed before the generation check, so a stale job still leaves the
            // list.
            Remove(job);
            if (job.Generation != generation) return;
            // Remote answers use status 1 for a complete scan and 3 for a partial one.
            if (job.Remote != null) Send(job.Remote, job.RequestId, complete ? 1 : 3, result.Hits);
            else Deliver(job.Callback, result);
        }

        private static void Remove(Job job) { jobs.Remove(job); if (localJob == job) localJob = null; }
        private static void CancelLocal() { waiting = null; if (localJob != null) { jobs.Remove(localJob); localJob = null; } }
        /// <summary>
        /// Whichever single callback is pending gets a cancellation failure, after the state is
        /// cleared.
        /// </summary>
        public static void CancelRequest() { Action<LocationQueryResult> callback = waiting?.Callback ?? localJob?.Callback; CancelLocal(); Deliver(callback, Failed("Location query cancelled.")); }

        private static bool ServerAllowed() { return net != null && net.IsServer() && serverEnabled != null && serverEnabled(); }
        /// <summary>
        /// The peer must still be ready and be the exact object the network lists under its uid, so
        /// a reconnect under the same uid counts as a different peer.
        /// </summary>
        private static bool CurrentPeer(PeerBinding binding) { if (binding == null || binding.Peer == null || binding.Peer.m_rpc == null || !binding.Peer.IsReady()) return false; return net?.GetPeer(binding.Peer.m_uid) == binding.Peer; }
        private static void RefreshPeers() {
            // Stale bindings are removed first so their handlers are unregistered before new peers
            // are bound.
            for (int index = peers.Count - 1; index >= 0; index--) if (!CurrentPeer(peers[index])) { Unbind(peers[index]); peers.RemoveAt(index); }
            foreach (ZNetPeer peer in net.GetPeers()) {
                if (peers.Count >= 64) return;
                if (peer == null || !peer.IsReady() || peer.m_rpc == null) continue;
                bool exists = false;
                foreach (PeerBinding item in peers) if (item.Peer == peer) { exists = true; break; }
                if (exists) continue;
                PeerBinding binding = new PeerBinding { Peer = peer, Server = net.IsServer() };
                // The server registers the request handler on each peer; a client registers the
                // response handler only on its server peer.
                string role = binding.Server ? RequestRpc : ResponseRpc;
                System.Collections.IDictionary functions = (System.Collections.IDictionary)RpcFunctionsField.GetValue(peer.m_rpc);
                int method = role.GetStableHashCode();
                // If a handler under this name already exists, the peer is skipped and the
                // existing handler is left in place.
                if (functions == null || functions.Contains(method)) continue;
                if (binding.Server) peer.m_rpc.Register<ZPackage>(RequestRpc, (rpc, packet) => ReceiveRequest(binding, rpc, packet));
                else if (peer == net.GetServerPeer()) peer.m_rpc.Register<ZPackage>(ResponseRpc, (rpc, packet) => ReceiveResponse(binding, rpc, packet));
                // The delegate just stored in the functions dictionary is kept so Unbind can later
                // compare against it.
                binding.Handler = functions[method];
                peers.Add(binding);
            }
        }
        /// <summary>
        /// The handler is unregistered only when the dictionary still holds this binding's own
        /// delegate, and any error is ignored.
        /// </summary>
        private static void Unbind(PeerBinding binding) { try { ZRpc rpc = binding.Peer?.m_rpc; if (rpc == null || binding.Handler == null) return; string role = binding.Server ? RequestRpc : ResponseRpc; System.Collections.IDictionary functions = (System.Collections.IDictionary)RpcFunctionsField.GetValue(rpc); if (functions != null && functions[role.GetStableHashCode()] == binding.Handler) rpc.Unregister(role); } catch { } }
        /// <summary>
        /// The throttle is charged before parsing, so even a malformed request uses up that peer's
        /// 10 s window.
        /// </summary>
        private static void ReceiveRequest(PeerBinding peer, ZRpc rpc, ZPackage packet) {
            if (peer.Peer.m_rpc != rpc || !CurrentPeer(peer) || !net.IsServer()) return;
            float now = Time.unscaledTime;
            if (now < peer.NextRequest) return;
            peer.NextRequest = now + RequestInterval;
            try {
                // The 16-byte minimum is the four-int header, and packets with trailing bytes are
                // rejected.
                if (packet == null || packet.Size() < 16 || packet.Size() > MaxPacket || packet.ReadInt() != Protocol) return;
                int id = packet.ReadInt(), limit = packet.ReadInt(), count = packet.ReadInt();
                if (id <= 0 || limit < 1 || limit > MaxHits || count < 1 || count > MaxNames) return;
                string[] raw = new string[count];
                for (int index = 0; index < count; index++) raw[index] = ReadName(packet);
                if (packet.GetPos() != packet.Size()) return;
                if (!ServerAllowed() || jobs.Count >= MaxJobs) { Send(peer, id, 0, null); return; }
                // Each peer may have one remote job at a time; further requests are refused with
                // status 0.
                foreach (Job active in jobs) if (active.Remote == peer) { Send(peer, id, 0, null); return; }
                ZDO avatar = manager.GetZDO(peer.Peer.m_characterID);
                // The search centers on the requester's own avatar, which must be alive and owned
                // by that peer, not on any position the client supplies.
                if (!Alive(avatar) || avatar.GetOwner() != peer.Peer.m_uid) { Send(peer, id, 0, null); return; }
                string[] names = Normalize(raw);
                Job job = CreateJob(names, string.Join("\n", names), avatar.GetPosition(), limit, LocationQueryScope.SupportedServer);
                if (job == null) { Send(peer, id, 0, null); return; }
                job.Remote = peer; job.RequestId = id; jobs.Add(job);
                // Status 2 acknowledges the request, and the client then extends its deadline.
                Send(peer, id, 2, null);
            } catch { }
        }
        /// <summary>
        /// Statuses are 0 refused, 1 complete, 2 accepted and 3 partial. Each hit is written as
        /// name bytes and a position, up to MaxHits hits.
        /// </summary>
        private static void Send(PeerBinding peer, int id, int status, List<LocationHit> hits) {
            if (!CurrentPeer(peer)) return;
            ZPackage packet = new ZPackage(); packet.Write(Protocol); packet.Write(id); packet.Write(status);
            int count = hits == null ? 0 : Math.Min(MaxHits, hits.Count);
            packet.Write(count);
            for (int index = 0; index < count; index++) { packet.Write(Utf8.GetBytes(hits[index].Prefab)); packet.Write(hits[index].Position); }
            try { peer.Peer.m_rpc.Invoke(ResponseRpc, new object[] { packet }); } catch { }
        }
        private static void ReceiveResponse(PeerBinding peer, ZRpc rpc, ZPackage packet) {
            Waiting request = waiting;
            // Only the server peer's current answer to the pending request, on the same RPC and in
            // the same world generation, is accepted.
            if (request == null || request.Generation != generation || request.Rpc != rpc || peer.Peer.m_rpc != rpc || !CurrentPeer(peer) || net.GetServerPeer() != peer.Peer) return;
            try {
                if (packet == null || packet.Size() < 16 || packet.Size() > MaxPacket || packet.ReadInt() != Protocol || packet.ReadInt() != request.Id) return;
                int status = packet.ReadInt(), count = packet.ReadInt();
                // The count may not exceed the requested limit; any malformed reply is dropped,
                // and the request keeps waiting until its deadline.
                if (status < 0 || status > 3 || count < 0 || count > request.Limit) return;
                if (status == 2) {
                    if (count != 0 || packet.GetPos() != packet.Size()) return;
                    // An acknowledgment gives the server the full search time plus 5 s.
                    request.Deadline = request.MaximumDeadline;
                    return;
                }
                if (status == 0) {
                    if (count != 0 || packet.GetPos() != packet.Size()) return;
                    waiting = null;
                    serverRetryAfter = Time.unscaledTime + SearchTimeout;
                    // A refusal immediately falls back to a nearby-only scan and suppresses the
                    // server for SearchTimeout.
                    BeginLocal(request.Names, request.Key, request.Origin, request.Limit, request.Callback, LocationQueryScope.NearbyOnly);
                    return;
                }
                LocationQueryResult result = new LocationQueryResult { Scope = LocationQueryScope.SupportedServer, Succeeded = true, SearchComplete = status == 1 };
                for (int index = 0; index < count; index++) {
                    string prefab = ReadName(packet); Vector3 position = packet.ReadVector3();
                    // Any name that was not requested, or any bad position, discards the whole
                    // reply.
                    if (Array.IndexOf(request.Names, prefab) < 0 || !Finite(position)) return;
                    result.Hits.Add(new LocationHit { Prefab = prefab, Position = position, Kind = LocationHitKind.StoredCreature });
                }
                if (packet.GetPos() != packet.Size()) return;
                // Success lifts any suppression, so the next query asks the server again.
                waiting = null; serverRetryAfter = 0;
                Deliver(request.Callback, result);
            } catch { }
        }
        /// <summary>
        /// Failures report NearbyOnly scope with no hits.
        /// </summary>
        private static LocationQueryResult Failed(string reason) { return new LocationQueryResult { Succeeded = false, SearchComplete = false, Scope = LocationQueryScope.NearbyOnly, Error = reason }; }
        /// <summary>
        /// Callback exceptions are logged by type name only, so they never reach Tick's error
        /// handling.
        /// </summary>
        private static void Deliver(Action<LocationQueryResult> callback, LocationQueryResult result) { try { callback?.Invoke(result); } catch (Exception error) { warning?.Invoke("Location result callback failed: " + error.GetType().Name); } }
        /// <summary>
        /// Work is cleared without notifying anyone; the callers handle delivery.
        /// </summary>
        private static void ClearWork() { jobs.Clear(); localJob = null; waiting = null; cursor = 0; }
        /// <summary>
        /// The callback is captured before clearing and notified last. The generation bump makes
        /// later responses and queued jobs from the old state ignored.
        /// </summary>
        public static void Reset() {
            Action<LocationQueryResult> callback = waiting?.Callback ?? localJob?.Callback;
            ++generation; ClearWork();
            foreach (PeerBinding peer in peers) Unbind(peer);
            peers.Clear(); net = null; manager = null; nextPeerRefresh = 0; serverRetryAfter = 0; warned = false;
            Deliver(callback, Failed("Location query cancelled."));
        }
        /// <summary>
        /// Clearing serverEnabled turns serving off until Configure runs again.
        /// </summary>
        public static void Shutdown() { Reset(); serverEnabled = null; warning = null; }
    }
}
