/*
 * Guards shared protocol contracts by reflection and serialisation. Every IRemoteClient method
 * needs a ClientMethods constant holding its own name, each HubRoutes route must append cleanly to
 * DefaultServer, and the signalling records must serialise with the web JSON options into
 * browser-style shapes.
 */
using System.Reflection;
using System.Text.Json;
using Remote.Shared.Protocol;

namespace Remote.Tests;

public class ProtocolTests
{
    [Fact]
    public void EveryPushedMethodHasItsClientMethodsConstantAndBack()
    {
        var methods = typeof(IRemoteClient).GetMethods().Select(m => m.Name).OrderBy(n => n);
        var constants = typeof(ClientMethods).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral).ToList();

        // IsLiteral keeps only const fields, and comparing the sorted sets fails on a missing or
        // extra constant.
        Assert.All(constants, f => Assert.Equal(f.Name, f.GetRawConstantValue()));
        Assert.Equal(methods, constants.Select(f => (string)f.GetRawConstantValue()!).OrderBy(n => n));
    }

    [Fact]
    public void DefaultServerAndEachRouteJoinWithOneSlash()
    {
        var routes = typeof(HubRoutes).GetFields().Where(f => f.Name != nameof(HubRoutes.DefaultServer))
            .Select(f => (string)f.GetRawConstantValue()!).ToList();

        Assert.Equal(4, routes.Count);
        foreach (var route in routes)
        {
            // With plain concatenation, the route must come out as the whole absolute path, which
            // fails if DefaultServer carries a path of its own or the join doubles a slash.
            var address = new Uri(HubRoutes.DefaultServer + route);
            Assert.Equal(route, address.AbsolutePath);
            Assert.DoesNotContain("//", address.AbsolutePath);
        }
    }

    [Fact]
    public void SignallingRecordsTakeTheBrowsersShapes()
    {
        Assert.Equal("""{"type":"offer","sdp":"v=0"}""",
            JsonSerializer.Serialize(new SdpMessage("offer", "v=0"), Wire.Web));
        Assert.Equal("""{"candidate":"candidate:1 1 udp 1 10.0.0.1 9 typ host","sdpMid":"0","sdpMLineIndex":0}""",
            JsonSerializer.Serialize(new IceCandidateMessage("candidate:1 1 udp 1 10.0.0.1 9 typ host", "0", 0), Wire.Web));
        // A null sdpMid must read back as null, and record equality compares all three values.
        var back = JsonSerializer.Deserialize<IceCandidateMessage>("""{"candidate":"c","sdpMid":null,"sdpMLineIndex":1}""", Wire.Web);
        Assert.Equal(new IceCandidateMessage("c", null, 1), back);
    }
}
