using System.Text.Json;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Orders;
using ElsaLor.Live;
using ElsaLor.Live.Approval;
using ElsaLor.Options;

namespace ElsaLor.Cli;

/// <summary>
/// The host's view of the control channel: the commands the parent writes to a
/// live run's stdin, and what each one does.
/// </summary>
/// <remarks>
/// <para><b><c>stop</c> and <c>stopAndFlatten</c></b> end the channel and stop the
/// run; <c>stopAndFlatten</c> first asks the run's own <see cref="LiveStopRequest"/>
/// to flatten. Nothing here closes a position directly.</para>
///
/// <para><b>The order commands</b> go into the engine's operator sink, so they reach
/// whatever broker the run is bound to.</para>
///
/// <para><b><c>approvalAnswer</c></b> posts an answer to the run's approval
/// inbox.</para>
///
/// <para>A malformed or unrecognised command is reported on stderr and skipped: it
/// never ends the run, and a malformed order command never trades.</para>
/// </remarks>
public static class LiveControlChannel
{
    /// <summary>
    /// Applies command lines from <paramref name="stdin"/> until one means stop,
    /// the stream closes, or <paramref name="ct"/> fires.
    /// </summary>
    public static async Task RunAsync(
        TextReader stdin,
        LiveStopRequest stopRequest,
        IOperatorOrderSink? orders,
        ApprovalInbox? approvals,
        Action stop,
        TextWriter stderr,
        CancellationToken ct)
    {
        // The finally calls stop on every way out: a stop command, end of stream, a failed read,
        // or cancellation. The run never outlives its control channel.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                string? line;

                try
                {
                    // Passing ct lets cancellation interrupt a blocked read. The
                    // OperationCanceledException this throws is excluded from both catches, so it
                    // leaves RunAsync after stop has run.
                    line = await stdin.ReadLineAsync(ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed read ends the channel like a closed one.
                    return;
                }

                if (line is null)
                {
                    // EOF on the control channel: the parent is gone. Stop the
                    // engine rather than letting it run orphaned.
                    break;
                }

                // Blank lines are skipped without the stderr notice an unknown command gets.
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Only stop and stopAndFlatten return true; leaving here goes through the finally,
                // which calls stop.
                if (await ApplyLineAsync(line, stopRequest, orders, approvals, stderr))
                    return;
            }
        }
        finally
        {
            stop();
        }
    }

    /// <summary>
    /// True when the line means the run ends: <c>stop</c> and
    /// <c>stopAndFlatten</c> both mean that.
    /// </summary>
    private static async Task<bool> ApplyLineAsync(
        string line,
        LiveStopRequest stopRequest,
        IOperatorOrderSink? orders,
        ApprovalInbox? approvals,
        TextWriter stderr)
    {
        try
        {
            // One parse finds the command word. An unknown word is rejected
            // here, before anything touches a broker.
            string? name = TryReadCommandName(line);

            if (name == "stop" || name == "stopAndFlatten")
            {
                // The flatten request is made before returning true, so it is in place before the
                // finally calls stop.
                if (name == "stopAndFlatten")
                    stopRequest.RequestFlatten();

                return true;
            }

            // A null name (not JSON, not an object, or no string cmd) matches no branch and
            // reaches the unrecognised-command notice.
            if (IsOrderCommand(name))
            {
                // The line is parsed a second time here. TryReadOrderCommand checks cmd itself, so
                // it holds no assumption from the parse above.
                OperatorCommand? command = TryReadOrderCommand(line);

                // There is nowhere to send it when the run has no sink.
                if (command is not null)
                    orders?.Enqueue(command);
                else
                    await stderr.WriteLineAsync($"ignoring malformed {name} command: {line}");

                return false;
            }

            // The inbox is checked before the line is parsed, so without an inbox even a malformed
            // answer gets the "needs no approval" notice.
            if (name == "approvalAnswer")
            {
                // Nowhere to send it without an inbox.
                if (approvals is null)
                {
                    await stderr.WriteLineAsync(
                        "ignoring approvalAnswer: this run needs no approval");
                    return false;
                }

                var answer = TryReadApprovalAnswer(line);

                if (answer is null)
                    await stderr.WriteLineAsync($"ignoring malformed approvalAnswer command: {line}");
                else if (!approvals.Post(answer.Value.Id, answer.Value.Decision))
                    await stderr.WriteLineAsync($"ignoring approvalAnswer: no approval {answer.Value.Id} was asked");

                return false;
            }

            await stderr.WriteLineAsync($"ignoring unrecognised control command: {line}");
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // An exception from handling one line, such as from Enqueue, Post or the stderr write,
            // is dropped without a report, and the channel keeps reading.
            return false;
        }
    }

    private static bool IsOrderCommand(string? name) =>
        name == "submitOrder"
        || name == "modifyOrder"
        || name == "cancelOrder";

    /// <summary>
    /// The root command word, or <see langword="null"/> when the line is not an
    /// object that carries one as a string.
    /// </summary>
    private static string? TryReadCommandName(string line)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);

            // TryGetProperty throws InvalidOperationException on a non-object root, and only
            // JsonException is caught here, so an array or number root must be turned away first.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            // A cmd of any other kind, such as a number, counts as no command word.
            return document.RootElement.TryGetProperty("cmd", out JsonElement cmd)
                && cmd.ValueKind == JsonValueKind.String
                    ? cmd.GetString()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The order command a line carries, or <see langword="null"/> when it is not
    /// one: unknown to this engine, or missing a field the command needs.
    /// </summary>
    private static OperatorCommand? TryReadOrderCommand(string line)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("cmd", out JsonElement cmd)
                || cmd.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Matching is case-sensitive, as in IsOrderCommand: "SubmitOrder" is an unrecognised
            // command, not an order.
            return cmd.GetString() switch
            {
                "submitOrder" => ReadSubmit(root),
                "modifyOrder" => ReadModify(root),
                "cancelOrder" => ReadCancel(root),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or FormatException or ArgumentException)
        {
            // No command of this kind, which the caller treats as "do not trade".
            return null;
        }
    }

    /// <summary>
    /// The answer an <c>approvalAnswer</c> line carries, or
    /// <see langword="null"/> when it is malformed. The question is NOT
    /// checked here: whether the named question is still the one open is the
    /// inbox's business.
    /// </summary>
    private static (Guid Id, ApprovalDecision Decision)? TryReadApprovalAnswer(string line)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(line);
            JsonElement root = document.RootElement;

            // The root is an object here: this is reached only after TryReadCommandName found a
            // string cmd on an object root.
            var id = ReadGuid(root, "approvalId");

            if (id is not { } approvalId)
                return null;

            // The decision word is matched case-sensitively below, so "Approve" is malformed, not
            // an approval.
            if (!root.TryGetProperty("decision", out JsonElement verdict)
                || verdict.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // A word this engine does not know is a malformed line, not an
            // approval: approving is the line that lets money move, so it is
            // never the word a typo falls through to.
            return verdict.GetString() switch
            {
                "approve" => (approvalId, ApprovalDecision.Approve),
                "reject" => (approvalId, ApprovalDecision.Reject),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every field but stopTrigger is required. Any field that is missing or of the wrong kind
    /// drops the whole order, not just that field.
    /// </summary>
    private static SubmitOrderCommand? ReadSubmit(JsonElement root)
    {
        if (!root.TryGetProperty("legs", out JsonElement legs)
            || legs.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var built = new List<OperatorLeg>();

        foreach (JsonElement element in legs.EnumerateArray())
        {
            OperatorLeg? leg = ReadLeg(element);

            // One malformed leg is not a spread the user approved.
            if (leg is null)
                return null;

            built.Add(leg);
        }

        // An order with no legs is not an order.
        if (built.Count == 0)
            return null;

        OrderType? orderType = ReadEnum<OrderType>(root, "orderType");

        if (orderType is not { } type)
            return null;

        TimeInForce? tif = ReadEnum<TimeInForce>(root, "tif");

        if (tif is not { } parsedTif)
            return null;

        decimal? netLimit = ReadDecimal(root, "netLimit");

        if (netLimit is not { } limit)
            return null;

        decimal? stopTrigger = null;

        // An explicit JSON null reads the same as an absent stopTrigger.
        if (root.TryGetProperty("stopTrigger", out JsonElement trigger)
            && trigger.ValueKind != JsonValueKind.Null)
        {
            decimal? parsed = ReadDecimal(root, "stopTrigger");

            // Present but not a number: a typo must not decay into an order
            // that was never asked for.
            if (parsed is null)
                return null;

            stopTrigger = parsed.Value;
        }

        // A stop and a stop-limit need a trigger, and no other order type takes one.
        bool isStop = type is OrderType.Stop or OrderType.StopLimit;

        // For example, Limit with a trigger of 4.5 is refused, Stop without a trigger is refused,
        // and StopLimit with a trigger is accepted.
        if (isStop != stopTrigger is not null)
            return null;

        return new SubmitOrderCommand(built, limit, type, parsedTif, stopTrigger);
    }

    private static OperatorLeg? ReadLeg(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        // The root is sent upper-cased.
        if (!element.TryGetProperty("root", out JsonElement rootProp)
            || rootProp.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? root = rootProp.GetString();

        if (root is null || root.Length == 0)
            return null;

        // The expiry is a date string, parsed with the invariant culture.
        if (!element.TryGetProperty("expiry", out JsonElement expiryProp)
            || expiryProp.ValueKind != JsonValueKind.String
            || !DateOnly.TryParse(
                expiryProp.GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out DateOnly expiry))
        {
            return null;
        }

        decimal? strike = ReadDecimal(element, "strike");

        if (strike is not { } leg_strike)
            return null;

        Right? right = ReadEnum<Right>(element, "right");

        if (right is not { } leg_right)
            return null;

        // The sign of signedQuantity is kept as sent. 0 is refused, and so are 2.5 or a value
        // beyond Int32, because TryGetInt32 fails on them.
        if (!element.TryGetProperty("signedQuantity", out JsonElement qtyProp)
            || qtyProp.ValueKind != JsonValueKind.Number
            || !qtyProp.TryGetInt32(out int quantity)
            || quantity == 0)
        {
            return null;
        }

        // The root is upper-cased with the invariant culture, so "abc" and "ABC" name the same
        // root.
        return new OperatorLeg(
            new Root(root.ToUpperInvariant()),
            expiry,
            leg_strike,
            leg_right,
            quantity);
    }

    private static ModifyOrderCommand? ReadModify(JsonElement root)
    {
        // A modify carries only an order id and a new net limit. Legs, order type and time in
        // force cannot change through it.
        Guid? id = ReadGuid(root, "orderId");

        if (id is not { } orderId)
            return null;

        decimal? netLimit = ReadDecimal(root, "netLimit");

        if (netLimit is not { } limit)
            return null;

        return new ModifyOrderCommand(orderId, limit);
    }

    private static CancelOrderCommand? ReadCancel(JsonElement root)
    {
        Guid? id = ReadGuid(root, "orderId");

        return id is { } orderId ? new CancelOrderCommand(orderId) : null;
    }

    private static Guid? ReadGuid(JsonElement root, string name)
    {
        // Guid.TryParse accepts several layouts, with or without hyphens or braces.
        return root.TryGetProperty(name, out JsonElement el)
            && el.ValueKind == JsonValueKind.String
            && Guid.TryParse(el.GetString(), out Guid value)
                ? value
                : null;
    }

    private static decimal? ReadDecimal(JsonElement root, string name)
    {
        // A number outside decimal's range, such as 1e300, fails TryGetDecimal and reads as
        // absent. No sign is checked here, so zero or a negative value passes.
        return root.TryGetProperty(name, out JsonElement el)
            && el.ValueKind == JsonValueKind.Number
            && el.TryGetDecimal(out decimal value)
                ? value
                : null;
    }

    /// <summary>
    /// An enum named by a string on the wire, matched case-insensitively. A value
    /// that does not parse is <see langword="null"/>: it is dropped, never guessed at.
    /// </summary>
    private static T? ReadEnum<T>(JsonElement root, string name) where T : struct, Enum
    {
        return root.TryGetProperty(name, out JsonElement el)
            && el.ValueKind == JsonValueKind.String
            && Enum.TryParse(el.GetString(), ignoreCase: true, out T value)
                ? value
                : null;
    }
}
