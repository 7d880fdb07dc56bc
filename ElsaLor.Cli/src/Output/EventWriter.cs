using System.Text.Json;
using ElsaLor.Contracts;

namespace ElsaLor.Cli.Output;

/// <summary>Writes one run event per line as newline-delimited JSON.</summary>
public sealed class EventWriter : IRunEventSink
{
    private readonly TextWriter _out;

    public EventWriter(TextWriter @out)
    {
        _out = @out;
    }

    public void Write(object evt)
    {
        // Serialize through the runtime type so every member of the concrete event survives the trip.
        var type = evt.GetType();
        // Serializing as object would drop members that exist only on the derived type.
        // Live events arrive from broker threads as well as the engine's: one line at a time.
        var line = JsonSerializer.Serialize(evt, type, JsonDefaults.CamelCase);
        lock (_out) _out.WriteLine(line);
    }
}
