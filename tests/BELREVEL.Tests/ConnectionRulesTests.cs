using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BELREVEL.Services;
using BELREVEL.ViewModels;
using Xunit;

namespace BELREVEL.Tests;

public sealed class ConnectionRulesTests
{
    /// <summary>
    /// A config the policy accepts. Each refusal case below changes one piece of it.
    /// </summary>
    private const string ServerConfig =
        "port: 7890\n" +
        "socks-port: 7891\n" +
        "mixed-port: 7892\n" +
        "allow-lan: false\n" +
        "mode: global\n" +
        "log-level: debug\n" +
        "ipv6: false\n" +
        "external-controller: 127.0.0.1:9099\n" +
        "secret: s3cret\n" +
        "tun:\n" +
        "  enable: false\n" +
        "proxies:\n" +
        "  - name: BELREVEL-EXIT-01\n" +
        "    type: ss\n" +
        "rules:\n" +
        "  - DOMAIN-SUFFIX,vrchat.com,BELREVEL-EXIT\n" +
        "  - MATCH,BELREVEL-EXIT\n";

    [Fact]
    public void SynchronizeRoutesUpdatesMarksAddsAndDropsAuto()
    {
        var routes = AccountPageViewModel.CreateInitialRoutes();
        var japan = routes.Single(route => route.Id == "jp");
        var changed = new List<string>();
        japan.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        AccountPageViewModel.SynchronizeRoutes(routes, new[]
        {
            new RouteOption { Id = "jp", Name = "日本东京", Available = true, Region = "jp", Multiplier = 1.5 },
            new RouteOption { Id = "auto", Name = "自动", Available = true },
            new RouteOption { Id = "sg", Name = "新加坡", Available = true },
            null
        });

        // Known routes keep their order and new ones are appended. Null and "auto" are dropped;
        // routes missing from the update stay, marked unavailable.
        Assert.Equal(new[] { "us", "jp", "eu", "sg" }, routes.Select(route => route.Id));
        Assert.Equal("日本东京", japan.DisplayName);
        Assert.Contains("DisplayName", changed);
        Assert.True(japan.Available);
        Assert.Equal(1.5, japan.Multiplier);
        Assert.False(routes.Single(route => route.Id == "us").Available);
        Assert.False(routes.Single(route => route.Id == "eu").Available);
        Assert.True(routes.Single(route => route.Id == "sg").Available);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PolicyRewritesAnAcceptedConfigForVrChatOnly(bool hasFindProcessMode)
    {
        // With an existing find-process-mode line, checks it is replaced, not duplicated.
        var config = hasFindProcessMode ? ServerConfig.Replace("mode: global\n", "mode: global\nfind-process-mode: off\n") : ServerConfig;

        // CRLF input shows that the output is normalised to LF.
        var result = MihomoConfigPolicy.ForVrChatOnly(config.Replace("\n", "\r\n"));

        Assert.Contains("rules:\n  - PROCESS-NAME,VRChat.exe,BELREVEL-EXIT\n  - MATCH,DIRECT\n", result);
        Assert.DoesNotContain("vrchat.com", result);
        Assert.Contains("tun:\n  enable: true\n  stack: system\n  auto-route: true\n  auto-detect-interface: true\nproxies:\n", result);
        Assert.Single(Regex.Matches(result, "(?m)^tun:"));
        Assert.DoesNotMatch("(?m)^(?:port|socks-port|mixed-port):", result);
        Assert.Contains("mode: rule\n", result);
        Assert.Contains("log-level: info\n", result);
        Assert.Contains("ipv6: true\n", result);
        Assert.Single(Regex.Matches(result, "(?m)^find-process-mode: always$"));
        Assert.DoesNotContain("\r", result);
    }

    [Theory]
    [InlineData("", "", "空的")]
    [InlineData("proxies:\n", "listeners:\n  - name: in\nproxies:\n", "网络入口")]
    [InlineData("127.0.0.1:9099", "0.0.0.0:9099", "本地安全校验")]
    [InlineData("secret: s3cret\n", "", "本地安全校验")]
    [InlineData("allow-lan: false", "allow-lan: true", "本地安全校验")]
    [InlineData("  - MATCH,BELREVEL-EXIT\n", "  - MATCH,DIRECT\n", "线路规则")]
    [InlineData("rules:\n", "rules:\n  - MATCH,DIRECT\nrules:\n", "线路规则")]
    [InlineData("proxies:\n", "tun:\n  enable: true\nproxies:\n", "TUN 配置")]
    [InlineData("proxies:\n", "proxy-providers:\n", "代理节点")]
    public void PolicyRefusesConfigsItChecksFor(string find, string replacement, string expected)
    {
        // An empty find stands for a blank config: a single space, which must be refused as empty.
        var config = find.Length == 0 ? " " : ServerConfig.Replace(find, replacement);

        var error = Assert.Throws<InvalidOperationException>(() => MihomoConfigPolicy.ForVrChatOnly(config));

        Assert.Contains(expected, error.Message);
    }

    [Fact]
    public void OnlyTheFourStartupFailuresAreRetried()
    {
        foreach (var message in new[]
        {
            "Mihomo 启动后退出，退出代码 1。请检查本地控制端口 9099 是否被占用。",
            "Mihomo 未能创建 TUN 虚拟网卡。请确认已允许管理员权限，并检查安全软件是否拦截网络适配器或路由设置。",
            "Mihomo 控制接口 127.0.0.1:9099 未就绪，请检查内核启动错误。",
            "TUN 虚拟网卡未能确认就绪。请允许管理员权限，并检查安全软件或网络驱动冲突。"
        })
        {
            Assert.True(MihomoManager.IsRetryableStartupFailure(new InvalidOperationException(message)), message);
            // The exception type matters: the same text in an IOException is not retried.
            Assert.False(MihomoManager.IsRetryableStartupFailure(new IOException(message)), message);
        }
        // Other startup messages are not retried.
        Assert.False(MihomoManager.IsRetryableStartupFailure(new InvalidOperationException("Mihomo 配置检查超时。")));
    }

    [Fact]
    public async Task StartWithoutTheCoreFailsWithItsMessage()
    {
        // Relies on core\mihomo.exe not being present next to the test binaries.
        var manager = new MihomoManager();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartAsync(ServerConfig, "s3cret", _ => { }));

        Assert.Equal("未找到 Mihomo 内核文件。请检查安装目录中的 core\\mihomo.exe。", error.Message);
        Assert.False(manager.IsRunning);
    }

    [Fact]
    public void NewManagerDeletesStaleSessionFolders()
    {
        // Uses the real LocalApplicationData BELREVEL folder. Only session-* folders are removed;
        // the test deletes its kept folder itself.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BELREVEL");
        var stale = Path.Combine(root, "session-" + Guid.NewGuid().ToString("N"));
        var kept = Path.Combine(root, "kept-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stale);
        File.WriteAllText(Path.Combine(stale, "config.yaml"), "secret: s3cret\n");
        Directory.CreateDirectory(kept);

        new MihomoManager().Dispose();

        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(kept));
        Directory.Delete(kept);
    }
}
