using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MRemoteWin.Core;

/// <summary>
/// A TCP reachability verdict: resolve the host, then make one bounded connect attempt per
/// resolved address until one lands. It answers a single narrow question — is the target
/// reachable — and deliberately establishes nothing: no protocol negotiation, no credentials,
/// no byte of session. It does complete a real TCP three-way handshake against the target.
/// </summary>
/// <remarks>
/// <para>
/// Every wait in here is bounded. The probe carries its own <paramref name="timeout"/>, and the
/// caller may also cancel. The whole-probe budget is split across the resolved addresses via a
/// shared <see cref="Stopwatch"/> — otherwise a host answering several addresses could run up
/// to one <paramref name="timeout"/> per address, because a connect that fails fast would
/// otherwise hand the full slice to the next candidate.
/// </para>
/// <para>
/// Every candidate address is tried, in resolution order, not just the first: a host with a
/// dual-stack record set whose first family is filtered must not report "unreachable" while the
/// other family is open. Returning on the first success keeps the common single-stack case one
/// dial. The reported <see cref="TcpProbeResult.ConnectedAddress"/> is the address that actually
/// accepted, and the failure code is from the last failure seen.
/// </para>
/// </remarks>
public static class TcpProbe
{
    /// <summary>Default overall budget and per-address connect timeout.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Probe <paramref name="rawHost"/> at <paramref name="port"/>. Never throws for an ordinary
    /// failure: a refused, timed-out, unreachable, unresolvable, or malformed target all come
    /// back as a result carrying a <see cref="TcpProbeFailure"/>. Only the caller's own
    /// cancellation or a genuine environment fault propagates.
    /// </summary>
    public static async Task<TcpProbeResult> RunAsync(
        string rawHost,
        int port,
        TimeSpan? timeout = null,
        CancellationToken cancel = default)
    {
        // Surrounding whitespace is dropped first, so the host echoed back in every result is the
        // trimmed form.
        string host = rawHost.Trim();
        // An empty host, one starting with '-', any control character, or a port outside 1..65535
        // is rejected before any network work.
        if (host.Length == 0 || host.StartsWith('-') || host.Any(char.IsControl)
            || port is < 1 or > 65535)
        {
            // Malformed targets report no addresses and 0 ms, so Summary prints no resolved line
            // for them.
            return new TcpProbeResult(host, port, Array.Empty<string>(), null, 0,
                TcpProbeFailure.InvalidTarget, 0);
        }

        // Accept the bracketed IPv6 literal form a connection target sometimes carries; the
        // resolver wants the bare literal.
        string resolveName = host.StartsWith('[') && host.EndsWith(']')
            ? host[1..^1]
            : host;

        IPAddress[] addresses;
        try
        {
            // A literal needs no lookup; a name is resolved through the awaitable form.
            if (IPAddress.TryParse(resolveName, out IPAddress? literal))
            {
                // A literal yields exactly one candidate, and no DNS failure can occur for it.
                addresses = new[] { literal };
            }
            else
            {
                // The caller's token reaches the lookup, and a cancellation here is not caught
                // below, so it propagates to the caller.
                addresses = await Dns.GetHostAddressesAsync(resolveName, cancel);
            }
        }
        catch (SocketException)
        {
            // A resolver socket error means the name could not be resolved, not that a port was
            // closed.
            return new TcpProbeResult(host, port, Array.Empty<string>(), null, 0,
                TcpProbeFailure.NameNotResolved, 0);
        }
        catch (ArgumentException)
        {
            // When the resolver rejects the name as an argument, the target counts as malformed,
            // the same as the checks above.
            return new TcpProbeResult(host, port, Array.Empty<string>(), null, 0,
                TcpProbeFailure.InvalidTarget, 0);
        }

        // Distinct, in resolution order — an address listed twice must not be dialed twice.
        IPAddress[] candidates = addresses.Distinct().ToArray();
        // The address list is reported on failure too, so the summary can show which addresses
        // were tried.
        string[] texts = candidates.Select(a => a.ToString()).ToArray();

        // An empty lookup result must return here. Otherwise the loop would not run and the result
        // would claim TimedOut.
        if (candidates.Length == 0)
        {
            return new TcpProbeResult(host, port, Array.Empty<string>(), null, 0,
                TcpProbeFailure.NameNotResolved, 0);
        }

        // The whole-probe clock: each candidate gets only what remains of the overall budget,
        // so the probe is "no longer than the caller's bound" no matter how fast a given
        // candidate fails.
        var clock = Stopwatch.StartNew();
        // Example: with a 5 s budget, a first address refused after 1.2 s leaves the second
        // address 3.8 s.
        TimeSpan budget = timeout ?? DefaultTimeout;
        // This default survives only when the budget is already spent before a dial, such as a
        // zero or negative timeout.
        SocketError lastError = SocketError.TimedOut;

        foreach (IPAddress address in candidates)
        {
            TimeSpan remaining = budget - clock.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                lastError = SocketError.TimedOut;
                break;
            }

            // Each candidate gets a fresh socket of its own address family. The using declarations
            // dispose it at the end of each iteration.
            using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The linked source fires on the caller's cancellation or when this slice expires. The
            // catch filter below tells the two apart.
            limit.CancelAfter(remaining);
            try
            {
                // A caller cancellation is not caught in this loop, so it escapes at once instead
                // of trying the next address.
                await socket.ConnectAsync(new IPEndPoint(address, port), limit.Token);
                return new TcpProbeResult(host, port, texts, address.ToString(),
                    (int)clock.ElapsedMilliseconds, null, 0);
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                // The per-candidate budget ran out (not the caller's own cancellation): a
                // filtered route black-holes, and we must move on rather than claim refusal.
                lastError = SocketError.TimedOut;
            }
            catch (SocketException ex)
            {
                // Keep the last failure and try the next family/address.
                lastError = ex.SocketErrorCode;
            }
        }

        // If the caller cancelled the whole probe, let that surface as the cancellation the
        // caller asked for rather than a fabricated "unreachable".
        cancel.ThrowIfCancellationRequested();

        // Only the last failure decides the reason. An earlier refusal is overwritten when a later
        // address times out.
        TcpProbeFailure failure = lastError switch
        {
            SocketError.ConnectionRefused => TcpProbeFailure.Refused,
            SocketError.TimedOut => TcpProbeFailure.TimedOut,
            SocketError.HostUnreachable or SocketError.NetworkUnreachable
                or SocketError.HostDown or SocketError.AddressNotAvailable
                or SocketError.NetworkDown => TcpProbeFailure.Unreachable,
            _ => TcpProbeFailure.Other,
        };
        // A null connected address is what marks failure. The raw socket error code is kept so the
        // Other reason can show it.
        return new TcpProbeResult(host, port, texts, null, (int)clock.ElapsedMilliseconds,
            failure, (int)lastError);
    }

    /// <summary>
    /// A short, human-readable verdict line. Reachable shows the winning address and the elapsed
    /// time; unreachable shows the operator-meaningful reason. Pure (no network).
    /// </summary>
    public static string Summary(TcpProbeResult r)
    {
        // A bare IPv6 literal contains ':', so it is bracketed to keep the port unambiguous: "::1"
        // and 22 give "[::1]:22". An already bracketed host is left as is.
        string target = r.Host.Contains(':') && !r.Host.StartsWith('[')
            ? $"[{r.Host}]:{r.Port}"
            : $"{r.Host}:{r.Port}";
        // Targets that never resolved get no resolved line.
        string resolved = r.Addresses.Count == 0
            ? ""
            : "\n" + string.Format(CoreStrings.TcpResolved, string.Join(", ", r.Addresses));

        // Success is keyed on a connected address, not on Failure being null.
        if (r.ConnectedAddress is { } connected)
        {
            return string.Format(CoreStrings.TcpReachable, target, connected, r.ElapsedMilliseconds) + resolved;
        }

        // Any unmapped failure shows the raw socket error code rather than a fixed sentence.
        string reason = r.Failure switch
        {
            TcpProbeFailure.InvalidTarget => CoreStrings.TcpInvalidTarget,
            TcpProbeFailure.NameNotResolved => CoreStrings.TcpNameNotResolved,
            TcpProbeFailure.Refused => CoreStrings.TcpRefused,
            TcpProbeFailure.TimedOut => CoreStrings.TcpTimedOut,
            TcpProbeFailure.Unreachable => CoreStrings.TcpUnreachable,
            _ => string.Format(CoreStrings.TcpOther, r.ErrorCode),
        };
        return string.Format(CoreStrings.TcpNotReachable, target)
            + " " + reason + resolved;
    }
}
