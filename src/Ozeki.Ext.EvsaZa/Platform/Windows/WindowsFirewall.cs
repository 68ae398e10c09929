/*
 * Keeps two named inbound allow rules, one for TCP and one for UDP, on a given local port in
 * Windows Firewall. EnsureDirectListenerRule first reads both rules through the HNetCfg.FwPolicy2
 * COM object and returns early when both already match. Otherwise an administrator process writes
 * them through COM and falls back to a non-elevated PowerShell script. A non-administrator process
 * may instead run that script once with the runas verb. Static state caches the administrator
 * check and records whether the elevation prompt was already used, so a process shows it at most
 * once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Ozeki.Ext.EvsaZa.Core;

namespace Ozeki.Ext.EvsaZa.Platform.Windows;

/// <summary>
/// Ensures Windows Firewall allows inbound direct connections to the local listener.
/// </summary>
public static class WindowsFirewall
{
    /// <summary>
    /// These names serve as the COM rule Name when looking up and writing rules, and as the
    /// PowerShell DisplayName when removing and recreating them.
    /// </summary>
    public const string DirectRuleName = "EvsaZa Direct TCP";
    public const string DirectUdpRuleName = "EvsaZa Direct UDP";
    /// <summary>
    /// IP protocol numbers, compared against and written to the COM rule's Protocol property.
    /// </summary>
    private const int ProtocolTcp = 6;
    private const int ProtocolUdp = 17;

    /// <summary>
    /// Taken around the elevation flag check so that only one caller at a time decides whether to
    /// prompt.
    /// </summary>
    private static readonly object Sync = new object();
    /// <summary>
    /// Starts at 0 and is set to 1 by the first caller that reaches the elevation step. It is never
    /// reset, so later calls for any port do not prompt again.
    /// </summary>
    private static int _elevationAttempted;
    /// <summary>
    /// Null until IsAdministrator first runs, then holds its cached answer for the life of the
    /// process.
    /// </summary>
    private static bool? _isAdministrator;

    /// <summary>
    /// Adds an inbound allow rule for direct TCP and UDP traffic on <paramref name="port"/>.
    /// Tries the local firewall COM API first when elevated, then PowerShell fallbacks.
    /// </summary>
    public static bool EnsureDirectListenerRule(int port, bool allowAllRemoteAddresses, bool allowElevationPrompt, out string message)
    {
        if (!OperatingSystem.IsWindows())
        {
            message = "Windows Firewall is not available on this platform.";
            return false;
        }

        if (port < 1 || port > 65535)
        {
            message = $"Cannot open Windows Firewall: invalid direct port {port}.";
            return false;
        }

        // The COM API takes "*" for every remote address. The PowerShell path builds its own value
        // and uses "Any" instead.
        string wantRemote = allowAllRemoteAddresses ? "*" : "LocalSubnet";
        string remoteLabel = allowAllRemoteAddresses ? "any remote address" : "local subnet";

        // Only the TCP read error is kept for the warning below. The UDP error is discarded.
        bool tcpRead = TryReadRule(port, wantRemote, DirectRuleName, ProtocolTcp, out bool tcpExists, out bool tcpMatches, out string readError);
        bool udpRead = TryReadRule(port, wantRemote, DirectUdpRuleName, ProtocolUdp, out bool udpExists, out bool udpMatches, out _);
        // The early return needs both reads to succeed and both rules to exist and fully match.
        // Any other combination rewrites both rules.
        if (tcpRead && udpRead &&
            tcpExists && tcpMatches && udpExists && udpMatches)
        {
            message = $"Windows Firewall already allows inbound TCP and UDP {port} ({remoteLabel}).";
            Log.Info(message);
            return true;
        }

        // A failed read is only logged. The code still goes on to try writing the rules.
        if (!tcpRead && readError.Length > 0)
        {
            Log.Warn("Unable to read Windows Firewall rules: " + readError);
        }

        if (IsAdministrator())
        {
            // Both writes are attempted even if the TCP one fails, so the failure message can
            // carry both errors.
            bool tcpOk = TryWriteRuleWithCom(port, wantRemote, DirectRuleName, ProtocolTcp, out string tcpComError);
            bool udpOk = TryWriteRuleWithCom(port, wantRemote, DirectUdpRuleName, ProtocolUdp, out string udpComError);
            if (tcpOk && udpOk)
            {
                message = $"Windows Firewall opened for inbound TCP and UDP {port} ({remoteLabel}).";
                Log.Info(message);
                return true;
            }

            // If either COM write failed, the script deletes and recreates both rules in the
            // current, already elevated process.
            if (TryRunRuleCommand(port, allowAllRemoteAddresses, elevate: false, out string scriptMessage))
            {
                message = scriptMessage;
                Log.Info(message);
                return true;
            }

            message = $"Could not open Windows Firewall for inbound TCP/UDP {port}: {(tcpComError + " " + udpComError).Trim()}";
            Log.Warn(message);
            return false;
        }

        if (!allowElevationPrompt)
        {
            message = $"Windows Firewall rules for inbound TCP/UDP {port} are missing. " +
                      "Run EvsaZa as administrator once, or add inbound TCP and UDP allow rules manually.";
            Log.Warn(message);
            return false;
        }

        lock (Sync)
        {
            // Exchange returns the previous value, so only the first caller sees 0 and goes on to
            // prompt. Every later caller gets the "still missing" message.
            if (Interlocked.Exchange(ref _elevationAttempted, 1) != 0)
            {
                message = $"Windows Firewall rules for inbound TCP/UDP {port} are still missing. " +
                          "Run EvsaZa as administrator once, or add inbound TCP and UDP allow rules manually.";
                Log.Warn(message);
                return false;
            }
        }

        if (TryRunRuleCommand(port, allowAllRemoteAddresses, elevate: true, out string elevationMessage))
        {
            message = elevationMessage;
            Log.Info(message);
            return true;
        }

        // On failure the message comes from TryRunRuleCommand and explains a timeout,
        // cancellation, start failure or exit code.
        message = elevationMessage;
        Log.Warn(message);
        return false;
    }

    /// <summary>
    /// Returns true whenever the policy could be read, including when the rule is absent (exists
    /// stays false). Direction 1 means inbound and Action 1 means allow in the firewall API. The
    /// profile test requires the rule to cover at least one active profile. For example, a rule
    /// with Profiles 0x3 while only Public (0x4) is active gives 0x3 &amp; 0x4 = 0, so it counts as
    /// not matching and gets rewritten.
    /// </summary>
    private static bool TryReadRule(
        int port,
        string remote,
        string ruleName,
        int protocol,
        out bool exists,
        out bool matches,
        out string error)
    {
        exists = false;
        matches = false;
        error = string.Empty;

        try
        {
            dynamic policy = CreatePolicy();
            dynamic rules = policy.Rules;
            dynamic rule = FindRule(rules, ruleName);
            if (rule == null)
            {
                return true;
            }

            exists = true;
            bool enabled = (bool)rule.Enabled;
            int direction = (int)rule.Direction;
            int action = (int)rule.Action;
            int ruleProtocol = (int)rule.Protocol;
            bool portMatch = PortsMatch((string)rule.LocalPorts, port);
            bool remoteMatch = RemoteAddressesMatch((string)rule.RemoteAddresses, remote);

            matches = enabled && direction == 1 && action == 1 && ruleProtocol == protocol && portMatch && remoteMatch
                && ((int)rule.Profiles & ActiveProfileMask(policy)) != 0;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// An existing rule with this name is reused and has its properties overwritten. Otherwise a
    /// new HNetCfg.FwRule object is created, and it is added to the collection only after every
    /// property is set. Any COM exception becomes the error text and a false result.
    /// </summary>
    private static bool TryWriteRuleWithCom(
        int port,
        string remote,
        string ruleName,
        int protocol,
        out string error)
    {
        error = string.Empty;

        try
        {
            dynamic policy = CreatePolicy();
            dynamic rules = policy.Rules;
            dynamic rule = FindRule(rules, ruleName);
            if (rule == null)
            {
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwRule")
                        ?? throw new InvalidOperationException("HNetCfg.FwRule is not registered."))
                    ?? throw new InvalidOperationException("Could not create a firewall rule object.");
                rule.Name = ruleName;
            }

            string label = protocol == ProtocolUdp ? "UDP" : "TCP";
            rule.Description = $"Allows EvsaZa direct screen sharing (inbound {label} {port}).";
            rule.Grouping = "EvsaZa";
            rule.Direction = 1;
            rule.Action = 1;
            rule.Protocol = protocol;
            rule.LocalPorts = port.ToString();
            rule.RemoteAddresses = remote;

            // The written profile set always includes Domain and Private plus whatever is active.
            // With only Public active, that is 0x3 | 0x4 = 0x7.
            int profiles = ReadProfileMask(policy);
            rule.Profiles = profiles;
            rule.Enabled = true;
            rule.EdgeTraversal = false;

            // The name is checked again so that a rule which already existed is not added a second
            // time.
            if (FindRule(rules, ruleName) == null)
            {
                rules.Add(rule);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Throws when the ProgID is not registered or the object cannot be created. Callers catch this
    /// and treat it as a read or write failure.
    /// </summary>
    private static dynamic CreatePolicy()
    {
        Type type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
            ?? throw new InvalidOperationException("The Windows Firewall COM API is not available.");

        return Activator.CreateInstance(type) ?? throw new InvalidOperationException("Could not create the Windows Firewall policy object.");
    }

    /// <summary>
    /// Item throws when no rule has this name. Every exception, including other COM errors, is
    /// turned into null, so callers read it as "rule missing".
    /// </summary>
    private static dynamic? FindRule(dynamic rules, string name)
    {
        try
        {
            return rules.Item(name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Domain and Private (0x3) are always included, so the result is never below 0x3.
    /// </summary>
    private static int ReadProfileMask(dynamic policy)
    {
        int mask = 0x3;
        mask |= ActiveProfileMask(policy);
        return mask;
    }

    /// <summary>
    /// Keeps the three profile bits of CurrentProfileTypes (Domain 0x1, Private 0x2, Public 0x4). A
    /// zero value or a COM failure falls back to 0x3.
    /// </summary>
    private static int ActiveProfileMask(dynamic policy)
    {
        try
        {
            int current = (int)policy.CurrentProfileTypes & 0x7;
            if (current != 0)
            {
                return current;
            }
        }
        catch
        {
            // Fall through to default.
        }

        return 0x3; // Domain + Private.
    }

    /// <summary>
    /// Converts a mask into the comma list that New-NetFirewallRule -Profile expects. For example,
    /// 0x5 becomes "Domain,Public". An empty mask falls back to Domain and Private.
    /// </summary>
    private static string ProfileNames(int mask)
    {
        var names = new List<string>();
        if ((mask & 0x1) != 0)
        {
            names.Add("Domain");
        }

        if ((mask & 0x2) != 0)
        {
            names.Add("Private");
        }

        if ((mask & 0x4) != 0)
        {
            names.Add("Public");
        }

        return names.Count > 0 ? string.Join(",", names) : "Domain,Private";
    }

    /// <summary>
    /// The script removes both rules by display name, ignoring absence, and then recreates them, so
    /// it always replaces rather than edits. With ErrorActionPreference set to Stop, a failing
    /// New-NetFirewallRule ends the script with a non-zero exit code, which is reported below.
    /// </summary>
    private static bool TryRunRuleCommand(int port, bool allowAllRemoteAddresses, bool elevate, out string message)
    {
        string remote = allowAllRemoteAddresses ? "Any" : "LocalSubnet";
        string profiles = ProfileNames(ReadCurrentProfileMask());

        string script =
            $"$ErrorActionPreference='Stop'; " +
            $"Remove-NetFirewallRule -DisplayName '{DirectRuleName}' -ErrorAction SilentlyContinue; " +
            $"Remove-NetFirewallRule -DisplayName '{DirectUdpRuleName}' -ErrorAction SilentlyContinue; " +
            $"New-NetFirewallRule -DisplayName '{DirectRuleName}' -Group 'EvsaZa' " +
            $"-Direction Inbound -Action Allow -Protocol TCP -LocalPort {port} " +
            $"-RemoteAddress {remote} -Profile {profiles} -Enabled True; " +
            $"New-NetFirewallRule -DisplayName '{DirectUdpRuleName}' -Group 'EvsaZa' " +
            $"-Direction Inbound -Action Allow -Protocol UDP -LocalPort {port} " +
            $"-RemoteAddress {remote} -Profile {profiles} -Enabled True";

        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"" + script + "\"",
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            };

            // The runas verb triggers the UAC prompt. It only works with UseShellExecute set to
            // true, as it is above.
            if (elevate)
            {
                startInfo.Verb = "runas";
            }

            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process == null)
            {
                message = "Windows Firewall could not be opened because the elevation helper did not start.";
                return false;
            }

            // Waits at most 60 seconds. On timeout, the process is left running and the call
            // reports failure.
            if (!process.WaitForExit(60_000))
            {
                message = "Windows Firewall elevation timed out; the direct listener may be blocked on the LAN.";
                return false;
            }

            if (process.ExitCode == 0)
            {
                message = elevate
                    ? $"Windows Firewall opened for inbound TCP and UDP {port} after elevation."
                    : $"Windows Firewall opened for inbound TCP and UDP {port}.";
                return true;
            }

            message = $"Windows Firewall rule creation failed (exit code {process.ExitCode}). " +
                      "Run EvsaZa as administrator once, or add inbound TCP and UDP allow rules manually.";
            return false;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 1223)
        {
            message = "Windows Firewall elevation was cancelled. Run EvsaZa as administrator once, or add inbound TCP and UDP allow rules manually.";
            return false;
        }
        catch (Exception ex)
        {
            message = "Windows Firewall rule creation failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Uses the same "0x3 plus active profiles" mask as the COM path, so both paths target the same
    /// profiles. If COM is unavailable it falls back to 0x3.
    /// </summary>
    private static int ReadCurrentProfileMask()
    {
        try
        {
            dynamic policy = CreatePolicy();
            return ReadProfileMask(policy);
        }
        catch
        {
            return 0x3;
        }
    }

    /// <summary>
    /// The first answer, including false after an exception, is cached and reused without querying
    /// again.
    /// </summary>
    private static bool IsAdministrator()
    {
        if (_isAdministrator.HasValue)
        {
            return _isAdministrator.Value;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            bool admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            _isAdministrator = admin;
            return admin;
        }
        catch
        {
            _isAdministrator = false;
            return false;
        }
    }

    /// <summary>
    /// LocalPorts is a comma list of single ports or "low-high" ranges. For example, "80,5000-6000"
    /// matches port 5500 through the range branch. A null, empty or "Any" value never matches.
    /// </summary>
    private static bool PortsMatch(string ports, int port)
    {
        string wanted = port.ToString();
        foreach (string part in (ports ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part == wanted)
            {
                return true;
            }

            var range = part.Split('-', StringSplitOptions.None);
            if (range.Length == 2 &&
                int.TryParse(range[0], out int low) &&
                int.TryParse(range[1], out int high) &&
                port >= low && port <= high)
            {
                return true;
            }
        }

        return false;
    }

    private static bool RemoteAddressesMatch(string addresses, string wanted)
    {
        string normalized = wanted == "*" ? "*" : "LocalSubnet";
        foreach (string part in (addresses ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized == "*" && part == "*")
            {
                return true;
            }
        }

        return false;
    }
}
