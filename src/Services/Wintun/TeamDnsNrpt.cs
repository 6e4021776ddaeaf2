using System.Runtime.InteropServices;
using DrasaVex.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DrasaVex.Services.Wintun;

/// <summary>
/// 团队 DNS：用 Windows 名称解析策略表（NRPT）把团队域名交给团队 DNS 服务器解析。
/// 规则以 DrasaVex- 开头命名，断开时全部移除；上次异常退出留下的规则在启动时清掉。
/// </summary>
public static partial class TeamDnsNrpt
{
    private const string PolicyKeyPath = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
    private const string RulePrefix = "DrasaVex-";

    /// <summary>
    /// Replaces this app's rules with one rule per team domain. No-op off Windows or without a
    /// configuration; errors are logged, never thrown, so the tunnel stays up.
    /// </summary>
    public static void Apply(TeamDns? teamDns, ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            RemoveRules();
            if (teamDns is not { Domains.Count: > 0, Servers.Count: > 0 })
            {
                return;
            }

            using var policies = Registry.LocalMachine.CreateSubKey(PolicyKeyPath);
            var index = 0;
            foreach (var domain in teamDns.Domains.Where(domain => !string.IsNullOrWhiteSpace(domain)))
            {
                using var rule = policies.CreateSubKey(RulePrefix + index++);
                rule.SetValue("Name", new[] { "." + domain.Trim().TrimStart('.') }, RegistryValueKind.MultiString);
                rule.SetValue("GenericDNSServers", string.Join(";", teamDns.Servers), RegistryValueKind.String);
                rule.SetValue("ConfigOptions", 8, RegistryValueKind.DWord);
                rule.SetValue("Version", 2, RegistryValueKind.DWord);
                rule.SetValue("IPSECCARestriction", string.Empty, RegistryValueKind.String);
            }

            DnsFlushResolverCache();
            logger.LogInformation("已应用 {Count} 条团队 DNS 规则", index);
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "应用团队 DNS 规则失败");
        }
    }

    /// <summary>
    /// Removes this app's rules; errors are logged.
    /// </summary>
    public static void Clear(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            if (RemoveRules() > 0)
            {
                DnsFlushResolverCache();
            }
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "移除团队 DNS 规则失败");
        }
    }

    /// <summary>
    /// Clears the rules a crashed run left behind. Completes synchronously and never throws.
    /// </summary>
    public static Task ClearLeftoverAsync(ILogger logger, CancellationToken cancellationToken)
    {
        if (!cancellationToken.IsCancellationRequested)
        {
            Clear(logger);
        }

        return Task.CompletedTask;
    }

    private static int RemoveRules()
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        using var policies = Registry.LocalMachine.OpenSubKey(PolicyKeyPath, true);
        if (policies is null)
        {
            return 0;
        }

        var names = policies.GetSubKeyNames().Where(name => name.StartsWith(RulePrefix, StringComparison.Ordinal)).ToList();
        foreach (var name in names)
        {
            policies.DeleteSubKeyTree(name, false);
        }

        return names.Count;
    }

    [LibraryImport("dnsapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DnsFlushResolverCache();
}
