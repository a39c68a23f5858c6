using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SoltaTor.Tests;

public class LocationTests
{
    const string Req = "AchievementHints.TalmeVik.Locations.Request.1", Res = "AchievementHints.TalmeVik.Locations.Response.1";

    /// <summary>Live Boars at 30, 60 and 500 m, a dead one at 10 m and a Neck.</summary>
    static ZNet World(bool server = true)
    {
        var scene = new GameObject("scene").AddComponent<ZNetScene>();
        foreach (var name in new[] { "Boar", "Neck", "Player" })
        {
            var prefab = new GameObject(name); prefab.SetActive(false);
            if (name == "Player") prefab.AddComponent<Player>(); else prefab.AddComponent<Character>();
            scene.m_prefabs.Add(prefab);
        }
        var net = new GameObject("znet").AddComponent<ZNet>(); net.m_isServer = server;
        new ZDOMan();
        foreach (var x in new[] { 30f, 60, 500, 10 }) Zdo("Boar", x).Set("health", x == 10 ? 0 : 100);
        Zdo("Neck", 20);
        return net;
    }
    static ZDO Zdo(string prefab, float x) => ZDOMan.instance.CreateNewZDO(new Vector3(x, 0, 0), prefab.GetStableHashCode());
    static float[] Xs(IEnumerable<LocationHit> hits) => hits.Select(h => h.Position.x).ToArray();

    /// <summary>A request for Boar (limit 3); `forged` claims an 8-byte name with 4 bytes left; `trailing` adds an int.</summary>
    static ZPackage Packet(int id, bool forged = false, bool trailing = false)
    {
        var packet = new ZPackage(); foreach (var value in new[] { 1, id, 3, 1 }) packet.Write(value);
        if (forged) { packet.Write(8); packet.Write(0); } else packet.Write("Boar"u8.ToArray());
        if (trailing) packet.Write(0);
        return packet;
    }

    /// <summary>Peer 7 of the server (its client end returned) with its avatar at x = 520; replies are recorded as (status, hit xs).</summary>
    static ZRpc Client(Host host, ZNet net, List<(int, float[])> replies)
    {
        ZRpc server = new ZRpc(), client = new ZRpc(); ZRpc.Connect(server, client);
        var avatar = Zdo("Player", 520); avatar.m_owner = 7;
        net.m_peers.Add(new ZNetPeer { m_rpc = server, m_uid = 7, m_characterID = avatar.m_uid });
        client.Register<ZPackage>(Res, (rpc, p) =>
        {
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
        using var host = new Host(); host.Scene(); World();
        var results = new List<LocationQueryResult>();
        LocationQueries.Request(new[] { "Boar", "Boar" }, Vector3.zero, 3, results.Add);
        host.Step(5);
        var result = Assert.Single(results);
        Assert.True(result.Succeeded && result.SearchComplete);
        Assert.Equal(LocationQueryScope.LocalWorldFile, result.Scope);
        Assert.Equal(new[] { 30f, 60, 500 }, Xs(result.Hits));
        Assert.All(result.Hits, h => Assert.Equal("Boar", h.Prefab));
    }

    [Fact]
    public void ServerAnswersAClientEndAroundItsAvatar()
    {
        using var host = new Host(); host.Scene(); var net = World();
        host.Plugin.Settings.Bind("Server", "EnableLocationQueries", false, "").Value = true;
        var replies = new List<(int, float[])>();
        var client = Client(host, net, replies);
        client.Invoke(Req, Packet(5));
        Assert.Equal(2, Assert.Single(replies).Item1);
        host.Step(5);
        Assert.Equal(2, replies.Count);
        Assert.Equal(1, replies[1].Item1);
        Assert.Equal(new[] { 500f, 60, 30 }, replies[1].Item2);
    }

    [Fact]
    public void ServerRefusesWhenOffAndIgnoresRepeatedOrMalformedRequests()
    {
        using var host = new Host(); host.Scene(); var net = World();
        var replies = new List<(int, float[])>();
        var client = Client(host, net, replies);
        client.Invoke(Req, Packet(1));
        Assert.Equal(0, Assert.Single(replies).Item1);
        host.Plugin.Settings.Bind("Server", "EnableLocationQueries", false, "").Value = true;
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
}
