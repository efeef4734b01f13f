using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace DotaLink.Tests
{
    /// <summary>NetworkConfig's rules; Overlap sees the addresses that the tests put on lo.</summary>
    public class NetworkConfigTests
    {
        [Fact]
        public void NodeTakesTenHexDigitsWithOrWithoutThePrefix()
        {
            // Spaces and the DLF- prefix are stripped and hex letters lower-cased; nine digits or
            // null are refused.
            Assert.Equal("0123456789", NetworkConfig.Node(" DLF-0123456789 "));
            Assert.Equal("abcdef0123", NetworkConfig.Node("ABCDEF0123"));
            Assert.Equal("Код компьютера должен иметь вид DLF-0123456789.", Assert.Throws<FormatException>(() => NetworkConfig.Node("DLF-012345678")).Message);
            Assert.Throws<FormatException>(() => NetworkConfig.Node(null));
        }

        [Fact]
        public void ConfigIsAPrivateV4NetworkThatCarriesOnlyTheGame()
        {
            // The config is written to JSON and read back, so the assertions see the serialized
            // shape.
            var config = Json.Read<Dictionary<string, object>>(Json.Write(NetworkConfig.Config("10.120.7", "Комната")));
            Assert.Equal("DotaLink · Комната", config["name"]);
            Assert.Equal(true, config["private"]);
            var pool = (IDictionary<string, object>)((IList)config["ipAssignmentPools"])[0];
            // For subnet 10.120.7 the pool runs from .10 to .250 and the route covers the whole
            // /24.
            Assert.Equal(("10.120.7.10", "10.120.7.250"), (pool["ipRangeStart"], pool["ipRangeEnd"]));
            Assert.Equal("10.120.7.0/24", ((IDictionary<string, object>)((IList)config["routes"])[0])["target"]);
            var rules = ((IList)config["rules"]).Cast<IDictionary<string, object>>().ToList();
            // The last of the 36 rules is a drop, so anything not accepted earlier is refused.
            Assert.Equal(36, rules.Count);
            Assert.Equal("ACTION_DROP", rules.Last()["type"]);
            Assert.Equal(new object[] { 2054, "ACTION_ACCEPT" }, new[] { rules[0]["etherType"], rules[1]["type"] });
            // ICMP once, then three port pairings each for TCP and UDP, all from or to 6112.
            Assert.Equal(new object[] { 1, 6, 6, 6, 17, 17, 17 }, rules.Where(r => r.ContainsKey("ipProtocol")).Select(r => r["ipProtocol"]).ToArray());
            // Every source-port range starts at 6112 or 49152.
            Assert.DoesNotContain(rules, r => r["type"].Equals("MATCH_IP_SOURCE_PORT_RANGE") && !Equals(r["start"], 6112) && !Equals(r["start"], 49152));
        }

        static void Lo(string verb, string address) => Process.Start("ip", "addr " + verb + " " + address + " dev lo").WaitForExit();

        [Fact]
        public void OverlapSeesALocalNetworkAndSubnetAvoidsIt()
        {
            Lo("add", "10.150.7.20/24");
            try
            {
                Assert.True(NetworkConfig.Overlap("10.150.7"));
                Assert.False(NetworkConfig.Overlap("10.150.8"));
                Assert.False(NetworkConfig.Overlap("127.0.0"));
                var subnet = NetworkConfig.Subnet();
                // By the pattern, Subnet gives a second octet from 100 to 249 and a third from 1
                // to 250, and it avoids the address just added.
                Assert.Matches(@"\A10\.(1\d\d|2[0-4]\d)\.([1-9]\d?|1\d\d|2[0-4]\d|250)\z", subnet);
                Assert.False(NetworkConfig.Overlap(subnet));
            }
            finally { Lo("del", "10.150.7.20/24"); }
        }

        [Fact]
        public async Task FirewallAddsReplacesAndRemovesTheNetworksRules()
        {
            var session = new SavedSession { NetworkId = "0123456789abcdef", Subnet = "10.120.7" };
            // Adding twice still leaves three rules, so a second add replaces the network's rules
            // rather than duplicating them.
            await NetworkConfig.Firewall(session, true);
            await NetworkConfig.Firewall(session, true);
            var rules = Stands.FirewallRules();
            Assert.Equal(3, rules.Length);
            Assert.Contains("name=DotaLink-0123456789abcdef-TCP dir=in action=allow protocol=TCP localport=6112 remoteip=10.120.7.0/24 profile=any", rules);
            Assert.Contains("name=DotaLink-0123456789abcdef-ICMPv4 dir=in action=allow protocol=icmpv4:8,any remoteip=10.120.7.0/24 profile=any", rules);
            await NetworkConfig.Firewall(session, false);
            Assert.Empty(Stands.FirewallRules());
            // A network id with a quote and a subnet with extra words are refused before any rule
            // is written, as the final empty check shows.
            Assert.Equal("Неверная сеть.", (await Assert.ThrowsAsync<FormatException>(() => NetworkConfig.Firewall(new SavedSession { NetworkId = "x\" dir=out", Subnet = "10.120.7" }, true))).Message);
            Assert.Equal("Неверная подсеть.", (await Assert.ThrowsAsync<FormatException>(() => NetworkConfig.Firewall(new SavedSession { NetworkId = "0123456789abcdef", Subnet = "10.120.7.0 any" }, true))).Message);
            Assert.Empty(Stands.FirewallRules());
        }

        [Fact]
        public async Task FirewallReportsARuleThatCouldNotBeAdded()
        {
            string rules = Environment.GetEnvironmentVariable("NETSH_RULES");
            Environment.SetEnvironmentVariable("NETSH_RULES", "/nonexistent/rules");
            try
            {
                var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => NetworkConfig.Firewall(new SavedSession { NetworkId = "0123456789abcdef", Subnet = "10.120.7" }, true));
                Assert.Equal("Не удалось добавить правило брандмауэра. Запусти программу от имени администратора.", failed.Message);
            }
            finally { Environment.SetEnvironmentVariable("NETSH_RULES", rules); }
        }
    }
}
