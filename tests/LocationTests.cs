/*
 * Exercises the search for live creature positions and the map markers drawn from its results.
 * World sets up creature prefabs and world objects along the x axis. Queries then run locally in
 * single player, or are answered by the server over a connected RPC pair around a client's avatar.
 * A client falls back to a nearby scan when the server refuses or stays silent. Results arrive
 * through callbacks after host.Step frames; the last two tests cover tracking from the achievement
 * browser and placing world positions on the minimap images.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SeneaLUI.Components;
using TMPro;
using UnityEngine.UI;
using Xunit;
using S = SoltaTor.Tests.BrowserScene;

namespace SoltaTor.Tests;

public class LocationTests
{
    /// <summary>
    /// The RPC names a client sends requests on and receives replies on.
    /// </summary>
    const string Req = "AchievementHints.TalmeVik.Locations.Request.1", Res = "AchievementHints.TalmeVik.Locations.Response.1";

    /// <summary>Live Boars at 30, 60 and 500 m, a dead one at 10 m and a Neck.</summary>
    static ZNet World(bool server = true)
    {
        // Only Boar is given a biome; the Player prefab lets an avatar object be created for a
        // peer.
        S.Creature("Boar", "$enemy_boar", Heightmap.Biome.Meadows); S.Creature("Neck", "$enemy_neck"); S.Prefab("Player").AddComponent<Player>();
        var net = new GameObject("znet").AddComponent<ZNet>(); net.m_isServer = server;
        new ZDOMan();
        // The boar at x = 10 has health 0, so the nearest live boar from the origin is the one at
        // 30.
        foreach (var x in new[] { 30f, 60, 500, 10 }) Zdo("Boar", x).Set("health", x == 10 ? 0 : 100);
        Zdo("Neck", 20);
        return net;
    }
    /// <summary>
    /// Every object lies on the x axis, so each distance is a plain difference of x.
    /// </summary>
    static ZDO Zdo(string prefab, float x) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, 0), prefab.GetStableHashCode());
    static float[] Xs(IEnumerable<LocationHit> hits) => hits.Select(h => h.Position.x).ToArray();

    /// <summary>A request for Boar (limit 3); `forged` claims an 8-byte name with 4 bytes left; `trailing` adds an int.</summary>
    static ZPackage Packet(int id, bool forged = false, bool trailing = false)
    {
        // The request is a run of ints followed by the name bytes; forged writes 8 and then a
        // single int in place of the name, the 8-byte claim with only 4 bytes behind it.
        var packet = new ZPackage(); foreach (var value in new[] { 1, id, 3, 1 }) packet.Write(value);
        if (forged) { packet.Write(8); packet.Write(0); } else packet.Write("Boar"u8.ToArray());
        if (trailing) packet.Write(0);
        return packet;
    }

    /// <summary>Peer 7 of the server (its client end returned) with its avatar at x = 520; replies are recorded as (status, hit xs).</summary>
    static ZRpc Client(Host host, ZNet net, List<(int, float[])> replies)
    {
        // Connecting the pair lets an Invoke on one end run the handler registered on the other.
        ZRpc server = new ZRpc(), client = new ZRpc(); ZRpc.Connect(server, client);
        // The avatar is tied to peer 7 through both its owner and the peer's character ID, giving
        // the server a position to search around.
        var avatar = Zdo("Player", 520); avatar.m_owner = 7;
        net.m_peers.Add(new ZNetPeer { m_rpc = server, m_uid = 7, m_characterID = avatar.m_uid });
        client.Register<ZPackage>(Res, (rpc, p) =>
        {
            // The first two ints are skipped; then come status and hit count, and for each hit a
            // name, whose bytes are ignored, and a position.
            p.ReadInt(); p.ReadInt(); int status = p.ReadInt(), count = p.ReadInt(); var xs = new float[count];
            for (int i = 0; i < count; i++) { p.ReadByteArray(); xs[i] = p.ReadVector3().x; }
            replies.Add((status, xs));
        });
        host.Step();
        return client;
    }

    [Fact]
    public void SinglePlayerQueryAnswersNearestLiveCreaturesFromTheWorldFile()
    {
        using var host = new Host().Scene(); World();
        var results = new List<LocationQueryResult>();
        // The repeated name is merged: one callback with three Boar hits, nearest first from the
        // origin, leaving out the dead boar at 10 and the Neck.
        LocationQueries.Request(new[] { "Boar", "Boar" }, Vector3.zero, 3, results.Add);
        host.Step(10);
        var result = Assert.Single(results);
        Assert.True(result.Succeeded && result.SearchComplete);
        Assert.Equal(LocationQueryScope.LocalWorldFile, result.Scope);
        Assert.Equal(new[] { 30f, 60, 500 }, Xs(result.Hits));
        Assert.All(result.Hits, h => Assert.Equal("Boar", h.Prefab));
    }

    [Fact]
    public void ServerAnswersAClientEndAroundItsAvatar()
    {
        using var host = new Host().Scene(); var net = World();
        host.Plugin.Settings.Bind("Server", "EnableLocationQueries", false, "").Value = true;
        var replies = new List<(int, float[])>();
        var client = Client(host, net, replies);
        client.Invoke(Req, Packet(5));
        // The server answers at once with status 2 and, after the frames, again with status 1 and
        // the hits.
        Assert.Equal(2, Assert.Single(replies).Item1);
        host.Step(10);
        Assert.Equal((2, 1), (replies.Count, replies[^1].Item1));
        // Hits are ordered by distance from the avatar at 520: 500 is 20 away, 60 is 460 and 30 is
        // 490.
        Assert.Equal(new[] { 500f, 60, 30 }, replies[^1].Item2);
    }

    [Fact]
    public void ServerRefusesWhenOffAndIgnoresRepeatedOrMalformedRequests()
    {
        using var host = new Host().Scene(); var net = World();
        var replies = new List<(int, float[])>();
        var client = Client(host, net, replies);
        client.Invoke(Req, Packet(1));
        // With the setting still at its default of off, the request is refused at once with status
        // 0.
        Assert.Equal(0, Assert.Single(replies).Item1);
        host.Plugin.Settings.Bind("Server", "EnableLocationQueries", false, "").Value = true;
        // Request 2 follows the refusal with no time passed, and requests 3 and 4 are malformed;
        // none gets a reply, and only request 6, after 70 s of frames, is answered.
        client.Invoke(Req, Packet(2));
        host.Step(1, 10);
        client.Invoke(Req, Packet(3, forged: true));
        host.Step(1, 10);
        client.Invoke(Req, Packet(4, trailing: true));
        host.Step(5, 10);
        Assert.Single(replies);
        client.Invoke(Req, Packet(6));
        Assert.Equal(2, replies[^1].Item1);
    }

    [Fact]
    public void ClientTakesServerHitsAndFallsBackToANearbyScanWhenRefusedOrUnanswered()
    {
        using var host = new Host().Scene(); var net = World(server: false);
        ZRpc server = new ZRpc(), client = new ZRpc(); ZRpc.Connect(server, client);
        net.m_peers.Add(new ZNetPeer { m_rpc = client, m_uid = 1 });
        // status selects the fake server's reply: negative sends nothing, 1 sends status 2 and
        // then status 1 with one Boar at x = 7, and any other value sends that status alone.
        int asked = 0, status = 1;
        server.Register<ZPackage>(Req, (rpc, p) =>
        {
            asked++; p.ReadInt(); int id = p.ReadInt();
            foreach (var s in status < 0 ? new int[0] : status == 1 ? new[] { 2, 1 } : new[] { status })
            {
                var reply = new ZPackage(); foreach (var value in new[] { 1, id, s, s == 1 ? 1 : 0 }) reply.Write(value);
                if (s == 1) { reply.Write("Boar"u8.ToArray()); reply.Write(new Vector3(7, 0, 0)); }
                server.Invoke(Res, reply);
            }
        });
        var results = new List<LocationQueryResult>();
        void Ask(int reply) { status = reply; LocationQueries.Request(new[] { "Boar" }, Vector3.zero, 3, results.Add); host.Step(10); }
        Ask(1);
        // With a server answer the scope is SupportedServer and the single hit is the server's,
        // not one of the local boars.
        Assert.Equal((1, LocationQueryScope.SupportedServer), (asked, results[^1].Scope));
        Assert.Equal(new[] { 7f }, Xs(results[^1].Hits));
        // The server stays silent; even after one more 1-second frame there is no second result.
        Ask(-1);
        host.Step(1, 1);
        Assert.Empty(results.Skip(1));
        // Once more time passes without a reply, the client scans nearby itself and reports
        // NearbyOnly with the local boars.
        host.Step(2, 1); host.Step(10);
        Assert.Equal((2, LocationQueryScope.NearbyOnly), (asked, results[^1].Scope));
        Assert.Equal(new[] { 30f, 60, 500 }, Xs(results[^1].Hits));
        // Right after an unanswered request the client does not ask the server again and goes
        // straight to the nearby scan.
        Ask(1);
        Assert.Equal((2, LocationQueryScope.NearbyOnly), (asked, results[^1].Scope));
        // After a 60-second frame the server is asked again; its status 0 refusal also ends in a
        // nearby scan, the fourth result.
        host.Step(1, 60);
        Ask(0);
        Assert.Equal((3, LocationQueryScope.NearbyOnly, 4), (asked, results[^1].Scope, results.Count));
    }

    static RawImage Map(float size, Rect uv)
    {
        var image = new GameObject("map", typeof(RectTransform)).AddComponent<RawImage>();
        image.rectTransform.sizeDelta = new Vector2(size, size); image.uvRect = uv;
        return image;
    }
    /// <summary>The shown markers' positions on a map image, as "x,y".</summary>
    static string[] Markers(RawImage map) => map.GetComponentsInChildren<RectTransform>().Where(m => m.name.StartsWith("target-"))
        .Select(m => $"{m.anchoredPosition.x:0.#},{m.anchoredPosition.y:0.#}").ToArray();
    /// <summary>
    /// Reads the window's private rows by reflection and returns the one Track button that is
    /// active.
    /// </summary>
    static GoldButton Track(DetailsWindow window) => S.Part<System.Collections.IList>(window, "rows").Cast<object>()
        .Select(row => (GoldButton)row.GetType().GetField("Track").GetValue(row)).Single(button => button.Root.gameObject.activeInHierarchy);

    [Fact]
    public void TrackFromTheBrowserMarksTheNearestBoarsOnTheMapsUntilStoppedOrCompleted()
    {
        using var host = new Host().Scene(); World();
        Localization.instance.m_translations["enemy_boar"] = "Boar";
        var minimap = new GameObject("minimap").AddComponent<Minimap>();
        // The small map shows a 40/2048 window of the texture centred at 0.5, the large one shows
        // the whole texture.
        var small = minimap.m_mapImageSmall = Map(400, new Rect(1004 / 2048f, 1004 / 2048f, 40 / 2048f, 40 / 2048f));
        var large = minimap.m_mapImageLarge = Map(2048, new Rect(0, 0, 1, 1));
        // One of two boar kills is already counted, so the goal is still open and the boar row
        // offers Track.
        var achievement = S.Achievement("boars", a => a.m_enemyStatsTriggers.Add(new() { m_stat = "$enemy_boar", m_amount = 2 }));
        host.Stats.m_enemyStats[0]["$enemy_boar"] = 1;
        var window = S.Open(host, achievement);
        var status = S.Part<TextMeshProUGUI>(window, "trackingStatus");
        Track(window).Click(); host.Step(10);
        Assert.Equal("Tracking: Boar · Local world records · nearest 3 (positions can change) · nearest ~30m", status.text);
        // Markers go only on the map in use. On the small map, 30 m and 60 m land at 25 and 50 and
        // the boar at 500 falls outside. On the full 2048-wide map they land at 2.5, 5 and 41.7, a
        // twelfth of each distance.
        Assert.Equal(new[] { "25,0", "50,0" }, Markers(small));
        Assert.Empty(Markers(large));
        minimap.m_mode = Minimap.MapMode.Large; host.Step();
        Assert.Equal(new[] { "2.5,0", "5,0", "41.7,0" }, Markers(large));
        Assert.Empty(Markers(small));
        S.Part<GoldButton>(window, "stopTracking").Click(); host.Step();
        Assert.Equal(("", 0), (status.text, Markers(large).Length));
        Track(window).Click(); host.Step(10);
        Assert.Equal(3, Markers(large).Length);
        // Changing the world ID ends tracking and clears the markers.
        ZNet.instance.m_worldUID = 2; host.Step();
        Assert.Equal((false, 0), (LocationTracking.Active, Markers(large).Length));
        ZNet.instance.m_worldUID = 1; Track(window).Click(); host.Step(10);
        // The second kill completes the goal, and tracking stops without pressing stop.
        host.Stats.m_enemyStats[0]["$enemy_boar"] = 2; host.Step(5);
        Assert.Equal((false, 0), (LocationTracking.Active, Markers(large).Length));
    }

    [Fact]
    public void ProjectionFollowsTheVisibleUvRectAndRejectsWhatItCannotPlace()
    {
        Rect all = new(0, 0, 1, 1), bounds = new(-100, -100, 200, 200), none = new(0, 0, 0, 1);
        // Calls the private TryProject through reflection; the last argument slot receives the out
        // position, world z becomes the map's y, and "-" means the point was refused.
        string At(float x, float z, Rect uv, Rect box, int size = 2048, float pixel = 12)
        {
            var args = new object[] { new Vector3(x, 5, z), uv, box, size, pixel, null };
            bool placed = (bool)typeof(LocationOverlay).GetMethod("TryProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);
            return placed ? $"{((Vector2)args[5]).x:0.#},{((Vector2)args[5]).y:0.#}" : "-";
        }
        // With size 2048 and pixel 12 the texture spans 24576 m centred on the origin. So z = 6144
        // lands at 50 in the 200-wide box and 12288 reaches its edge at 100, while 12300 lies past
        // it. A uv rect starting at 0.6 leaves out the origin, and the upper-right quarter puts
        // (12288, 12288) at its corner.
        Assert.Equal(new[] { "0,0", "0,50", "100,-100", "-", "-", "100,100" },
            new[] { At(0, 0, all, bounds), At(0, 6144, all, bounds), At(12288, -12288, all, bounds), At(12300, 0, all, bounds), At(0, 0, new(0.6f, 0, 0.4f, 1), bounds), At(12288, 12288, new(0.5f, 0.5f, 0.5f, 0.5f), bounds) });
        // Zero size, a zero or NaN pixel size, an infinite position and a zero-width uv rect or
        // box are all refused.
        Assert.Equal(new[] { "-", "-", "-", "-", "-", "-" },
            new[] { At(0, 0, all, bounds, 0), At(0, 0, all, bounds, 2048, 0), At(0, 0, all, bounds, 2048, float.NaN), At(float.PositiveInfinity, 0, all, bounds), At(0, 0, none, bounds), At(0, 0, all, none) });
    }
}
